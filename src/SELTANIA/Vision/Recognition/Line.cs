using System;

namespace SELTANIA.Vision.Recognition
{
    /** A segment from (x1, y1) to (x2, y2). */
    public class Line
    {
        public double x1, y1, x2, y2;

        public static Line createLine(RPoint start, RPoint end)
        {
            Line l = new Line();
            l.x1 = start.x;
            l.y1 = start.y;
            l.x2 = end.x;
            l.y2 = end.y;
            return l;
        }

        public double getLength()
        {
            return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        }

        /** Angle of the direction start to end, in degrees, as atan2 gives it (-180 to 180). */
        public double getAngle()
        {
            return Math.Atan2(y2 - y1, x2 - x1) * 180.0 / Math.PI;
        }

        /** Intersection of both lines taken as infinite; null when they are parallel. */
        public RPoint getIntersect(Line l)
        {
            double dx1 = x2 - x1, dy1 = y2 - y1;
            double dx2 = l.x2 - l.x1, dy2 = l.y2 - l.y1;
            // d is the cross product of both directions. It is zero for parallel or coincident
            // lines and when either segment has zero length.
            double d = dx1 * dy2 - dy1 * dx2;
            if (d == 0)
                return null;
            // t is the position along this line as a fraction of its length. For (0,0)-(2,0)
            // against (1,-1)-(1,1), d is 4, t is 0.5 and the point is (1,0).
            double t = ((l.x1 - x1) * dy2 - (l.y1 - y1) * dx2) / d;
            return new RPoint(x1 + t * dx1, y1 + t * dy1);
        }

        /** A line perpendicular to this one that starts at p and has the given length. */
        public Line getPerp(RPoint p, double length)
        {
            double len = getLength();
            // The direction (-dy, dx) is this one turned 90 degrees. For (0,0)-(1,0), p (0,0) and
            // length 2, the end is (0,2). A zero-length line gives NaN coordinates.
            return createLine(p, new RPoint(p.x - (y2 - y1) / len * length, p.y + (x2 - x1) / len * length));
        }

        /** The point at the given distance from the start, in the direction of the end; not clamped to the segment. */
        public RPoint getPointInSegment(double distance)
        {
            double len = getLength();
            // A zero-length line gives NaN coordinates here too.
            return new RPoint(x1 + (x2 - x1) / len * distance, y1 + (y2 - y1) / len * distance);
        }

        public RPoint getEndPoint()
        {
            return new RPoint(x2, y2);
        }

        public override string ToString()
        {
            return "(" + x1 + ", " + y1 + ") - (" + x2 + ", " + y2 + ")";
        }
    }
}
