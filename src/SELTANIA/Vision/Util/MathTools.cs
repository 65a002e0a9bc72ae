/*
 * Allocates a jagged int array of rows by columns with every cell zero.
 */
using System;

namespace SELTANIA.Vision.Util
{
    public class MathTools
    {
        public static int[][] createArray2D(int rows, int columns)
        {
            int[][] a = new int[rows][];
            for (int i = 0; i < rows; i++)
                a[i] = new int[columns];
            return a;
        }
    }
}
