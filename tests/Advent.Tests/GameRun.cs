using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Advent.Tests
{
    /// <summary>
    /// Runs the real game as Program does, with a script that runs after Advent.Update each frame.
    /// The script yields null to wait a frame, or another script to run that first.
    /// </summary>
    class GameRun : GameComponent
    {
        // Finished games are kept from the finalizer, which would free their windows and GL
        // contexts under the next game.
        static readonly List<Game> finished = new List<Game>();
        readonly Stack<IEnumerator> steps = new Stack<IEnumerator>();
        ExceptionDispatchInfo failure;

        GameRun(Game game, IEnumerable script)
            : base(game)
        {
            steps.Push(script.GetEnumerator());
        }

        /// <summary>
        /// Starts a game on the given date, runs the script to its end, then ends the game. Returns
        /// the game once Run has returned.
        /// </summary>
        public static Advent Play(DateTime today, Func<Advent, IEnumerable> script)
        {
            VirtualPad.Attach();
            foreach (Buttons button in new[] { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.Start, Buttons.DPadLeft, Buttons.DPadRight })
            {
                VirtualPad.Set(button, false);
            }
            MediaPlayer.Volume = 1f;
            Advent game = new Advent();
            game.IsFixedTimeStep = false;
            Set(game, "today", today);
            GameRun run = new GameRun(game, script(game));
            game.Components.Add(run);
            try
            {
                game.Run();
            }
            finally
            {
                finished.Add(game);
                Guide.IsTrialMode = true;
                Gamer.SignedInGamers[PlayerIndex.One] = null;
                Guide.MarketplaceAskedBy = null;
            }
            run.failure?.Throw();
            return game;
        }

        public override void Update(GameTime gameTime)
        {
            try
            {
                while (steps.Count > 0)
                {
                    if (!steps.Peek().MoveNext())
                    {
                        steps.Pop();
                    }
                    else if (steps.Peek().Current is IEnumerable inner)
                    {
                        steps.Push(inner.GetEnumerator());
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                failure = ExceptionDispatchInfo.Capture(e);
            }
            Game.Exit();
        }

        /// <summary>
        /// Presses the button for one update and lets it go; the game has acted on it when this ends.
        /// </summary>
        public static IEnumerable Tap(Buttons button)
        {
            VirtualPad.Set(button, true);
            yield return null;
            VirtualPad.Set(button, false);
            yield return null;
        }

        public static IEnumerable Wait(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
            }
        }

        public static T Get<T>(object o, string field)
        {
            return (T)Field(o, field).GetValue(o);
        }

        public static void Set(object o, string field, object value)
        {
            Field(o, field).SetValue(o, value);
        }

        /// <summary>
        /// The game's screen mode (Normal, ZoomIn, ZoomOut or Credits).
        /// </summary>
        public static string Mode(Advent game)
        {
            return Field(game, "currentMode").GetValue(game).ToString();
        }

        static FieldInfo Field(object o, string field)
        {
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }
}
