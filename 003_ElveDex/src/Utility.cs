/*
 * Converts numeric text to Int32, rounding halves to even: "2.5" gives 2, "3.5" gives 4.
 */
using System;

namespace ElveDex
{
    class Utility
    {
        public static Int32 DoubleToInt(string str)
        {
            return Convert.ToInt32(double.Parse(str));
        }
    }
}
