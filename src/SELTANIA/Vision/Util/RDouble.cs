/*
 * Wraps a double so ArrayList.Sort can order it by value. CompareTo casts its argument, so any
 * element of another type makes it throw.
 */
using System;

namespace SELTANIA.Vision.Util
{
    /** A double that sorts in an ArrayList. */
    public class RDouble : IComparable
    {
        private double value;

        public RDouble(double v)
        {
            value = v;
        }

        public double doubleValue()
        {
            return value;
        }

        public int CompareTo(object o)
        {
            return value.CompareTo(((RDouble)o).value);
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }
}
