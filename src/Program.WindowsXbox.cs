namespace Advent
{
#if WINDOWS || XBOX
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            using (Advent game = new Advent())
            {
                game.Run();
            }
        }
    }
#endif
}
