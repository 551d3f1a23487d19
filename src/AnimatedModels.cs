using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Advent
{
    /// <summary>
    /// The falling snow: a number of flakes of one model that fall and turn through the view of
    /// the camera. A flake that falls below the view starts again at the top.
    /// </summary>
    public class AnimatedModels
    {
        // The box the flakes fall through lies inside the view of the camera that Advent.Draw
        // passes: eye (4, 5.9, 26.2) looking at (0, -1, 0) with a 45 degree field of view.
        const float LEFT = -10;
        const float RIGHT = 10;
        const float TOP = 8;
        const float BOTTOM = -9;
        const float BACK = -5;
        const float FRONT = 5;
        const float FALLSPEED = 2f;
        const float TURNSPEED = 1.5f;
        Model model;
        Vector3[] positions;
        float[] angles;
        Random random = new Random();

        public bool IsRunning { get; set; }

        public AnimatedModels(int count)
        {
            positions = new Vector3[count];
            angles = new float[count];
            for (int i = 0; i < count; i++)
            {
                positions[i] = new Vector3(Between(LEFT, RIGHT), Between(BOTTOM, TOP), Between(BACK, FRONT));
                angles[i] = Between(0, MathHelper.TwoPi);
            }
        }

        public void LoadContent(ContentManager content)
        {
            model = content.Load<Model>("models\\snowflake");
        }

        /// <summary>
        /// Each flake falls and turns by the elapsed time; one below the view starts again at the
        /// top at a new random place.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            if (!IsRunning)
            {
                return;
            }
            float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i].Y -= FALLSPEED * seconds;
                angles[i] += TURNSPEED * seconds;
                if (positions[i].Y < BOTTOM)
                {
                    positions[i] = new Vector3(Between(LEFT, RIGHT), TOP, Between(BACK, FRONT));
                }
            }
        }

        public void Draw(GameTime gameTime, Matrix view, Matrix projection)
        {
            Matrix[] transforms = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(transforms);
            for (int i = 0; i < positions.Length; i++)
            {
                Matrix world = Matrix.CreateRotationY(angles[i]) * Matrix.CreateTranslation(positions[i]);
                foreach (ModelMesh mesh in model.Meshes)
                {
                    foreach (BasicEffect effect in mesh.Effects)
                    {
                        effect.World = transforms[mesh.ParentBone.Index] * world;
                        effect.View = view;
                        effect.Projection = projection;
                    }
                    mesh.Draw();
                }
            }
        }

        float Between(float min, float max)
        {
            return min + (float)random.NextDouble() * (max - min);
        }
    }
}
