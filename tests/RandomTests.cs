/*
 * Checks the two generators against fixed first outputs for fixed seeds. It also keeps their
 * ranged and fractional draws within bounds, and checks that bad seeds or state lengths throw
 * ArgumentException. Expected outputs are compared as a sequence of gen calls on one generator, so
 * each call must advance its state.
 */
using System;
using System.Linq;
using dorvaVik.Network;
using Xunit;

namespace dorvaVik.Network.Tests
{
    public class RandomTests
    {
        // Known answers of the published algorithms for these seeds.
        private static readonly uint[] Lfsr113Start = { 3952563604, 1192989748, 2423800670, 1230242343, 788132445 };
        private static readonly uint[] Well512Start = { 2692481146, 2447117626, 752362814, 4237304894, 3767796794 };

        private static uint[] OneToSixteen()
        {
            return Enumerable.Range(1, 16).Select(i => (uint)i).ToArray();
        }

        private static void AssertRanges(Func<uint, uint, uint> rgen, Func<double> fgen)
        {
            // 600 rolls from 1 to 6 must stay within both ends and show all six values, so both
            // bounds are reachable.
            uint[] dice = Enumerable.Range(0, 600).Select(i => rgen(1, 6)).ToArray();
            Assert.All(dice, n => Assert.InRange(n, 1u, 6u));
            Assert.Equal(6, dice.Distinct().Count());
            Assert.All(Enumerable.Range(0, 100).Select(i => fgen()), f => Assert.InRange(f, 0.0, 1.0));
        }

        [Fact]
        public void Lfsr113_GivesThePublishedSequenceAndRanges()
        {
            LFSR113 rng = new LFSR113(987654321, 987654321, 987654321, 987654321);
            Assert.Equal(Lfsr113Start, Lfsr113Start.Select(n => rng.gen()));
            AssertRanges(rng.rgen, rng.fgen);
        }

        /// <summary>
        /// Each row leaves three seeds at 2, 8, 16 and 128 and puts one a step lower, so each
        /// seed's limit is tested alone.
        /// </summary>
        [Theory]
        [InlineData(1u, 8u, 16u, 128u)]
        [InlineData(2u, 7u, 16u, 128u)]
        [InlineData(2u, 8u, 15u, 128u)]
        [InlineData(2u, 8u, 16u, 127u)]
        public void Lfsr113_RefusesASeedAtOrBelowItsLimit(uint s1, uint s2, uint s3, uint s4)
        {
            Assert.Throws<ArgumentException>(() => new LFSR113(s1, s2, s3, s4));
        }

        [Fact]
        public void WellRng512_GivesThePublishedSequenceFromACopyOfItsState()
        {
            uint[] state = OneToSixteen();
            WELLRNG512 rng = new WELLRNG512(state);
            // Changing the caller's array after construction must not change the output, so the
            // generator keeps its own copy.
            state[0] = 99;
            Assert.Equal(Well512Start, Well512Start.Select(n => rng.gen()));
            AssertRanges(rng.rgen, rng.fgen);
        }

        [Fact]
        public void WellRng512_RefusesAStateOfAnotherLength()
        {
            Assert.Throws<ArgumentException>(() => new WELLRNG512(new uint[15]));
        }

        [Fact]
        public void Rgen_OverTheWholeRange_GivesTheNextDraw()
        {
            LFSR113 lfsr = new LFSR113(987654321, 987654321, 987654321, 987654321);
            // A span of 2^32 values does not fit in a uint; over it, rgen must give the first draw
            // unchanged.
            Assert.Equal(Lfsr113Start[0], lfsr.rgen(0, uint.MaxValue));
            WELLRNG512 well = new WELLRNG512(OneToSixteen());
            Assert.Equal(Well512Start[0], well.rgen(0, uint.MaxValue));
        }
    }
}
