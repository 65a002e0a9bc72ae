/*
 * ArrayList with size and elementAt, which return Count and the indexed element.
 */
using System;
using System.Collections;

namespace SELTANIA.Vision.Util
{
    public class Vector : ArrayList
    {
        public int size()
        {
            return Count;
        }

        public object elementAt(int i)
        {
            return this[i];
        }
    }
}
