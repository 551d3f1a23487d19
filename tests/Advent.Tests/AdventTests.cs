/*
 * Each test starts the real game through GameRun.Play on a fixed date and gives it a script. The
 * script taps virtual pad buttons, waits frames, and reads or sets the game's private fields by
 * reflection. Scripts resume after the game's own update each frame, so once a Tap has finished
 * the game has already acted on the press. Play resets the Guide and signed-in gamer state after
 * each run, so a test may change it freely.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static Advent.Tests.GameRun;

namespace Advent.Tests
{
    public class AdventTests
    {
        /// <summary>
        /// Taken in the current year; on this date the game opens doors up to index 4, as the next
        /// test checks.
        /// </summary>
        static readonly DateTime December5 = new DateTime(DateTime.Today.Year, 12, 5);
        /// <summary>
        /// Seconds a message stays up. A message timer below this value counts as a message started
        /// by the last press, and a timer equal to it counts as no message started.
        /// </summary>
        const float DISPLAYMESSAGEFOR = 2.5f;

        [Fact]
        public void StartLoadsAllContentAndPlaysMusic()
        {
            Play(December5, game => Started(game));
        }

        static IEnumerable Started(Advent game)
        {
            yield return Wait(5);
            // Three image sets of 24 images each, one per door, and seven songs. By now the music
            // must already be playing.
            List<ImageSet> sets = Get<List<ImageSet>>(game, "imageSets");
            Assert.Equal(3, sets.Count);
            Assert.All(sets, set => Assert.Equal(24, set.Images.Count));
            Assert.Equal(7, Get<List<Song>>(game, "songs").Count);
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }

        [Fact]
        public void DoorsOpenUpToTheDateInDecemberOnly()
        {
            // openDoors is the index of the last open door: 4 opens doors 1 to 5, 0 only door 1.
            Assert.Equal(4, Get<int>(Play(December5, game => Wait(2)), "openDoors"));
            // On November 30 only door index 0 is open. The script only waits, so Play returns the
            // game after the run ends and its fields are read then.
            Assert.Equal(0, Get<int>(Play(new DateTime(DateTime.Today.Year, 11, 30), game => Wait(2)), "openDoors"));
        }

        [Fact]
        public void SelectionMovesByOneWrapsAndStepsOncePerPress()
        {
            Play(December5, game => Selection(game));
        }

        static IEnumerable Selection(Advent game)
        {
            // Right from door 0 gives 1. Two lefts then give 0 and wrap to 23, and right from 23
            // wraps back to 0.
            yield return Tap(Buttons.DPadRight);
            Assert.Equal(1, Get<int>(game, "currentDoor"));
            yield return Tap(Buttons.DPadLeft);
            yield return Tap(Buttons.DPadLeft);
            Assert.Equal(23, Get<int>(game, "currentDoor"));
            yield return Tap(Buttons.DPadRight);
            Assert.Equal(0, Get<int>(game, "currentDoor"));
            // Holding right for ten frames must move the selection only once, so the move happens
            // on the press and not on every frame it is held.
            Stubs.VirtualPad.Set(Buttons.DPadRight, true);
            yield return Wait(10);
            Stubs.VirtualPad.Set(Buttons.DPadRight, false);
            // One more frame lets the game see the release before the check.
            yield return null;
            Assert.Equal(1, Get<int>(game, "currentDoor"));
        }

        [Fact]
        public void AOpensNoDoorBeforeItsDay()
        {
            Play(December5, game => OpenDoors(game));
        }

        static IEnumerable OpenDoors(Advent game)
        {
            // Seven rights select index 7 (door 8), which is past day 5. A there must open nothing
            // and leave the mode Normal.
            for (int i = 0; i < 7; i++)
            {
                yield return Tap(Buttons.DPadRight);
            }
            yield return Tap(Buttons.A);
            Assert.Equal(4, Get<int>(game, "openDoors"));
            Assert.Equal("Normal", Mode(game));
            // Index 5 (door 6) is also past openDoors 4, so A again does nothing.
            yield return Tap(Buttons.DPadLeft);
            yield return Tap(Buttons.DPadLeft);
            yield return Tap(Buttons.A);
            Assert.Equal(4, Get<int>(game, "openDoors"));
            Assert.Equal("Normal", Mode(game));
        }

        [Fact]
        public void AZoomsIntoAnOpenDoorAndBZoomsBackToIt()
        {
            Play(December5, game => Zoom(game));
        }

        static IEnumerable Zoom(Advent game)
        {
            // Index 2 is open because 2 ≤ 4, so A starts ZoomIn. The 120 frames give the zoom time
            // to reach full scale at the origin.
            yield return Tap(Buttons.DPadRight);
            yield return Tap(Buttons.DPadRight);
            yield return Tap(Buttons.A);
            Assert.Equal("ZoomIn", Mode(game));
            yield return Wait(120);
            Assert.True(Get<float>(game, "currentZoomScale") >= 1);
            Assert.Equal(Vector2.Zero, Get<Vector2>(game, "currentPosition"));
            yield return Tap(Buttons.B);
            // Waits up to 300 frames for ZoomOut to end, so the test does not depend on how long
            // it takes. The view must then rest on door 2's grid position.
            for (int i = 0; i < 300 && Mode(game) != "Normal"; i++)
            {
                yield return null;
            }
            Assert.Equal("Normal", Mode(game));
            Assert.Equal(2, Get<int>(game, "currentDoor"));
            Assert.Equal(Get<List<Vector2>>(game, "imagePositions")[2], Get<Vector2>(game, "currentPosition"));
        }

        [Fact]
        public void XShowsTheCreditsAndBReturns()
        {
            Play(December5, game => Credits(game));
        }

        static IEnumerable Credits(Advent game)
        {
            yield return Tap(Buttons.X);
            Assert.Equal("Credits", Mode(game));
            yield return Tap(Buttons.B);
            Assert.Equal("Normal", Mode(game));
        }

        [Fact]
        public void YChangesTheImageSetOnlyWhenPaid()
        {
            Play(December5, game => ImageSets(game));
        }

        static IEnumerable ImageSets(Advent game)
        {
            // In trial, Y keeps set 0 and starts the buy message instead.
            yield return Tap(Buttons.Y);
            Assert.Equal(0, Get<int>(game, "currentImageSet"));
            Assert.True(Get<float>(game, "elapsedBuyMessageTime") < DISPLAYMESSAGEFOR);
            Guide.IsTrialMode = false;
            // Once paid, Y cycles through the three sets and wraps from 2 back to 0.
            foreach (int set in new[] { 1, 2, 0 })
            {
                yield return Tap(Buttons.Y);
                Assert.Equal(set, Get<int>(game, "currentImageSet"));
            }
        }

        [Fact]
        public void StartInTrialAsksTheMarketplaceOnlyForAGamerAllowedToPurchase()
        {
            Play(December5, game => Purchase(game));
        }

        static IEnumerable Purchase(Advent game)
        {
            // Player One is signed in and allowed to buy. Start must then ask the Marketplace and
            // leave the cannot-buy timer at its full value.
            SignedInGamer gamer = new SignedInGamer();
            gamer.Privileges.AllowPurchaseContent = true;
            Gamer.SignedInGamers[PlayerIndex.One] = gamer;
            yield return Tap(Buttons.Start);
            Assert.Equal(PlayerIndex.One, Guide.MarketplaceAskedBy);
            Assert.Equal(DISPLAYMESSAGEFOR, Get<float>(game, "elapsedCannotBuyMessageTime"));
            Assert.True(Guide.IsTrialMode);
            // Cleared so that the later null checks see only what the later taps do.
            Guide.MarketplaceAskedBy = null;
            // A gamer who may not buy gets the cannot-buy message and no Marketplace.
            gamer.Privileges.AllowPurchaseContent = false;
            yield return Tap(Buttons.Start);
            Assert.Null(Guide.MarketplaceAskedBy);
            Assert.True(Get<float>(game, "elapsedCannotBuyMessageTime") < DISPLAYMESSAGEFOR);
            Gamer.SignedInGamers[PlayerIndex.One] = null;
            // The second tap restarted the timer, so it is set back to full. The third check then
            // shows a new start with no gamer signed in.
            Set(game, "elapsedCannotBuyMessageTime", DISPLAYMESSAGEFOR);
            yield return Tap(Buttons.Start);
            Assert.Null(Guide.MarketplaceAskedBy);
            Assert.True(Get<float>(game, "elapsedCannotBuyMessageTime") < DISPLAYMESSAGEFOR);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BackEndsTheGame(bool fromCredits)
        {
            Play(December5, game => Back(fromCredits));
        }

        static IEnumerable Back(bool fromCredits)
        {
            if (fromCredits)
            {
                yield return Tap(Buttons.X);
            }
            // If Back ends the game, Run returns and the script never resumes, so the failure
            // below is reached only if the game is still running after 30 frames.
            yield return Tap(Buttons.Back);
            yield return Wait(30);
            Assert.Fail("Back did not end the game.");
        }

        [Fact]
        public void EachSongPlaysAfterTheLastFadingInAndTheSeventhWrapsToTheFirst()
        {
            // Records the index of each song that replaces the active one. With currentSongIndex
            // set to 5, the next song is index 6, and the one after it wraps to index 0.
            List<int> played = new List<int>();
            Play(December5, game => Music(game, played));
            Assert.Equal(new[] { 6, 0 }, played);
        }

        static IEnumerable Music(Advent game, List<int> played)
        {
            // Song 1 is playing; the song after it is the one after the sixth.
            Set(game, "currentSongIndex", 5);
            List<Song> songs = Get<List<Song>>(game, "songs");
            int playing = songs.IndexOf(MediaPlayer.Queue.ActiveSong);
            Stopwatch watch = Stopwatch.StartNew();
            // Real time bounds the wait, because songs change only when they end.
            while (watch.Elapsed.TotalSeconds < 30 && played.Count < 2)
            {
                yield return null;
                if (songs.IndexOf(MediaPlayer.Queue.ActiveSong) != playing)
                {
                    playing = songs.IndexOf(MediaPlayer.Queue.ActiveSong);
                    played.Add(playing);
                    // A new song starts near silence and is louder ten frames later, so it fades
                    // in.
                    Assert.True(MediaPlayer.Volume <= .01f);
                    yield return Wait(10);
                    Assert.True(MediaPlayer.Volume > .005f);
                }
            }
        }

        [Fact]
        public void SnowFallsAndWrapsWhileRunningOnly()
        {
            Play(December5, game => Snow(game));
        }

        static IEnumerable Snow(Advent game)
        {
            AnimatedModels snow = Get<AnimatedModels>(game, "snowFlakes");
            // This is the same array the flakes move in, so writes here reach the game. Flake 0,
            // far below the bottom, must restart exactly at TOP on the next update, and flake 1 at
            // 0 must fall below 0.
            Vector3[] flakes = Get<Vector3[]>(snow, "positions");
            float top = (float)typeof(AnimatedModels).GetField("TOP", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            flakes[0].Y = -100;
            flakes[1].Y = 0;
            yield return null;
            Assert.Equal(top, flakes[0].Y);
            Assert.True(flakes[1].Y < 0);
            // Once stopped, five frames must leave every position unchanged.
            snow.IsRunning = false;
            Vector3[] still = (Vector3[])flakes.Clone();
            yield return Wait(5);
            Assert.Equal(still, flakes);
        }

        [Fact]
        public void TheScreenShowsTheGridThroughTheRenderTarget()
        {
            Play(December5, game => Screen(game));
        }

        static IEnumerable Screen(Advent game)
        {
            // A few frames make sure a full frame has been drawn to the back buffer.
            yield return Wait(3);
            Color[] pixels = new Color[800 * 600];
            game.GraphicsDevice.GetBackBufferData(pixels);
            // The selector outlines door 1 in yellow; the darkened wrapping holds no yellow.
            Assert.Contains(pixels, p => p.R > 200 && p.G > 200 && p.B < 50);
        }
    }
}
