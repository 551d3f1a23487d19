/*
 * Groups textures into one set backed by a growable list.
 */
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Advent
{
    public class ImageSet
    {
         /// <summary>
         /// Starts empty, so textures can be added without a null check.
         /// </summary>
         public List<Texture2D> Images = new List<Texture2D>();
    }
}
