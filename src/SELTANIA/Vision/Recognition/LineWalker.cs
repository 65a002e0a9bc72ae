using System;

namespace SELTANIA.Vision.Recognition
{
    /**
    * Walks a line from its start, one step at a time, taking as many steps as the line has pixels:
    * with a step of 1 the walk ends at the line's end, with a longer step it goes on past it.
    */
    public class LineWalker
    {
        private Line line;
        private double step;
        private double length;
        /// <summary>
        /// The number of points already returned.
        /// </summary>
        private int count = 0;

        public static LineWalker Create(Line line)
        {
            return Create(line, 1.0);
        }

        public static LineWalker Create(Line line, double step)
        {
            LineWalker w = new LineWalker();
            w.line = line;
            w.step = step;
            w.length = line.getLength();
            return w;
        }

        /** The start point first, then one step further each call; null past the end of the walk. */
        public RPoint getNextPoint()
        {
            // The walk gives floor(length) + 1 points: a line of length 3.5 gives points 0, 1, 2
            // and 3 steps from the start.
            if (count > length)
                return null;
            if (count++ == 0)
                return new RPoint(line.x1, line.y1);
            // count was already incremented, so count - 1 is the number of steps taken.
            return line.getPointInSegment((count - 1) * step);
        }
    }
}
