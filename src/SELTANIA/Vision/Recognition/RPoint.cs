/*
 * Mutable point with double coordinates, x as column and y as row in image use; distanceTo gives
 * the Euclidean distance.
 */
using System;

namespace SELTANIA.Vision.Recognition
{
    public class RPoint
    {
        public double x;
        public double y;

        public RPoint(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double distanceTo(RPoint p)
        {
            return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
        }
    }
}
