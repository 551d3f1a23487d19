using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Media;
using Xunit;
using static Advent.Tests.GameRun;

namespace Advent.Tests
{
    public class AdventTests
    {
        static readonly DateTime December5 = new DateTime(DateTime.Today.Year, 12, 5);

        [Fact]
        public void StartLoadsAllContentAndPlaysMusic()
        {
            Play(December5, game => Started(game));
        }

        static IEnumerable Started(Advent game)
        {
            yield return Wait(5);
            List<ImageSet> sets = Get<List<ImageSet>>(game, "imageSets");
            Assert.Equal(3, sets.Count);
            Assert.All(sets, set => Assert.Equal(24, set.Images.Count));
            Assert.Equal(MediaState.Playing, MediaPlayer.State);
        }
    }
}
