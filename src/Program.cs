using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Advent
{
#if !(WINDOWS || XBOX)
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The using block disposes the game after Run returns, releasing graphics and content
            // resources when the player quits.
            using (Advent game = new Advent())
            {
                // Run blocks until the game exits.
                game.Run();
            }
        }
    }
#endif
    
}
