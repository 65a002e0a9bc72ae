/*
 * Finds L-shaped corner patterns inside one image object. findLPattern walks the object's pixels
 * and, for each bounding-box corner, picks the nearest pixel on one of that corner's two box
 * edges. It then tests four corner triples with isThisL, which needs both segments partly
 * foreground (checked by lineFilled) and meeting near a right angle. lineFilled reads the image
 * stored by findLPattern, so it only works after that call.
 */
using System;
using SELTANIA.Vision.Util;
using SELTANIA.Vision.Recognition;

namespace SELTANIA.Vision.Barcode.Datamatrix
{
	/**
	* Looks for L patterns in given image object.
	*/
	public class LFinder
	{
		/// <summary>
		/// Read once per instance; when the debugFinder property is "1", each stage is shown in the
		/// debug frame and pixel counts are printed.
		/// </summary>
		protected Boolean debug = SystemProperties.getProperty("debugFinder", "0").Equals("1");
		/// <summary>
		/// Set by findLPattern and read by lineFilled; it holds the most recent image passed in.
		/// </summary>
		protected RImage image;

		/** Find L patterns in given region **/
		public Vector findLPattern(ImageObject obj, RImage image)
		{
			Vector l = new Vector();

			this.image = image;

			// Corners of the object's bounding box, named by which of minX/maxX and minY/maxY they
			// combine.
			RPoint minmin = new RPoint(obj.minX, obj.minY);
			RPoint maxmin = new RPoint(obj.maxX, obj.minY);
			RPoint maxmax = new RPoint(obj.maxX, obj.maxY);
			RPoint minmax = new RPoint(obj.minX, obj.maxY);

			if (debug)
			{
				DebugFrame.defaultInstance.show(image, new Line[]{
					Line.createLine(minmin, maxmin),
					Line.createLine(maxmin, maxmax),
					Line.createLine(maxmax, minmax),
					Line.createLine(minmax, minmin),
				}, "limits");
			}

			RPoint nearMinMin = null;
			RPoint nearMaxMin = null;
			RPoint nearMaxMax = null;
			RPoint nearMinMax = null;

			// Starting best distances; a pixel 1000 or more from a corner can never be chosen,
			// which leaves that corner null.
			double tmpminminDist = 1000;
			double tmpmaxminDist = 1000;
			double tmpmaxmaxDist = 1000;
			double tmpminmaxDist = 1000;

			AreaWalker walker = new AreaWalker(image, obj.getStarPoint(), true);
			RPoint next = obj.getStarPoint();
			while (next != null)
			{
				// A pixel counts for a corner only if it lies on one of the two box edges meeting
				// there; the closest such pixel wins, and ties keep the first one found.
				if (next.x == obj.minX || next.y == obj.maxY)
					if (next.distanceTo(minmax) < tmpminmaxDist)
					{
						tmpminmaxDist = next.distanceTo(minmax);
						nearMinMax = next;
					}
				if (next.x == obj.maxX || next.y == obj.minY)
					if (next.distanceTo(maxmin) < tmpmaxminDist)
					{
						tmpmaxminDist = next.distanceTo(maxmin);
						nearMaxMin = next;
					}
				if (next.y == obj.minY || next.x == obj.minX)
					if (next.distanceTo(minmin) < tmpminminDist)
					{
						tmpminminDist = next.distanceTo(minmin);
						nearMinMin = next;
					}
				if (next.y == obj.maxY || next.x == obj.maxX)
					if (next.distanceTo(maxmax) < tmpmaxmaxDist)
					{
						tmpmaxmaxDist = next.distanceTo(maxmax);
						nearMaxMax = next;
					}

				next = walker.getNextPoint();
			}

			if (debug)
			{
				DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMinMin, nearMaxMin),
				Line.createLine(nearMaxMin, nearMaxMax),
				Line.createLine(nearMaxMax, nearMinMax),
				Line.createLine(nearMinMax, nearMinMin),
			}, "square");
			}

			if (debug)
			{
				DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMaxMax, nearMinMax),
				Line.createLine(nearMinMax, nearMinMin),
				}, "L candiate 1");
			}

			// Each candidate is a three-point path whose middle point is the L's vertex; here the
			// vertex is the minX/maxY corner.
			if (isThisL(new RPoint[] { nearMaxMax, nearMinMax, nearMinMin }))
			{
				if (debug) DebugFrame.defaultInstance.show(image, new Line[] {
					Line.createLine(nearMaxMax, nearMinMax),
					Line.createLine(nearMinMax, nearMinMin),
					}, "L 1");

				// Both lines start at the vertex, so callers get the shared corner as each line's
				// first point.
				l.Add(new Line[] {
					Line.createLine(nearMinMax, nearMaxMax),
					Line.createLine(nearMinMax, nearMinMin)
				});
			}

			if (debug)
			{
				DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMinMax, nearMinMin),
				Line.createLine(nearMinMin, nearMaxMin),
				}, "L candidate 2");
			}

			if (isThisL(new RPoint[] { nearMinMax, nearMinMin, nearMaxMin }))
			{
				if (debug) DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMinMax, nearMinMin),
				Line.createLine(nearMinMin, nearMaxMin),
				}, "L 2");
				l.Add(new Line[] {
					Line.createLine(nearMinMin, nearMinMax),
					Line.createLine(nearMinMin, nearMaxMin)
				});
			}

			if (debug)
			{
				DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMinMin, nearMaxMin),
				Line.createLine(nearMaxMin, nearMaxMax),
				}, "L candidate 3");
			}

			if (isThisL(new RPoint[] { nearMinMin, nearMaxMin, nearMaxMax }))
			{
				if (debug) DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMinMin, nearMaxMin),
				Line.createLine(nearMaxMin, nearMaxMax),
				}, "L 3");
				l.Add(new Line[] {
					Line.createLine(nearMaxMin, nearMinMin),
					Line.createLine(nearMaxMin, nearMaxMax)
				});
			}

			if (debug)
			{
				DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMaxMin, nearMaxMax),
				Line.createLine(nearMaxMax, nearMinMax),
				}, "L candidate 4");
			}

			if (isThisL(new RPoint[] {nearMaxMin,nearMaxMax,nearMinMax}))
			{
				if (debug) DebugFrame.defaultInstance.show(image, new Line[] {
				Line.createLine(nearMaxMin, nearMaxMax),
				Line.createLine(nearMaxMax, nearMinMax),
				}, "L 4");
				l.Add(new Line[] {
					Line.createLine(nearMaxMax, nearMaxMin),
					Line.createLine(nearMaxMax, nearMinMax)
				});
			}

			// Holds zero to four Line pairs, one per accepted triple, in candidate order.
			return l;
		}

		protected Boolean isThisL(RPoint[] ps)
		{
			// A corner with no qualifying pixel rules the triple out.
			if (ps[0] == null) return false;
			if (ps[1] == null) return false;
			if (ps[2] == null) return false;

			Line linea = Line.createLine(ps[0], ps[1]);
			Line linec = Line.createLine(ps[1], ps[2]);

			if (!lineFilled(linea))
			{
				if (debug) Console.WriteLine("Line not filled " + linea);
				return false;
			}

			if (!lineFilled(linec))
			{
				if (debug) Console.WriteLine("Line not filled " + linec);
				return false;
			}

			double linea_a = linea.getAngle();
			if (linea_a < 0) linea_a = 360.0 + linea_a;
			double linec_a = linec.getAngle();
			if (linec_a < 0) linec_a = 360.0 + linec_a;

			// Angles are brought into 0..360 first, so a right angle shows as a difference near 90
			// or near 270; for example 10 and 280 give 270, which is accepted.
			double deg1 = Math.Abs(linec_a - linea_a);

			if (deg1 > 85 && deg1 < 95) return true;
			if (deg1 > 85 + 180 && deg1 < 95 + 180) return true;

			return false;
		}

		protected Boolean lineFilled(Line l)
		{
			LineWalker w = LineWalker.Create(l);
			RPoint curr = w.getNextPoint();
			int cnt = 0;
			int cnt2 = 0;

			while (curr != null)
			{
				cnt2++;
				curr = w.getNextPoint();
				int val = this.image.getPixel(curr);

				if (val == RImage.FOREGROUND) cnt++;
			}
			if (debug) Console.WriteLine("Black pixels " + cnt + " of " + cnt2);
			// No points walked means no ratio; returning false also avoids dividing by zero.
			if (cnt2 == 0) return false;

			// The integer percent of foreground pixels must exceed 40: 4 of 10 gives 40 and fails,
			// 5 of 10 gives 50 and passes.
			return ((cnt * 100) / cnt2) > 40;
		}


	}

	public class RegionTooLargeException : Exception
	{
	}

}
