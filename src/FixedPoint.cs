/*
 * Implements signed fixed-point numbers in sign-magnitude form: a flag holds the sign and an array
 * of 64-bit words holds the magnitude, word 0 being the integer part and each later word the next
 * 64 fractional bits, so word k has weight 2^(-64k). Operators walk the words from the last, least
 * significant one toward word 0, splitting words into 32-bit halves so sums and products fit in a
 * ulong, with carries moving to lower indexes. Binary operators require equal lengths and return
 * new values; overflow past word 0 throws OverflowException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace MandelBrowser
{
    class FixedPoint : IFormattable
    {
        public FixedPoint(int size)
        {
            Resize(size);
        }

        /// <summary>
        /// Allocates a's word count and copies the words and sign, so later changes to either value
        /// leave the other alone.
        /// </summary>
        public FixedPoint(FixedPoint a)
        {
            if (Length != a.Length)
                Resize(a.Length);
            a.vals.CopyTo(vals, 0);
            negative = a.negative;
        }

        /// <summary>
        /// Stores only the magnitude in word 0; every fractional word stays zero.
        /// </summary>
        public FixedPoint(int val, int size)
        {
            Resize(size);
            if (val < 0)
            {
                val = -val;
                negative = true;
            }
            vals[0] = (ulong)val;
        }
        /// <summary>
        /// Fills words 0 and 1 only: word 0 gets the truncated integer part and word 1 the fraction
        /// scaled by 2^64, so precision is that of the double. Example: -0.5 sets negative, word 0
        /// = 0, word 1 = 2^63. Size must be at least 2.
        /// </summary>
        public FixedPoint(double val, int size)
        {
            Resize(size);
            if (Math.Abs(val) > 72057594037927936.0)
                throw new OverflowException("Value too large for fixed point");
            if (val < 0)
            {
                val = -val;
                negative = true;
            }
            vals[0] = (ulong)val;
            vals[1] = (ulong)((val - Math.Truncate(val))*pow64);
        }
        public int Length
        {
            get { return (vals == null) ? 0 : vals.Length; }
            // Setting Length can only grow the array, because Resize returns early for a shorter
            // length.
            set { if (Length != value) Resize(value); }
        }
        public ulong this[int index]
        {
            get { return vals[index]; }
            set { vals[index] = value; }
        }
        /// <summary>
        /// Grows the array and keeps existing words at their indexes, so the integer part and
        /// leading fraction are kept and zero words are added at the least significant end; a
        /// smaller length is ignored.
        /// </summary>
        public void Resize(int length)
        {
            if (vals != null && length < vals.Length)
                return;
            ulong[] newvals = new ulong[length];
            if (vals != null)
                vals.CopyTo(newvals, 0);
            vals = newvals;
        }
        static ulong Mask32 = 0xFFFFFFFF;
        /// <summary>
        /// Adds magnitudes in 32-bit halves from the last word to word 0, so each half-sum plus
        /// carry fits below bit 33 and the carry is bit 32. A carry out of word 0 means the integer
        /// part overflowed.
        /// </summary>
        private static void Add(ulong[] a, ulong[] b, ulong[] c)
        {
            int n = a.Length;
            Debug.Assert(a.Length == b.Length);
            Debug.Assert(a.Length == c.Length);
            ulong carry = 0;
            for (int i = n - 1; i >= 0; i--)
            {
                ulong val1 = a[i];
                ulong val2 = b[i];
                ulong v1l = (val1 >> 0) & Mask32;
                ulong v1h = (val1 >> 32) & Mask32;
                ulong v2l = (val2 >> 0) & Mask32;
                ulong v2h = (val2 >> 32) & Mask32;

                ulong low = v1l + v2l + carry;
                carry = low >> 32;
                low &= Mask32;
                ulong hi = v1h + v2h + carry;
                carry = hi >> 32;
                hi &= Mask32;
                c[i] = (hi << 32) + low;
            }
            if (carry != 0)
                throw new OverflowException("Fixed point add overflow");
        }
        private static double pow64 = Math.Pow(2.0, 64.0);
        /// <summary>
        /// Equal signs add magnitudes and keep the sign; opposite signs subtract the smaller
        /// magnitude from the larger and take the larger one's sign. Example: 1.5 + (-2.0)
        /// subtracts 1.5 from 2.0 and gives -0.5.
        /// </summary>
        public static FixedPoint operator +(FixedPoint a, FixedPoint b)
        {
            int length = a.vals.Length;
            if (b.vals.Length != length)
                throw new IndexOutOfRangeException("Fixed Point lengths mismatched");
            FixedPoint c = new FixedPoint(length);
            if (a.negative == b.negative)
            {
                c.negative = a.negative;
                Add(a.vals, b.vals, c.vals);
            }
            else
            {
                if (Compare(a.vals, b.vals) < 0)
                {
                    c.negative = b.negative;
                    Sub(b.vals, a.vals, c.vals);
                }
                else
                {
                    c.negative = a.negative;
                    Sub(a.vals, b.vals, c.vals);
                }
            }
            return c;
        }

        /// <summary>
        /// A borrow shows as wrap-around: when a half underflows, the unsigned result wraps and bit
        /// 32 is set, which becomes the next borrow. Callers pass the larger magnitude first, so no
        /// borrow is left after word 0.
        /// </summary>
        private static void Sub(ulong[] a, ulong[] b, ulong[] c)
        {
            Debug.Assert(a.Length == b.Length);
            Debug.Assert(a.Length == c.Length);
            int length = a.Length;
            ulong borrow = 0;
            for (int i = length - 1; i >= 0; i--)
            {
                ulong val1 = a[i];
                ulong val2 = b[i];
                ulong v1l = (val1 >> 0) & Mask32;
                ulong v1h = (val1 >> 32) & Mask32;
                ulong v2l = (val2 >> 0) & Mask32;
                ulong v2h = (val2 >> 32) & Mask32;

                ulong low = v1l - v2l - borrow;
                borrow = (low >> 32) & 1;
                low &= Mask32;
                ulong hi = v1h - v2h - borrow;
                borrow = (hi >> 32) & 1;
                hi &= Mask32;
                c[i] = (hi << 32) + low;
            }
            if (borrow != 0)
                throw new OverflowException("Fixed point subtract overflow");
        }
        /// <summary>
        /// Opposite signs add magnitudes under a's sign; equal signs subtract the smaller magnitude
        /// from the larger, flipping a's sign when b's is larger. Example: 1.0 - 3.0 gives
        /// magnitude 2.0, negative.
        /// </summary>
        public static FixedPoint operator -(FixedPoint a, FixedPoint b)
        {
            int length = a.vals.Length;
            if (b.vals.Length != length)
                throw new IndexOutOfRangeException("Fixed Point lengths mismatched");
            FixedPoint c = new FixedPoint(length);
            if (a.negative != b.negative)
            {
                c.negative = a.negative;
                Add(a.vals, b.vals, c.vals);
            }
            else
            {
                if (Compare(a.vals, b.vals) >= 0)
                {
                    c.negative = a.negative;
                    Sub(a.vals, b.vals, c.vals);
                }
                else
                {
                    c.negative = !a.negative;
                    Sub(b.vals, a.vals, c.vals);
                }
            }
            return c;
        }

        /// <summary>
        /// Sums partial products a[i]*b[k-i] into word k, so word k gathers all terms of weight
        /// 2^(-64k); the second loop adds the high-by-high part and the two cross terms shifted down
        /// 32 bits of the products that fall just past the last word, so only the lowest bits are
        /// truncated. Example: 0.5*0.5 with length 2
        /// puts 2^63*2^63 = 2^126 into position 1, giving 0.25.
        /// </summary>
        public static FixedPoint operator *(FixedPoint a, FixedPoint b)
        {
            int length = a.vals.Length;
            if (b.vals.Length != length)
                throw new IndexOutOfRangeException("Fixed Point lengths mismatched");
            FixedPoint c = new FixedPoint(length);
            for (int k = 0; k < length; k++)
            {
                for (int i = 0; i <= k; i++)
                {
                    MultAdd(c.vals, k, a[i], b[k - i]);
                }
            }
            for (int k = 1; k < length; k++)
            {
                ulong val1 = a[k];
                ulong val2 = b[length - k];
                ulong v1l = (val1 >> 0) & Mask32;
                ulong v1h = (val1 >> 32);
                ulong v2l = (val2 >> 0) & Mask32;
                ulong v2h = (val2 >> 32);

                Add(c.vals, length - 1, v1h * v2h + (v1h * v2l >> 32) + (v1l * v2h >> 32));
            }
            c.negative = (a.negative != b.negative);
            return c;
        }
        /// <summary>
        /// b goes through the double constructor, so only words 0 and 1 of the factor can be
        /// nonzero and b must be within that constructor's limit.
        /// </summary>
        public static FixedPoint operator *(FixedPoint a, double b)
        {
            FixedPoint tmp = new FixedPoint(b, a.Length);
            return a * tmp;
        }
        public static FixedPoint operator *(double a, FixedPoint b)
        {
            return b * a;
        }
        public static FixedPoint operator *(FixedPoint a, long b)
        {
            FixedPoint tmp = new FixedPoint((double)b, a.Length);
            return a * tmp;
        }
        public static FixedPoint operator *(long a, FixedPoint b)
        {
            return b * a;
        }

        /// <summary>
        /// Adds the full 128-bit product at word k, built from halves as ahi*bhi*2^64 + (ahi*blo +
        /// alo*bhi)*2^32 + alo*blo. The low 64 bits go into word k, using the cross terms' low
        /// halves shifted up 32, and the high 64 bits into word k-1. At k = 0 a nonzero high part
        /// would pass the integer word, so it throws.
        /// </summary>
        private static void MultAdd(ulong[] vals, int k, ulong a, ulong b)
        {
            if (a == 0 || b == 0)
                return;
            ulong alo = a & Mask32;
            ulong ahi = a >> 32 & Mask32;
            ulong blo = b & Mask32;
            ulong bhi = b >> 32 & Mask32;

            Add(vals, k, alo * blo);

            ulong abhi = ahi * blo;
            Add(vals, k, abhi << 32);

            ulong ablo = alo * bhi;
            Add(vals, k, ablo << 32);

            abhi >>= 32;
            ablo >>= 32;
            if (k > 0)
            {
                Add(vals, k - 1, abhi + ablo);
                Add(vals, k - 1, ahi * bhi);
            }
            else if (abhi != 0 || ablo != 0 || bhi*ahi != 0)
                throw new OverflowException("Overflow in MultAdd");
        }
        /// <summary>
        /// Adds v into word k and ripples the carry toward word 0, stopping once none remains; a
        /// carry still left after word 0 throws.
        /// </summary>
        private static void Add(ulong[] vals, int k, ulong v)
        {
            ulong val = vals[k];
            ulong lo = (val & Mask32) + (v & Mask32);
            ulong hi = ((val >> 32) & Mask32) + ((v >> 32) & Mask32);
            ulong carry = 0;
            do
            {
                lo += carry;
                carry = lo >> 32;
                lo &= Mask32;

                hi += carry;
                carry = hi >> 32;
                hi &= Mask32;

                vals[k] = (hi << 32) + lo;

                if (carry != 0 && k > 0)
                {
                    k--;
                    val = vals[k];
                    lo = val & Mask32;
                    hi = (val >> 32) & Mask32;
                }
                else
                    break;
            } while (carry != 0);
            if (carry != 0)
                throw new OverflowException("Overflow in FixedPoint Add");
        }
        public void Negate()
        {
            negative = !negative;
        }
        public static FixedPoint operator -(FixedPoint a)
        {
            FixedPoint b = new FixedPoint(a);
            b.Negate();
            return b;
        }
        /// <summary>
        /// Compares magnitudes only, from word 0, the most significant, down, returning at the
        /// first differing word.
        /// </summary>
        private static int Compare(ulong[] a, ulong[] b)
        {
            Debug.Assert(a.Length == b.Length);
            int n = a.Length;
            for (int i = 0; i < n; i++)
            {
                if (a[i] > b[i])
                    return 1;
                if (a[i] < b[i])
                    return -1;
            }
            return 0;
        }
        /// <summary>
        /// When every word is zero this also clears the negative flag, so a negative zero becomes
        /// positive; comparisons that call it can change the value this way.
        /// </summary>
        public bool IsZero()
        {
            int n = Length;
            for (int i = 0; i < n; i++)
                if (vals[i] != 0)
                    return false;
            negative = false;
            return true;
        }
        /// <summary>
        /// Opposite signs are equal only when both values are zero. Otherwise shared words must
        /// match and extra words of the longer value must be zero, so lengths may differ.
        /// </summary>
        public static bool operator ==(FixedPoint a, FixedPoint b)
        {
            if (a.negative != b.negative)
                return a.IsZero() && b.IsZero();
            var n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i])
                    return false;
            if (a.Length > b.Length)
            {
                for (int i = b.Length; i < a.Length; i++)
                    if (a[i] != 0)
                        return false;
            }
            if (b.Length > a.Length)
            {
                for (int i = a.Length; i < b.Length; i++)
                    if (b[i] != 0)
                        return false;
            }
            return true;
        }
        public static bool operator ==(FixedPoint a, long b)
        {
            FixedPoint tmp = new FixedPoint((double)b, a.Length);
            return a == tmp;
        }
        public static bool operator ==(long a, FixedPoint b)
        {
            return b == a;
        }
        public static bool operator !=(FixedPoint a, FixedPoint b)
        {
            return !(a == b);
        }
        public static bool operator !=(long a, FixedPoint b)
        {
            return !(a == b);
        }
        public static bool operator !=(FixedPoint a, long b)
        {
            return !(a == b);
        }
        /// <summary>
        /// Converts b at a's length; for two negatives the larger magnitude is the smaller value.
        /// With opposite signs the negative one is smaller unless both are zero.
        /// </summary>
        public static bool operator <(FixedPoint a, long b)
        {
            FixedPoint tmp = new FixedPoint((double)b, a.Length);
            if (a.negative != tmp.negative)
                return a.negative && !(a.IsZero() && tmp.IsZero());
            if (!a.negative)
                return Compare(a.vals, tmp.vals) < 0;
            return Compare(a.vals, tmp.vals) > 0;
        }
        /// <summary>
        /// Greater is taken as neither equal nor less, reusing both long comparisons.
        /// </summary>
        public static bool operator >(FixedPoint a, long b)
        {
            if (a == b)
                return false;
            return !(a < b);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }
        public bool IsNegative()
        {
            return negative;
        }
        public override string ToString()
        {
            return ToString(null, null);
        }
        /// <summary>
        /// Works on a copy because the loop overwrites words. Prints word 0 as the integer part,
        /// then repeatedly clears it, multiplies the fraction by 10^9 and prints the new word 0 as
        /// nine digits, until the fraction is zero. Example: 0.25 prints 0.250000000. Format and
        /// provider are ignored.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            FixedPoint tmp = new FixedPoint(this);

            StringBuilder sb = new StringBuilder();
            if (tmp.IsNegative())
                sb.Append("-");

            sb.Append(tmp[0].ToString() + ".");
            tmp[0] = 0;
            while (tmp != 0)
            {
                tmp *= 1000000000L;
                sb.Append(tmp[0].ToString("D9"));
                tmp[0] = 0;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Writes each expected value followed by the computed one to the debug output for
        /// comparison by eye.
        /// </summary>
        public static void Test()
        {
            FixedPoint x = new FixedPoint(1.2345, 2);
            x *= 2L;
            Debug.WriteLine("2.469=" + x);
            Debug.WriteLine("4.938=" + (x + x));
            Debug.WriteLine("-2.469=" + (-x));
            Debug.WriteLine("6.09596=" + (x * x));
            Debug.WriteLine("-3.62696=" + (x * -x + x));
            FixedPoint half = new FixedPoint(0.5, 2);
            Debug.WriteLine("0.5=" + half);
            half *= half;
            Debug.WriteLine("0.25=" + half);

            FixedPoint lr = new FixedPoint(-1.95, 4);
            FixedPoint lr2 = new FixedPoint(-1.95, 4);
            FixedPoint lr2a = lr * lr2;
            Debug.WriteLine("3.8025=" + lr2a);
            FixedPoint c = new FixedPoint(0.008130081300813009, 5);
            Debug.WriteLine("1.0=" + (123 * c));
        }
        private ulong[] vals = null;
        private bool negative = false;
    }
}
