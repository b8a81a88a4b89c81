/*
 * Implements double-double arithmetic, where each value is the unevaluated sum hi + lo of two
 * doubles and lo holds what rounding dropped from hi, giving about twice the precision of one
 * double. Operators use error-free steps: two-sum for addition and Dekker splitting with Split for
 * exact products. They then renormalize so hi is the rounded total and lo the remainder. Mixed
 * double and int overloads forward to these, subtraction adds the negation, and Double() collapses
 * the pair.
 */
using System.Windows;

namespace MandelBrowser
{
    class DoubleDouble
    {
        public DoubleDouble()
        {

        }
        public DoubleDouble(double val)
        {
            hi = val;
            lo = 0;
        }
        public DoubleDouble(DoubleDouble val)
        {
            hi = val.hi;
            lo = val.lo;
        }
        /// <summary>
        /// Renormalizes the pair so hi is the rounded sum and lo the part lost to rounding, exact
        /// when |high| ≥ |low|. Example: (1.0, 1e-20) gives hi = 1.0 and lo = 1e-20, because 1.0 +
        /// 1e-20 rounds to 1.0 and low + (high - hi) recovers 1e-20.
        /// </summary>
        public DoubleDouble(double high, double low)
        {
            hi = high + low;
            lo = low + (high - hi);
        }
        /// <summary>
        /// 2^27 + 1: multiplying by it and subtracting splits a double into two halves of at most
        /// 27 bits, so products of halves are exact in a double.
        /// </summary>
        const double Split = 134217729.0;
        double hi = 0;
        double lo = 0;
        /// <summary>
        /// Adds the hi parts and the lo parts each with a two-sum that also yields its rounding
        /// error (v and e), then folds those errors back in through two renormalizing steps.
        /// </summary>
        public static DoubleDouble operator +(DoubleDouble x, DoubleDouble y)
        {
            double v, p, partial2, e;

            double hi = x.hi + y.hi;   //Arithmetic add

            partial2 = x.lo + y.lo;

            double v1 = hi - x.hi;

            double v2 = partial2 - x.lo;

            v = hi - v1;        //Arithmetic subtract

            e = partial2 - v2;  //Arithmetic subtract

            v = y.hi - v1 + (x.hi - v);     //Arithmetic add / Arithmetic subtract

            e = y.lo - v2 + (x.lo - e);     //Arithmetic add / Arithmetic subtract

            v1 = v + partial2;     //Arithmetic add

            p = hi + v1;

            partial2 = v1 + (hi - p);

            v1 = e + partial2;

            DoubleDouble w = new DoubleDouble();
            w.hi = p + v1;
            w.lo = v1 + (p - w.hi);
            return w;
        }


        /// <summary>
        /// Two-sum of x and y.hi, with y.lo added into the error term. Example: 1.0 + (1e-20, 0)
        /// gives ms = 1.0 and part = 1e-20, so the result is hi = 1.0, lo = 1e-20 rather than
        /// losing the small part.
        /// </summary>
        public static DoubleDouble operator +(double x, DoubleDouble y)
        {
            double ms;
            double part;
            double diff;
            double sum;

            ms = x + y.hi;                  //Arithmetic add
            diff = ms - x;                  //Arithmetic subtract
            part = ms - diff;               //Arithmetic subtract
            part = y.hi - diff + (x - part);//Arithmetic add / Arithmetic subtract
            sum = ms + (part + y.lo);       //Arithmetic add / Arithmetic add
            part = part + y.lo + (ms - sum);//Arithmetic add / Arithmetic add / Arithmetic subtract

            DoubleDouble w = new DoubleDouble();

            w.hi = sum + part;
            w.lo = part + (sum - w.hi);
            return w;
        }

        public static DoubleDouble operator +(DoubleDouble x, double y)
        {
            return y + x;
        }

        public static DoubleDouble operator -(DoubleDouble x, DoubleDouble y)
        {
            return x + -y;
        }

        public static DoubleDouble operator -(DoubleDouble x, double y)
        {
            return x + -y;
        }

        public static DoubleDouble operator -(double x, DoubleDouble y)
        {
            return x + -y;
        }


        /// <summary>
        /// a + b and c + d are the split halves of x.hi and y.hi, so a*c - v + a*d + b*c + b*d is
        /// the exact rounding error of v = x.hi*y.hi; the hi-by-lo cross terms are added and lo*lo
        /// is left out.
        /// </summary>
        public static DoubleDouble operator *(DoubleDouble x, DoubleDouble y)
        {
            double a, b, c, d;
            double v, p, e;

            v = Split * x.hi;
            a = v - x.hi;
            p = Split * y.hi;
            a = v - a;
            b = x.hi - a;
            c = p - y.hi;
            v = x.hi * y.hi;
            c = p - c;
            d = y.hi - c;
            e = a * c - v + a * d + b * c + b * d + (x.hi * y.lo + x.lo * y.hi);

            DoubleDouble w = new DoubleDouble();
            w.hi = v + e;
            a = v - w.hi;
            w.lo = e + a;

            return w;
        }

        public static DoubleDouble operator *(double x, DoubleDouble y)
        {
            double a, b, c, d;
            double v, p, e;

            v = Split * x;
            a = v - x;
            p = Split * y.hi;
            a = v - a;
            b = x - a;
            c = p - y.hi;
            v = x * y.hi;
            c = p - c;
            d = y.hi - c;
            e = a * c - v + a * d + b * c + b * d + x * y.lo;

            DoubleDouble w = new DoubleDouble();
            w.hi = v + e;
            w.lo = e + (v - w.hi);

            return w;
        }


        public static DoubleDouble operator *(int x, DoubleDouble y)
        {
            return (double)x * y;
        }

        public static DoubleDouble operator *(DoubleDouble x, double y)
        {
            return y * x;
        }

        public static DoubleDouble operator *(DoubleDouble x, int y)
        {
            return y * x;
        }



        /// <summary>
        /// q = x.hi / y.hi is a first quotient; q*y.hi is formed exactly as p + r by splitting, the
        /// remainder x - q*y over y.hi gives the correction s, and q + s is renormalized. A zero
        /// y.hi throws nothing; the result follows IEEE rules and is not finite.
        /// </summary>
        public static DoubleDouble operator /(DoubleDouble x, DoubleDouble y)
        {
            double a, b, c, d;
            double q, s, p, t, r;

            q = x.hi / y.hi;
            s = Split * q;
            a = s - q;
            t = Split * y.hi;
            a = s - a;
            b = q - a;
            c = t - y.hi;
            p = q * y.hi;
            c = t - c;
            d = y.hi - c;
            r = a * c - p + a * d + b * c + b * d;
            s = (x.hi - p - r + x.lo - q * y.lo) / y.hi;

            DoubleDouble w = new DoubleDouble();
            w.hi = q + s;
            w.lo = (q - w.hi) + s;

            return w;
        }

        public static DoubleDouble operator /(double x, DoubleDouble y)
        {
            double a, b, c, d;
            double q, s, p, t, r;

            q = x / y.hi;
            s = Split * q;
            a = s - q;
            t = Split * y.hi;
            a = s - a;
            b = q - a;
            c = t - y.hi;
            p = q * y.hi;
            c = t - c;
            d = y.hi - c;
            r = a * c - p + a * d + b * c + b * d;
            s = (x - p - r - q * y.lo) / y.hi;

            DoubleDouble w = new DoubleDouble();
            w.hi = q + s;
            w.lo = (q - w.hi) + s;

            return w;
        }

        public static DoubleDouble operator /(DoubleDouble x, double y)
        {
            double a, b, c, d;
            double q, s, p, t, r;

            q = x.hi / y;
            s = Split * q;
            a = s - q;
            t = Split * y;
            a = s - a;
            b = q - a;
            c = t - y;
            p = q * y;
            c = t - c;
            d = y - c;
            r = a * c - p + a * d + b * c + b * d;
            s = (x.hi - p - r + x.lo) / y;

            DoubleDouble w = new DoubleDouble();
            w.hi = q + s;
            w.lo = (q - w.hi) + s;

            return w;
        }


        public static DoubleDouble operator / (DoubleDouble x, int y)
        {
            return x / (double)y;
        }


        public static DoubleDouble operator /(int x, DoubleDouble y)
        {
            return (double)x / y;
        }

        /// <summary>
        /// Cheaper than x * x: one split of x.hi, the cross term 2ab counted once, 2*hi*lo added,
        /// and lo*lo dropped.
        /// </summary>
        public static DoubleDouble Square(DoubleDouble x)
        {
            double a, b, c;

            a = Split * x.hi;

            a = a - x.hi;
            a = Split * x.hi - a;
            b = x.hi - a;

            c = x.hi * x.hi;

            a = (a * a - c) + 2.0 * a * b + b * b + 2.0 * x.hi * x.lo;


            return new DoubleDouble(c + a, a + (c - (c + a)));
        }




        /// <summary>
        /// Negates both parts; the subtraction operators rely on this to become additions.
        /// </summary>
        public static  DoubleDouble operator -(DoubleDouble x)
        {
            return new DoubleDouble(-x.hi, -x.lo);
        }

        /// <summary>
        /// Rounds the pair to one double, so most of the precision held in lo is lost.
        /// </summary>
        public double Double()
        {
            return hi + lo;
        }
    }
}
