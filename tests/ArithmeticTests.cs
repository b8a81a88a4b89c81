/*
 * Unit tests pin down the numeric building blocks: FixedPoint signs, comparisons, multiplication
 * and its exceptions, DoubleDouble keeping precision a plain double drops, Parallel.For's index
 * coverage and Palette wrap-around. Each test builds its own values, so no state is shared and
 * test order does not matter.
 */
using System;
using System.Threading;
using Xunit;

namespace MandelBrowser.Tests
{
    public class ArithmeticTests
    {
        [Fact]
        public void FixedPointArithmeticSignsAndComparisons()
        {
            FixedPoint x = new FixedPoint(1.2345, 2);
            // 1.2345 has no exact binary form and sits just below itself, so doubling gives
            // 2.4689999…; that is why these asserts use StartsWith rather than Equal.
            x *= (long)2;
            Assert.StartsWith("2.468999999999999", x.ToString());
            Assert.StartsWith("4.937999999999999", (x + x).ToString());
            Assert.StartsWith("-2.468999999999999", (-x).ToString());
            // -(2.469 × 2.469) + 2.469 = -6.095961 + 2.469 = -3.626961.
            Assert.StartsWith("-3.626960999", (x * -x + x).ToString());
            // 0.5 is exact in binary, so 0.25 can be compared in full.
            Assert.Equal("0.250000000", (new FixedPoint(0.5, 2) * new FixedPoint(0.5, 2)).ToString());
            FixedPoint square = new FixedPoint(-1.95, 4) * new FixedPoint(-1.95, 4);
            // Two negatives must give a non-negative product; 1.95² = 3.8025.
            Assert.False(square.IsNegative());
            Assert.StartsWith("3.80249999999999", square.ToString());

            Assert.True(x > 2L);
            Assert.True(x < 3L);
            Assert.False(x > 3L);
            Assert.True(-x < -2L);
            Assert.False(-x > -2L);
            Assert.True(new FixedPoint(2.0, 3) == 2L);
            // Comparison works across lengths 2 and 3, unlike +, - and *, which throw on
            // mismatched lengths.
            Assert.True(-new FixedPoint(0, 2) == new FixedPoint(0, 3));
            Assert.True(new FixedPoint(1.5, 2) != new FixedPoint(-1.5, 2));
        }

        [Fact]
        public void FixedPointProductKeepsTheLastWord()
        {
            FixedPoint x = new FixedPoint(1.2345, 2);
            x *= (long)2;
            // 2.469² = 6.095961, and the expected text runs past the sixteenth significant digit,
            // so losing the product's lowest part would change it.
            Assert.StartsWith("6.0959609999999993", (x * x).ToString());
        }

        [Fact]
        public void FixedPointOverflowAndLengthMismatchThrow()
        {
            // 7e16 fits at length 2 but 1e17 does not, and squaring 7e16 overflows.
            Assert.Throws<OverflowException>(() => new FixedPoint(1e17, 2));
            FixedPoint big = new FixedPoint(7e16, 2);
            Assert.Throws<OverflowException>(() => big * big);
            Assert.Throws<OverflowException>(() => new FixedPoint(4294967295.0, 2) * new FixedPoint(8589934591.0, 2));
            Assert.Throws<IndexOutOfRangeException>(() => new FixedPoint(1, 2) + new FixedPoint(1, 3));
            Assert.Throws<IndexOutOfRangeException>(() => new FixedPoint(1, 2) - new FixedPoint(1, 3));
            Assert.Throws<IndexOutOfRangeException>(() => new FixedPoint(1, 2) * new FixedPoint(1, 3));
        }

        [Fact]
        public void DoubleDoubleKeepsWhatADoubleLoses()
        {
            // In a double, 1 + 1e-20 rounds back to 1; here the 1e-20 survives the subtraction.
            Assert.Equal(1e-20, ((new DoubleDouble(1.0) + 1e-20) - 1.0).Double());
            DoubleDouble third = new DoubleDouble(1.0) / 3;
            Assert.Equal(1e-20, (third * 3 + 1e-20 - 1.0).Double(), 1e-30);
            DoubleDouble nearOne = new DoubleDouble(1.0, Math.Pow(2, -60));
            // (1 + 2⁻⁶⁰)² = 1 + 2⁻⁵⁹ + 2⁻¹²⁰, and the last term falls inside the 1e-30 tolerance.
            Assert.Equal(Math.Pow(2, -59), (DoubleDouble.Square(nearOne) - 1.0).Double(), 1e-30);
        }

        [Fact]
        public void ParallelForCallsEachIndexOnce()
        {
            // The array runs past 1234, and slots 0 to 2 stay unused, so a call outside [3, 1234)
            // shows up as a nonzero count.
            int[] calls = new int[1240];
            Parallel.For(3, 1234, i => Interlocked.Increment(ref calls[i]));
            for (int i = 0; i < calls.Length; i++)
                Assert.Equal(i >= 3 && i < 1234 ? 1 : 0, calls[i]);
        }

        [Fact]
        public void PaletteWrapsCountsPast8191()
        {
            Palette palette = new Palette();
            Assert.Equal(0, palette[0]);
            Assert.NotEqual(0, palette[5]);
            // Indices wrap modulo 8192: 8197 reads as 5, and 24576 reads as 0.
            Assert.Equal(palette[5], palette[8192 + 5]);
            Assert.Equal(palette[0], palette[8192 * 3]);
        }
    }
}
