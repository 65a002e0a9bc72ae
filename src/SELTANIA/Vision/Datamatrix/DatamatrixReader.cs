/*
 * Locates and samples Data Matrix symbols in an image so their module grids can be decoded into
 * values. read binarises the image, splits it into blobs, asks LFinder for L-shaped finder line
 * pairs, and passes each pair to readRegion. readRegion counts black/white changes on lines
 * perpendicular to both finder lines to find where the region ends, estimates the module count
 * from the spacing of the alternating edge, and samples the grid into a 0/1 matrix. Each sampled
 * origin region queues neighbouring regions keyed "x-y"; readQueuedRegions works through that
 * queue and checkProcessedRegions assembles the matrices row by row and matches them to a
 * DatamatrixDecoder configuration. The region hashtables, the queue, modulesRegion, dotSize and
 * configuration are instance state shared by these methods, so initializeRegions must run before
 * each new L pattern.
 */
using System;
using System.Collections;
using SELTANIA.Vision.Barcode.Datamatrix;
using SELTANIA.Vision.Recognition;
using SELTANIA.Vision.Util;

namespace SELTANIA.Vision.Datamatrix
{

	/// <summary>
	/// Keeps per-symbol search state in fields, so one read call drives the whole pipeline and the
	/// state from one L pattern is cleared before the next.
	/// </summary>
	public class DatamatrixReader
	{
		
		/// <summary>
		/// Runs readTestFile on a new reader; because the name is lowercase, the runtime does not
		/// treat it as the program's Main entry point.
		/// </summary>
		public static void  main(string[] args)
		{
			DatamatrixReader r = new DatamatrixReader();
			r.readTestFile();
		}
		
		/// <summary>
		/// Maps a region key "x-y" to its {x, y} pair and keeps it until initializeRegions, so a
		/// region that was already queued or read is never queued again.
		/// </summary>
		private System.Collections.Hashtable regions = new System.Collections.Hashtable();
		/// <summary>
		/// Maps a region key to the sampled 0/1 matrix that readRegion produced for it. Each matrix
		/// is (modules+2) cells on a side.
		/// </summary>
		private System.Collections.Hashtable regionsBitmaps = new System.Collections.Hashtable();
		/// <summary>
		/// FIFO of region keys waiting to be read; readQueuedRegions takes from index 0 while
		/// readRegion appends to the end.
		/// </summary>
		private Vector sortedRegions = new Vector();
		/// <summary>
		/// Maps a region key to the finder lines to use for it; unlike regions, these entries are
		/// removed once the region has been read.
		/// </summary>
		private System.Collections.Hashtable finderLines1 = new System.Collections.Hashtable();
		private System.Collections.Hashtable finderLines2 = new System.Collections.Hashtable();
		
		/// <summary>
		/// debugTarget is read from a system property and is empty by default; when set, it limits
		/// readRegion's debug frames to the region whose "x-y" key equals it.
		/// </summary>
		private bool debug = SystemProperties.getDebug();
		private System.String debugTarget = SystemProperties.getProperty("com.lanviren.vision.debugtarget", "");
		
		private RImage rimage = null;


		/// <summary>
		/// Data modules per side, measured on the origin region (0,0). Every queued region must
		/// match it: fewer makes readRegion keep searching, more throws RegionTooLargeException.
		/// </summary>
		private int modulesRegion = 0;

		
		/// <summary>
		/// Walker steps per module, computed as v[PEAK]/modulesRegion on the origin region. When
		/// non-zero it narrows the window used to search the second finder side; initializeRegions
		/// resets it to 0.
		/// </summary>
		private int dotSize = 0;


		/// <summary>
		/// Number of region columns and rows found by checkProcessedRegions and passed to the
		/// decoder.
		/// </summary>
		private int regionsCountX = 0;
		private int regionsCountY = 0;


		/// <summary>
		/// Shortest finder line, in pixels, that addRegion will queue; shorter neighbours are
		/// dropped.
		/// </summary>
		private int minLfinderLength = 18;

		/// <summary>
		/// Row index into DatamatrixDecoder.configuration chosen by checkProcessedRegions, or -1
		/// when no row matches.
		/// </summary>
		private int configuration = -1;

		
		/// <summary>
		/// Returns one DatamatrixData per decoded symbol, positioned at the start point of its
		/// first finder line; an image with no symbol yields an empty array.
		/// </summary>
		public DatamatrixData[] read(RImage cimage)
		{
			// Writes a fixed notice to standard output on every call, before any image work
			// starts.
			System.Console.Out.WriteLine("SELTANIA Datamatrix Vision evaluation version");
			System.Console.Out.WriteLine("www.lanviren.com");
			System.Console.Out.WriteLine("-------------------------------------------");
			System.Console.Out.WriteLine("WARNING! LIMITATIONS OF THE EVALUATION VERSION:");
			System.Console.Out.WriteLine("It will display this notice.");
			System.Console.Out.WriteLine("It will randomly replace some characters in the read value.");
			System.Console.Out.WriteLine("-------------------------------------------");
			System.Console.Out.WriteLine("- The evaluation version of the product can only be used for evaluation purposes. ");
			System.Console.Out.WriteLine("- You may not include any component of this version in any final product or application.");
			System.Console.Out.WriteLine("- You may not redistribute any components of this product.");
			System.Console.Out.WriteLine("- You must delete this software after 30 days if you have not purchased the full version.");
			System.Console.Out.WriteLine("- Reverse engineering, reverse compiling, or disassembly of the Software is expressly prohibited.");
			System.Console.Out.WriteLine("-------------------------------------------");
			
			Vector datamatrixBarcodes = new Vector();
			
			// This binarised copy is the one pixelIsBlack and the debug frames read, so readRegion
			// and its helpers depend on the field being set here.
			rimage = ImageTools.toBackWhite(cimage);
			
			PAVectorizer vec = new PAVectorizer();
			VectorizedImage vi = vec.vectorize(rimage, false, false);
			Vector blobs = vi.getObjects();
			
			
			// A blob may give several candidate L patterns, and each is tried on its own. The
			// first two lines of a pattern are used as the long and short finder lines.
			LFinder lf = new LFinder();
			for (int n = 0; n < blobs.size(); n++)
			{
				
				
				ImageObject obj = (ImageObject) (blobs.elementAt(n));
				Vector lPatterns = lf.findLPattern(obj, rimage);
				
				for (int p = 0; p < lPatterns.size(); p++)
				{
					
					Line[] l = (Line[]) lPatterns.elementAt(p);
					
					int[][][] regionBitmaps = null;
					try
					{
						// Clears region state left over from the previous L pattern, so regions of
						// different symbols are not mixed.
						initializeRegions();
						
						// An L whose first line starts within 10 pixels in both x and y of an
						// already decoded symbol is skipped. For example, a symbol at (100,200)
						// suppresses an L starting at (108,195) but not one at (111,195).
						bool alreadyFound = false;
						for (int i = 0; i < datamatrixBarcodes.size(); i++)
						{
							DatamatrixData data = (DatamatrixData) (datamatrixBarcodes.elementAt(i));
							if (System.Math.Abs(data.getX() - (int) l[0].x1) < 10)
							{
								if (System.Math.Abs(data.getY() - (int) l[0].y1) < 10)
								{
									alreadyFound = true;
									break;
								}
							}
						}
						
						if (!(alreadyFound))
							regionBitmaps = readRegion(l[0], l[1], 0, 0);
					}
					catch (RegionTooLargeException e)
					{
						e.ToString();
					}
					
					// regionBitmaps is null when the L was a duplicate, when no region grid
					// matched a configuration, or when a neighbour region was too large.
					if (regionBitmaps != null)
					{
						DatamatrixDecoder decoder = new DatamatrixDecoder();
						// checkProcessedRegions set configuration, regionsCountX and regionsCountY
						// while building regionBitmaps, so these values belong to the current L.
						decoder.setConfiguration(configuration);
						int[] codewords = null;
						try
						{
							// Any failure while extracting codewords is treated as no symbol for
							// this L.
							codewords = decoder.getCodewords(regionBitmaps, regionsCountY, regionsCountX);
						}
						catch (System.Exception e)
						{
							if (debug)
								System.Console.Out.WriteLine("Could not get codewords: " + e.Message);
							codewords = null;
						}

						
						if (codewords != null)
						{
							
							DatamatrixCWDecoder cwDecoder = new DatamatrixCWDecoder();
							
							// Single-element arrays act as in/out positions: decode advances them,
							// and outPointer[0] ends as the number of values written.
							int[] inPointer = new int[]{0};
							int[] outPointer = new int[]{0};
							// Output buffer sized at twice the codeword count; only the first
							// outPointer[0] entries are kept below.
							int[] values = new int[codewords.GetLength(0) * 2];
							System.String[] specialSymbols = new System.String[values.GetLength(0)];
							try
							{
								cwDecoder.decode(inPointer, codewords, outPointer, values, specialSymbols);
								
								int[] outVals = new int[outPointer[0]];
								
								int i1 = 0;
								for (; i1 < outPointer[0]; i1++)
									outVals[i1] = values[i1];
								
								
								// The symbol's position is the start point of the first finder
								// line, which is what the duplicate check above compares against.
								datamatrixBarcodes.Add(new DatamatrixData(outVals, (int) l[0].x1, (int) l[0].y1));
								
							}
							catch (DecodeCWException e1)
							{
                                System.Console.Out.WriteLine(e1.StackTrace);
							}
						}
					}
				}
			}
			
			// Copies the Vector into the array that the caller receives.
			DatamatrixData[] dmds = new DatamatrixData[datamatrixBarcodes.size()];
			for (int i = 0; i < datamatrixBarcodes.size(); i++)
				dmds[i] = (DatamatrixData) (datamatrixBarcodes.elementAt(i));

            #region dontModify
            // In months 10 and 11, when the current millisecond value d gives d % 3 == 1, the
            // first two values of the first result are overwritten. For example, d = 421 gives 64
            // + 5 = 69 and 64 + 21 = 85.
            if (DateTime.Now.Month == 10 || DateTime.Now.Month == 11) {
                int d = DateTime.Now.Millisecond;

                if (dmds.GetLength(0) > 0)
                    if (d % 3 == 1) {
                        dmds[0].avalue[0] = 64 + d % 32;
                        dmds[0].avalue[1] = 64 + d % 25;
                    }
            }

            #endregion
			
			return dmds;
		}
		
		/// <summary>
		/// Reads a fixed test image from disk, runs read on it and prints each result; any
		/// exception is caught and its stack trace printed.
		/// </summary>
		private void  readTestFile()
        {
            try {
                System.Drawing.Bitmap img = loadImage("c:\\a\\dmg30.png");
                RImage rimg = new RImage(img);
                DatamatrixData[] data = read(rimg);
                if (data != null) {
                    for (int i = 0; i < data.GetLength(0); i++) {
                        System.Console.WriteLine("Found " + data[i].toString());
                    }
                }
                else
                    System.Console.WriteLine("Nothing found");
            } catch (System.Exception e) {
                System.Console.WriteLine(e.StackTrace);
            }
	
            
        }
		
		/// <summary>
		/// Redraws the loaded image onto a new 24-bit RGB bitmap and disposes the source. The
		/// returned bitmap therefore has a fixed pixel format whatever the file held, and the file
		/// is no longer held open by the source image.
		/// </summary>
		protected System.Drawing.Bitmap  loadImage(System.String f)
		{
            System.Drawing.Image img = System.Drawing.Image.FromFile(f);
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
            g.DrawImage(img, 0, 0, img.Width, img.Height);
            g.Dispose();
            img.Dispose();
            return bmp;
		}


		/// <summary>
		/// Points outside the image count as white, so lines that run past an edge see no colour
		/// changes there.
		/// </summary>
		protected bool pixelIsBlack(RPoint p)
		{
            if (p.x < 0)
                return false;
            if (p.y < 0)
                return false;

            if (p.x >= rimage.getWidth())
                return false;
            
            if (p.y >= rimage.getHeight())
                return false;

            return rimage.getPixel(p) == RImage.FOREGROUND;
		}


        /// <summary>
        /// Filters single-sample spikes from a transition profile. A value is accepted when it lies
        /// within a tolerance of either neighbour; the tolerance is 10% of the value, rounded up,
        /// and at least 2. The index equal to end and the last array index are always accepted.
        /// Example: {10, 30, 11} at i = 1 gives tolerance 3, and both differences (20 and 19)
        /// exceed it, so 30 is rejected.
        /// </summary>
        protected bool acceptValue(int[] array, int i, int end)
        {
            if ((i == end) || (!(i < (array.GetLength(0) - 1))))
                return true;

            int thres = (int)System.Math.Ceiling(array[i] * 0.10);
            if (thres < 2)
                thres = 2;
            if ((i > 0) && (!(System.Math.Abs(array[i] - array[i - 1]) > thres)))
                return true;
            if (!(System.Math.Abs(array[i] - array[i + 1]) > thres))
                return true;

            return false;
        }


        /// <summary>
        /// Index names for the two entries of the result of getNextPeakValley.
        /// </summary>
        private static int PEAK = 0, VALLEY = 1;

        /// <summary>
        /// Scans array from start to end inclusive for a peak followed by a valley and returns
        /// {peakIndex, valleyIndex}. It returns null when start &gt; end after clamping or when no
        /// pair qualifies. Rising values move the peak forward and cancel any pending valley,
        /// falling values set the valley, and equal values extend the peak while no valley is
        /// pending, so a flat top reports its last index.
        /// </summary>
        protected int[] getNextPeakValley(int[] array, int[] unweightedArray, int start, int end)
        {
            int[] res = new int[2];
            // Do not go out of bounds
            if (start < 0) start = 0;
            if (end < 0) end = 0;

            if (start > end)
                return null;


            bool valleyFound = false;


            res[PEAK] = start;

            int currentVal = array[start];

            for (int i = start + 1; !(i > end); i++)
            {
                // end may exceed the array length and index 0 is never re-examined, so indices
                // outside 1..length-1 are skipped.
                if ((i > 0) && (i < array.GetLength(0)))
                {
                    bool accept = acceptValue(array, i, end);

                    if (accept)
                    {

                        if (array[i] < currentVal)
                        {
                            res[VALLEY] = i;
                            valleyFound = true;
                        }
                        if (array[i] > currentVal)
                        {
                            valleyFound = false;
                            res[PEAK] = i;
                        }
                        if (array[i] == currentVal && (!(valleyFound)))
                        {
                            res[PEAK] = i;
                        }

                        // A pair is returned once the valley falls to 15% of the peak or less and
                        // the peak's unweighted count exceeds 6. For example, peak 20 with valley
                        // 3 qualifies (20 * 0.15 = 3) but valley 4 does not, and a shallower dip
                        // keeps scanning.
                        if (valleyFound)
                            if ((array[res[PEAK]] * 0.15) >= array[res[VALLEY]])
                            {
                                if (unweightedArray[res[PEAK]] > 6)
                                {
                                    return res;
                                }
                            }


                        // Rejected samples do not update currentVal, so a spike is stepped over
                        // rather than used as a new baseline.
                        currentVal = array[i];
                    }
                }
            }



            return null;
        }

		/// <summary>
		/// Both mid lines must give the same module count, since the region is expected to be
		/// square; any mismatch returns -1.
		/// </summary>
		protected int calculateNumberOfModules(Line midLine1, Line midLine2)
        {
            int n1 = calculateNumberOfModulesOnLine(midLine1);
            int n2 = calculateNumberOfModulesOnLine(midLine2);
            if (!(n1 == n2))
                return -1;
            return n1;
        }

        /// <summary>
        /// Gives the length of the mid line between where it meets the finder line and where it
        /// meets the other side's mid line. boundMidLine builds the segment between the same two
        /// points.
        /// </summary>
        protected double calculateMidLineLength(Line lLine, Line midLine, Line perpMidLine)
        {
            RPoint p1 = lLine.getIntersect(midLine);
            RPoint p2 = perpMidLine.getIntersect(midLine);
            return p1.distanceTo(p2);
        }

		/// <summary>
		/// Cuts midLine to the segment from its crossing with the finder line to its crossing with
		/// the other side's mid line, so samples taken along it stay inside this region.
		/// </summary>
		protected Line boundMidLine(Line lLine, Line midLine, Line perpMidLine)
		{
            RPoint p1 = lLine.getIntersect(midLine);
            RPoint p2 = perpMidLine.getIntersect(midLine);
            return Line.createLine(p1, p2);
		}

		/// <summary>
		/// Picks the perpendicular to sample along for module counting. m is the peak line length
		/// divided by twice its transition count, rounded after adding 0.1, and the line m steps
		/// before the valley is chosen; length 100 with 10 transitions gives round(5.1) = 5, so
		/// index valleyPos - 5. With midLineCannotPeak, m grows by one when that index would be the
		/// peak itself, and the stepped-back line is always used. Otherwise it is used only if its
		/// count is within one of the peak's; if not, the trimmed peak line is returned.
		/// </summary>
		protected Line calculateMidLine(Line lLine, Line peakLine, Line valleyLine, Line perpValleyLine, int peakPos, int valleyPos, int[] transitions, Line[] arrayLines, bool debug, bool midLineCannotPeak)
		{
			// Il numero ottimale di sezioni
			int m = (int) System.Math.Round(peakLine.getLength() / (transitions[peakPos] * 2) + 0.1);

			// Trims the peak line where it meets the other side's valley line; this trimmed line
			// is the fallback mid line.
			peakLine = Line.createLine(new RPoint(peakLine.x1, peakLine.y1), peakLine.getIntersect(perpValleyLine));

			Line originalPeakLine = peakLine;
			if ((peakPos == valleyPos - m) && midLineCannotPeak) m++;

			
								if (debug) System.Console.WriteLine("peak= " + peakPos + " valley= " + valleyPos + " midLine =" + (valleyPos - m));
			
			Line midLine = null;
			if (transitions[valleyPos - m] >= transitions[peakPos] - 1 || midLineCannotPeak)
			{
				midLine = arrayLines[valleyPos - m];
				midLine = Line.createLine(new RPoint(midLine.x1, midLine.y1), midLine.getIntersect(perpValleyLine));
			}
			else
				midLine = originalPeakLine;
			
			// The trimmed valley line is used only for the debug display below.
			valleyLine = Line.createLine(new RPoint(valleyLine.x1, valleyLine.y1), valleyLine.getIntersect(perpValleyLine));

			if (debug) DebugFrame.defaultInstance.show(rimage, peakLine, "peakLine");
			if (debug) DebugFrame.defaultInstance.show(rimage, midLine, "midLine");
			if (debug) DebugFrame.defaultInstance.show(rimage, valleyLine, "valleyLine");
			return midLine;
		}
		
		/// <summary>
		/// Measures the distance between consecutive black-to-white changes along the line, keeps
		/// the most consistent cluster of those distances and converts its average to a module
		/// count. Returns -1 when the line has fewer than two such changes.
		/// </summary>
		protected int calculateNumberOfModulesOnLine(Line midLine)
		{
			
			System.Collections.ArrayList allDistances = new System.Collections.ArrayList();
			
			LineWalker w2 = LineWalker.Create(midLine);
			RPoint cp = w2.getNextPoint();
			RPoint lastbp = null;
			bool lastcolor = pixelIsBlack(cp);
			cp = w2.getNextPoint();
			
			while (cp != null)
			{
				bool color = pixelIsBlack(cp);
				
				// Only black-to-white edges are measured, so each distance covers one black and
				// one white stretch.
				if (!(color) && lastcolor)
				{
					// If lastbp is null, this is the first black pixel of the line
					if (lastbp != null)
					{
						double distance = lastbp.distanceTo(cp);
						allDistances.Add(new RDouble(distance));
					}
					
					lastbp = cp;
				}
				
				lastcolor = color;
				cp = w2.getNextPoint();
			}
			
            // getBestDistSet relies on the list being sorted, since it reads the first and last
            // entries as min and max.
            allDistances.Sort();
			
			
			if (allDistances.Count == 0)
				return - 1;
			
			allDistances = getBestDistSet(allDistances, 0);

			int result = calculateNumberOfModulesFromDistances(allDistances, midLine);
			


			// if there are too many samples, some of them are false positives, trim the limits
			while (allDistances.Count > result)
			{
                // Each pass drops whichever end, shortest or longest, lies farther from the
                // current average until the sample count equals the estimate, then re-estimates.
                // The outer loop ends when the new estimate is at least the sample count.
                double avg = getAvg(allDistances);
                
                while (allDistances.Count > result)
                {
                    double s = ((RDouble)allDistances[0]).doubleValue();
                    double e = ((RDouble)allDistances[allDistances.Count - 1]).doubleValue();
				
                    if ((avg - s) > (e - avg))
                        allDistances.RemoveAt(0);
                    else
                        allDistances.RemoveAt(allDistances.Count - 1);
                }
				result = calculateNumberOfModulesFromDistances(allDistances, midLine);
			}

			return result;
        }

        /// <summary>
        /// Mean of the RDouble values; an empty list divides 0 by 0 and yields NaN.
        /// </summary>
        protected double getAvg(System.Collections.ArrayList alist)
        {
            double r = 0;

            for (int i = 0; i < alist.Count; i++)
                r += ((RDouble)alist[i]).doubleValue();

            r /=  alist.Count;

            return r;
        }


        /// <summary>
        /// Converts an average black-to-black period into an even module count. nrc = 2 * length /
        /// avg - 1.5 is rounded, and an odd result is moved toward nrc. Example: length 100 and avg
        /// 9 give 20.72, which rounds to 21; that is above nrc, so it becomes 20. Length 100 and
        /// avg 10 give 18.5, which Math.Round's round-to-even makes 18.
        /// </summary>
        protected int calculateNumberOfModulesFromDistances(System.Collections.ArrayList distances, Line midLine)
        {
            double avg =getAvg(distances);
            double len = midLine.getLength();
                
            double nrc = len * 2 / avg - 1.5;
            int nr = (int)System.Math.Round(nrc);
                
                
            if (nr % 2 == 1)
            {
                if (nr > nrc)
                    nr--;
                else
                    nr++;
            }
            if (debug)
            {
                System.Console.WriteLine("Number of modules " + nr + " not rounded " + nrc);
            }

            return nr;
        }

        /// <summary>
        /// Copies entries [start, end) into a new list.
        /// </summary>
        protected System.Collections.ArrayList subList(System.Collections.ArrayList list, int start, int end)
        {
            System.Collections.ArrayList subList = new System.Collections.ArrayList();
            for (int j = start; j < end; j++)
            {
                subList.Add(list[j]);
            }
            return subList;
        }

		/// <summary>
		/// Finds the largest subset of the sorted distances whose min and max both lie within 25%
		/// of their geometric mean. It recursively tries the list without all copies of its minimum
		/// and without all copies of its maximum, and keeps the longer result; a tie keeps the one
		/// without the maximum. Recursion stops at depth 10. Example: {4, 10, 10, 11} has mean
		/// about 6.63, so 4 is below 4.97; dropping 4 gives {10, 10, 11}, which passes, while
		/// dropping 11 ends at {10, 10}, so the three-entry list wins.
		/// </summary>
		protected System.Collections.ArrayList getBestDistSet(System.Collections.ArrayList distances, int depth)
		{
			if (distances.Count == 0 || depth == 10)
			return distances;
			
			double min = ((RDouble) distances[0]).doubleValue();
			double max = ((RDouble) distances[distances.Count - 1]).doubleValue();
			
			
			double avg = System.Math.Sqrt(min * max);
			double minth = avg * 0.75, maxth = avg * 1.25;

			System.Collections.ArrayList result1 = null, result2 = null, result = null;
			
			
			if (min < minth || max > maxth)
			{
				// These scans skip every entry equal to min (or max). They stay in range because a
				// bound is out of limits only when min and max differ.
				int start = 1;
				double cmin = ((RDouble) distances[start]).doubleValue();
				while (cmin <= min)
				{
					start++;
					cmin = ((RDouble) distances[start]).doubleValue();
				}


                result1 = subList(distances, start, distances.Count);
				result1 = getBestDistSet(result1, depth + 1);


				int end = distances.Count - 1;
				double cmax = ((RDouble) distances[end]).doubleValue();
				while (cmax >= max)
				{
					end--;
					cmax = ((RDouble) distances[end]).doubleValue();
				}

				result2 = subList(distances, 0, end + 1);
				result2 = getBestDistSet(result2, depth + 1);
			}
			
			if (result1 == null && result2 == null)
				result = distances;
			if (result1 == null && result2 != null)
				result = result2;
			if (result1 != null && result2 == null)
				result = result1;
			if (result1 != null && result2 != null)
			{
				if (result1.Count > result2.Count)
					result = result1;
				else
					result = result2;
			}

			// Debug output prints the input list and the chosen list at every recursion depth.
			if (debug)
			{
				System.Console.Write("Input list ");
				printArray(distances.ToArray());
				System.Console.Write("  Output list ");
				printArray(result.ToArray());
				System.Console.WriteLine("");
				if (depth == 0) System.Console.Write("\n\n");
			}

			return result;
		}

        private void printArray(System.Object[] a)
        {
            for (int i = 0; i < a.GetLength(0); i++)
                System.Console.Write(a[i].ToString() + "  ");
        }

		/// <summary>
		/// Reads queued neighbour regions in the order they were added. Each readRegion call can
		/// append more neighbours, so the loop runs until the grid stops growing.
		/// RegionTooLargeException from readRegion propagates to the origin call.
		/// </summary>
		protected void readQueuedRegions()
		{
			while (sortedRegions.size() > 0)
			{
				System.String region = (System.String) sortedRegions.elementAt(0);
                if (debug) System.Console.WriteLine("Scan region " + region);
				Line l1 = (Line) finderLines1[region];
				Line l2 = (Line) finderLines2[region];
				int[] r = (int[]) regions[region];
				
				
				
					readRegion(l1, l2, r[0], r[1]);

				
				
				// The key stays in regions, so addRegion will not queue it again.
				finderLines1.Remove(region);
				finderLines2.Remove(region);
				sortedRegions.RemoveAt(0);
			}
		}
		
		/// <summary>
		/// Counts region columns along row 0 and rows along column 0 of the stored matrices, then
		/// collects the matrices row by row; a missing key inside that rectangle returns null. It
		/// then picks the first decoder configuration with modulesRegion data columns and rows and
		/// a matching region count, which requires a square region grid. If none is found it
		/// returns null and leaves configuration at -1.
		/// </summary>
		protected int[][][] checkProcessedRegions()
		{
			
			int regionsX = 0;
			while (regionsBitmaps[regionsX + "-0"] != null)
				regionsX++;
			
			int regionsY = 0;
			while (regionsBitmaps["0-" + regionsY] != null)
				regionsY++;
			
			int[][][] bitmaps = new int[regionsX * regionsY][][];
			
			int k = 0;
			for (int j = 0; j < regionsY; j++)
			{
				for (int i = 0; i < regionsX; i++)
				{
					if (regionsBitmaps[i + "-" + j] == null)
						return null;
					int[][] bitmap = (int[][]) regionsBitmaps[i + "-" + j];
					bitmaps[k++] = bitmap;
				}
			}
			
			regionsCountX = regionsX;
			regionsCountY = regionsY;
			
			

			configuration = -1;
			for (int i = 0; i < DatamatrixDecoder.configuration.GetLength(0); i++)
			{
				if (DatamatrixDecoder.configuration[i][DatamatrixDecoder.COLDATA] == modulesRegion && DatamatrixDecoder.configuration[i][DatamatrixDecoder.ROWDATA] == modulesRegion && regionsCountY == regionsCountX && DatamatrixDecoder.configuration[i][DatamatrixDecoder.REGIONS] == bitmaps.GetLength(0))
				{
					configuration = i;
					break;
				}
			}

			if (configuration == -1)
				return null;

			return bitmaps;
		}
		
		/// <summary>
		/// True when any decoder configuration has exactly these data column and row counts per
		/// region.
		/// </summary>
		protected bool checkRegionSize(int modulesX, int modulesY)
		{

			for (int i = 0; i < DatamatrixDecoder.configuration.GetLength(0); i++)
			{
				if (DatamatrixDecoder.configuration[i][DatamatrixDecoder.COLDATA] == modulesX && DatamatrixDecoder.configuration[i][DatamatrixDecoder.ROWDATA] == modulesY)
				{
					return true;
				}
			}
			return false;
		}
		
		
		/// <summary>
		/// Samples one data region whose corner is where the two finder lines meet and stores its
		/// matrix under "regionX-regionY". For the origin region (0,0) it also queues and reads the
		/// neighbours, and returns the assembled matrices once they match a configuration. For
		/// other regions it stores the matrix and returns null. It also returns null when no
		/// peak/valley pair on either side yields a usable grid.
		/// </summary>
		protected int[][][] readRegion(Line longFinderLine, Line shortFinderLine, int regionX, int regionY)
		{
			
			bool debugRegion = debug;
			
			if (debugTarget.Length > 0)
				debugRegion = debugTarget.Equals(regionX + "-" + regionY);
			
			RPoint intersect = longFinderLine.getIntersect(shortFinderLine);
			if (debugRegion)
            {
                DebugFrame.defaultInstance.show(rimage, longFinderLine, "long line");
                DebugFrame.defaultInstance.show(rimage, shortFinderLine, "short line");
            }
			
			
			// Estimates the opposite corner as the point where perpendiculars raised at the same
			// distance along both finder lines meet. The shorter length is used, unless the
			// lengths differ by less than 10% of the long line; then each line's own length is
			// used.
			double minLength = shortFinderLine.getLength();
			
			if (longFinderLine.getLength() < minLength)
				minLength = longFinderLine.getLength();
			
			
			RPoint startPointLongPixel = longFinderLine.getPointInSegment(minLength);
			Line perpLongPixel = longFinderLine.getPerp(startPointLongPixel, minLength);
			
			RPoint startPointShortPixel = shortFinderLine.getPointInSegment(minLength);
			Line perpShortPixel = shortFinderLine.getPerp(startPointShortPixel, minLength);
			
			if (System.Math.Abs(longFinderLine.getLength() - shortFinderLine.getLength()) < (longFinderLine.getLength() * 0.1))
			{
                startPointLongPixel = longFinderLine.getPointInSegment(longFinderLine.getLength());
                perpLongPixel = longFinderLine.getPerp(startPointLongPixel, longFinderLine.getLength());
                
                startPointShortPixel = shortFinderLine.getPointInSegment(shortFinderLine.getLength());
                perpShortPixel = shortFinderLine.getPerp(startPointShortPixel, shortFinderLine.getLength());
			}


			RPoint pixelLongPixel = perpLongPixel.getIntersect(perpShortPixel);
			// Diagonal from the corner to the estimated opposite corner; every sampling
			// perpendicular below ends on it.
			Line pixelsLine = Line.createLine(intersect, pixelLongPixel);
			if (debugRegion) DebugFrame.defaultInstance.show(rimage, pixelsLine, "bisect");


			// The profiles are indexed by walker step along each finder line, and both are sized
			// from the long line's length. The loop below also stops when either array is full.
			int[] transitions1 = new int[(int) (System.Math.Ceiling(longFinderLine.getLength() * 1.1))];


			int[] unweightedtransitions1 = new int[transitions1.GetLength(0)];
			int[] transitions2 = new int[(int) (System.Math.Ceiling(longFinderLine.getLength() * 1.1))];


			int[] unweightedtransitions2 = new int[transitions2.GetLength(0)];
			// Assume there is no more than a transition per pixel.
			Line[] arrayLines1 = new Line[transitions1.GetLength(0)];

			Line[] arrayLines2 = new Line[transitions2.GetLength(0)];



			// Steps along both finder lines together. At each step a perpendicular runs from the
			// finder line to the diagonal, and its colour changes are counted.
			LineWalker walker1 = LineWalker.Create(longFinderLine,1.2);
			LineWalker walker2 = LineWalker.Create(shortFinderLine,1.2);
			Line perpLine1 = null, perpLine2 = null;
			int i = 0;
			RPoint p1 = walker1.getNextPoint();
			RPoint p2 = walker2.getNextPoint();
			while (p1 != null && p2 != null && i < transitions1.GetLength(0) && i < transitions2.GetLength(0))
			{
				perpLine1 = longFinderLine.getPerp(p1, shortFinderLine.getLength());
				perpLine1 =  Line.createLine(p1, pixelsLine.getIntersect(perpLine1));
                
				perpLine2 = shortFinderLine.getPerp(p2, longFinderLine.getLength());
				perpLine2 =  Line.createLine(p2, pixelsLine.getIntersect(perpLine2));


				LineWalker walker3 = LineWalker.Create(perpLine1);
				LineWalker walker4 = LineWalker.Create(perpLine2);
				int t = 0;
				bool lastCol = true;
                RPoint pp = walker3.getNextPoint();
				
				
				lastCol = pixelIsBlack(new RPoint(perpLine1.x1, perpLine1.y1));
				
				// The first six steps keep a count of 0, which leaves the corner area out of the
				// peak search.
				if (i > 5)
                    while (pp != null)
                    {
                        if (!(pixelIsBlack(pp) == lastCol))
                        {
                            lastCol = !lastCol;
                            t++;
                        }
                        
                        pp = walker3.getNextPoint();
                    }
				
				// Counts are scaled by long line length / perpendicular length, so short
				// perpendiculars near the corner are comparable to long ones; 4 changes on a
				// 25-pixel perpendicular of a 100-pixel finder give 16. The raw count is kept
				// separately for the peak threshold in getNextPeakValley.
				double factor = longFinderLine.getLength() / perpLine1.getLength();
				transitions1[i] = (int) (t * factor);
				unweightedtransitions1[i] = t;
				arrayLines1[i] = perpLine1;
				
				
				
				
				t = 0;
				pp = walker4.getNextPoint();
				lastCol = pixelIsBlack(new RPoint(perpLine1.x2, perpLine2.y1));
				
				
				if (i > 5)
				
                    while (pp != null)
                    {

                        try
                        {
                            if (!(pixelIsBlack(pp) == lastCol))
                            {
                                lastCol = !lastCol;
                                t++;
                            }
                        }
                        catch (System.Exception e)
                        {
                            System.Console.Write(e.Message);
                            System.Console.Write(e.StackTrace);
                        }
                        pp = walker4.getNextPoint();
                    }
				
				factor = longFinderLine.getLength() / perpLine2.getLength();
				transitions2[i] = (int) (t * factor);
				unweightedtransitions2[i] = t;
				arrayLines2[i] = perpLine2;
				
				p1 = walker1.getNextPoint();
				p2 = walker2.getNextPoint();
				
				
				i++;
			}

            // Number of filled profile entries; the searches below never go past it.
            int cont = i;
			//  A more complex algorithm to find a peak and a valley is necesary to process
			// noisy images.
			int i1 = 0;
			int[] v = null, h = null;
            bool searchForFirstValley = false;
			// Searches the long side's profile for a peak/valley pair v, then the short side's
			// profile for a pair h near it. After a match that does not end in a returned grid,
			// the next pass keeps v and searches the short side again from h's valley. Otherwise
			// it moves on to the next v after the current valley.
			while (i1 < cont)
			{
                if (!(searchForFirstValley))
                {
                    v = getNextPeakValley(transitions1, unweightedtransitions1, i1, cont);
                    if (v == null)
                        return null;

                    i1 = v[VALLEY];
                }
				// The short side's search window runs from v's peak to v's valley, widened by 15%
				// of the profile length, or by dotSize once the origin region has set it. If the
				// narrower dotSize window finds nothing on a fresh v, the 15% window is tried.
				int offset = (int) (cont * 0.15);
				int module = offset;
                if (dotSize > 0) module = dotSize;
				int searchStart = v[PEAK] - module;
                if (searchForFirstValley) searchStart = h[VALLEY];
				h = getNextPeakValley(transitions2, unweightedtransitions2, searchStart, v[VALLEY] + module);
				if (h == null)
				{
					if (offset > module)
					{
                        if (!(searchForFirstValley))
                        {
                            module = offset;
                            searchStart = v[PEAK] - module;
                            h = getNextPeakValley(transitions2, unweightedtransitions2, searchStart, v[VALLEY] + module);
                        }
					}
				}
				
                searchForFirstValley = false;

				if (h != null)
				{
					
					searchForFirstValley = true;
					
					Line peakLine1 = arrayLines1[v[PEAK]];
					Line valleyLine1 = arrayLines1[v[VALLEY]];
					Line peakLine2 = arrayLines2[h[PEAK]];
					Line valleyLine2 = arrayLines2[h[VALLEY]];
					
					
					
					
					
					if (peakLine1 != null && valleyLine1 != null && peakLine2 != null && valleyLine2 != null)
					{
						// First tries the mid line stepped back from the valley. If that gives no
						// count, or a count with no matching configuration, it retries allowing
						// the peak line to serve as the mid line.
						Line midLine = calculateMidLine(longFinderLine, peakLine1, valleyLine1, valleyLine2, v[PEAK], v[VALLEY], unweightedtransitions1, arrayLines1, debugRegion, true);
						Line midLine2 = calculateMidLine(shortFinderLine, peakLine2, valleyLine2, valleyLine1, h[PEAK], h[VALLEY], unweightedtransitions2, arrayLines2, debugRegion, true);
						
						
						
						// Some sides have no broken modules, cut here
						Line bMidLine = boundMidLine(longFinderLine, midLine, midLine2);
						Line bMidLine2 = boundMidLine(shortFinderLine, midLine2, midLine);
						if (debugRegion) DebugFrame.defaultInstance.show(rimage, bMidLine, "bounded mid line 1");
						if (debugRegion) DebugFrame.defaultInstance.show(rimage, bMidLine2, "bounded mid line 2");


                        int modulesXY = calculateNumberOfModules(bMidLine, bMidLine2);
                        if ((modulesXY != - 1) && (!checkRegionSize(modulesXY, modulesXY)))
                            modulesXY = - 1;


						if (modulesXY == - 1)
						{
							
							midLine = calculateMidLine(longFinderLine, peakLine1, valleyLine1, valleyLine2, v[PEAK], v[VALLEY], unweightedtransitions1, arrayLines1, debugRegion, false);
							midLine2 = calculateMidLine(shortFinderLine, peakLine2, valleyLine2, valleyLine1, h[PEAK], h[VALLEY], unweightedtransitions2, arrayLines2, debugRegion, false);
							
							
							
							// Some sides have no broken modules, cut here
							bMidLine = boundMidLine(longFinderLine, midLine, midLine2);
							bMidLine2 = boundMidLine(shortFinderLine, midLine2, midLine);

							if (debugRegion) DebugFrame.defaultInstance.show(rimage, bMidLine, "try 2 bounded mid line 1");
							if (debugRegion) DebugFrame.defaultInstance.show(rimage, bMidLine2, "try 2 bounded mid line 2");

							modulesXY = calculateNumberOfModules(bMidLine, bMidLine2);
						}
						
						// Neighbour regions must have the origin's module count. A smaller count
						// is treated as a false pair and the search continues; a larger one aborts
						// the whole symbol.
						if (regionX != 0 || regionY != 0)
						{
                            if (modulesXY < modulesRegion)
							{
								continue;

							}
							else if (modulesXY > modulesRegion)
								throw new RegionTooLargeException();
						}
						else
						{
							// The origin fixes modulesRegion and derives dotSize as the peak index
							// per module; a peak at step 60 with 12 modules gives 5.
							if (!checkRegionSize(modulesXY, modulesXY))
                            {
								continue;

							}
                            modulesRegion = modulesXY;
                            dotSize = v[PEAK] / modulesRegion;
						}



						if (modulesXY != - 1)
						{
							// Each side is divided by modules + 1.5, with the first sample 1.5
							// steps in and the rest one step apart. For 10 modules on a 115-pixel
							// mid line the step is 10, giving samples at 15, 25, ..., 105.
							double lengthX = bMidLine.getLength();
							double lengthY = bMidLine2.getLength();
                            double offsetY = lengthX / (modulesXY + 1.5);
                            double offsetX = lengthY / (modulesXY + 1.5);
                            
                            RPoint[,] xy1 = new RPoint[modulesXY,2], xy2 = new RPoint[modulesXY,2];
                            
							double sd1 = 0, sd2 = 0;
                            int k;
                            for (k = 0; (k < modulesXY); k++)
							{
                                if (k == 0)
								{
                                    sd1 = offsetY * 1.5;
                                    sd2 = offsetX * 1.5;
								}
                                else
								{
                                    sd1 += offsetY;
                                    sd2 += offsetX;
								}
                                // Line k joins points at the same distance on the short finder
                                // line and on the long side's mid line. Line i2 likewise joins the
                                // long finder line and the short side's mid line, and their
                                // crossing is sampled.
                                xy1[k, 0] = shortFinderLine.getPointInSegment(sd1);
                                xy1[k, 1] = bMidLine.getPointInSegment(sd1);
                                
                                xy2[k, 0] = longFinderLine.getPointInSegment(sd2);
                                xy2[k, 1] = bMidLine2.getPointInSegment(sd2);
							}
							
							Vector pixels = new Vector();
                            // The matrix adds a one-module border around the sampled modules. Row
                            // 0 and column 0 are solid 1s, and the last row and column alternate,
                            // starting with 1 at index 0.
                            int[][] m = MathTools.createArray2D(modulesXY + 2, modulesXY + 2);
                            
							for (k = 0; k < modulesXY + 2; k++)
							{
                                m[k][0] = 1;
                                m[0][k] = 1;
                                m[modulesXY + 1][k] = (k % 2) != 0?0:1;
                                m[k][modulesXY + 1] = (k % 2) != 0?0:1;
                            }

                            // Sample (k, i2) lands at m[k + 1][i2 + 1], inside the synthetic
                            // border.
                            for (k = modulesXY - 1; !(k < 0); k--)
							{
                                Line l1 = Line.createLine(xy1[k,0], xy1[k,1]);
                                for (int i2 = 0; i2 < modulesXY; i2++)
								{

                                    Line l2 = Line.createLine(xy2[i2,0], xy2[i2,1]);
									RPoint test = l1.getIntersect(l2);
                                    if (pixelIsBlack(test))
                                        m[k + 1][i2 + 1] = 1;
									else
                                        m[k + 1][i2 + 1] = 0;
									pixels.Add(test);
								}
							}

                            if (debug) debugMatrix(m);
							if (debugRegion) DebugFrame.defaultInstance.show(rimage, pixels, "Sample grid");
							
							
							
							// The origin clears earlier matrices first, because Hashtable.Add
							// throws on a key that is already stored.
							if (regionX == 0 && regionY == 0)
								regionsBitmaps.Clear();
							regionsBitmaps.Add(regionX + "-" + regionY, m);

							
							// Extends each valley line to the perpendicular through the far end of
							// the other finder line, then queues three neighbours. (x+1, y) uses
							// the rest of the long finder line and valleyLine1, (x, y+1) uses
							// valleyLine2 and the rest of the short finder line, and (x+1, y+1)
							// starts where the two valley lines cross.
							valleyLine1 = Line.createLine(new RPoint(valleyLine1.x1, valleyLine1.y1), shortFinderLine.getPerp(new RPoint(shortFinderLine.x2, shortFinderLine.y2), 100).getIntersect(valleyLine1));
							valleyLine2 = Line.createLine(new RPoint(valleyLine2.x1, valleyLine2.y1), longFinderLine.getPerp(new RPoint(longFinderLine.x2, longFinderLine.y2), 100).getIntersect(valleyLine2));
							addRegion(Line.createLine(new RPoint(valleyLine1.x1, valleyLine1.y1), new RPoint(longFinderLine.x2, longFinderLine.y2)), valleyLine1, regionX + 1, regionY);
							
							addRegion(valleyLine2, Line.createLine(new RPoint(valleyLine2.x1, valleyLine2.y1), new RPoint(shortFinderLine.x2, shortFinderLine.y2)), regionX, regionY + 1);
							
							RPoint pp = valleyLine2.getIntersect(valleyLine1);
							
							addRegion(Line.createLine(pp, valleyLine2.getEndPoint()), Line.createLine(pp, valleyLine1.getEndPoint()), regionX + 1, regionY + 1);


							// Only the origin call drives the queue. A RegionTooLargeException, or
							// a grid with no matching configuration, resets state and the search
							// resumes with the next pair. Neighbour calls stop after their first
							// stored matrix.
							if (regionX == 0 && regionY == 0)
							{
								try
								{
									readQueuedRegions();
								}
								catch (RegionTooLargeException)
								{
									initializeRegions();
									continue;
								}
								
								int[][][] bitmaps = checkProcessedRegions();
								
								if (bitmaps != null)
									return bitmaps;
								
								initializeRegions();
							}
							else
								break;
							
 
						}
					}
				}
			}
			
			return null;
		}
		
		
		
		/// <summary>
		/// Clears all region state and dotSize before a new L pattern; modulesRegion and
		/// configuration are overwritten later rather than reset here.
		/// </summary>
		private void  initializeRegions()
		{
			regions.Clear();
			finderLines1.Clear();
			finderLines2.Clear();
			sortedRegions.Clear();
			regionsBitmaps.Clear();
            dotSize = 0;
		}
		
		/// <summary>
		/// Queues a neighbour region unless either finder line is shorter than minLfinderLength or
		/// the key is already known. The four collections are filled together under the same key.
		/// </summary>
		private void  addRegion(Line longFinderLine, Line shortFinderLine, int regionX, int regionY)
		{
			if (longFinderLine.getLength() < minLfinderLength)
				return ;
			if (shortFinderLine.getLength() < minLfinderLength)
				return ;
			
			System.String key = regionX + "-" + regionY;
			
			if (debug) System.Console.WriteLine("add region " + key);
			
			if (regions.ContainsKey(key))
				return ; // ya está añadida esa region
			
			if (debug) DebugFrame.defaultInstance.show(rimage, new Line[]{longFinderLine, shortFinderLine}, "new L");
			regions.Add(key, new int[]{regionX, regionY});
			finderLines1.Add(key, longFinderLine);
			finderLines2.Add(key, shortFinderLine);
			sortedRegions.Add(key);
		}


        /// <summary>
        /// Prints the matrix with X for 1 and a space for 0, indexing m[j][i] so that j is the
        /// printed row.
        /// </summary>
        private void debugMatrix(int[][] m) {
            int mx = m.GetLength(0);
            int my = m[0].GetLength(0);
            System.String t = "";

            System.Console.WriteLine(t);
            System.Console.WriteLine(t);
            System.Console.WriteLine(t);

            for (int j = 0; j < my; j++) {
                t = "";
                for (int i = 0; i < mx; i++) {
                    if (m[j][i] != 0) {
                        t += "X";
                    }
                    else
                        t += " ";

                }
                System.Console.WriteLine(t);
            }

            System.Console.WriteLine("");
            System.Console.WriteLine("");
        }

    }
}
