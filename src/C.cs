/*
 * Converts the program's dynamic values with System.Convert. Add and Sub always do double
 * arithmetic.
 */
using System;

namespace BlocklyAts
{
    // Loose conversions that the program applies to its dynamic values.
    public static class C
    {
        /// <summary>
        /// Doubles round to the nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives 4.
        /// Null gives 0.
        /// </summary>
        public static int Int(object v)
        {
            return Convert.ToInt32(v);
        }

        public static double Dbl(object v)
        {
            return Convert.ToDouble(v);
        }

        public static bool Bool(object v)
        {
            return Convert.ToBoolean(v);
        }

        public static double Add(object a, object b)
        {
            return Dbl(a) + Dbl(b);
        }

        public static double Sub(object a, object b)
        {
            return Dbl(a) - Dbl(b);
        }
    }
}
