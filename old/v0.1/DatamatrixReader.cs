/*
 * Decodes Datamatrix symbols from an image by finding L-shaped finder patterns, sampling each data
 * region into a bit matrix and passing the assembled regions to a codeword decoder. read converts
 * the image to black and white and takes L candidates from each vectorized object. For each
 * candidate it calls readRegion on the origin region. readRegion counts colour changes along lines
 * perpendicular to both finder lines, finds the peak-valley pairs that mark a region's inner edge,
 * measures the module count, samples the grid and queues the neighbouring regions. The queue, the
 * stored matrices, the per-region module count and the chosen configuration live in instance
 * fields shared by readRegion, addRegion, readQueuedRegions and checkProcessedRegions, so
 * concurrent calls on one instance would overwrite each other's state.
 */
using System;
using System.Collections;
using SELTANIA.Vision.Recognition;
using SELTANIA.Vision.Barcode.Datamatrix;
using SELTANIA.Vision.Util;

namespace SELTANIA.Vision.Datamatrix
{
	
	public class DatamatrixReader
	{
		/// <summary>
		/// Maps a region key "x-y" to its int[]{x, y} coordinates. addRegion checks this table so
		/// each key is queued at most once per origin attempt.
		/// </summary>
		private System.Collections.Hashtable regions = new System.Collections.Hashtable();
		/// <summary>
		/// Maps a region key to its sampled module matrix, border rows and columns included.
		/// checkProcessedRegions reads this table to assemble the symbol.
		/// </summary>
		private System.Collections.Hashtable regionsBitmaps = new System.Collections.Hashtable();
		/// <summary>
		/// FIFO queue of region keys waiting to be read. readQueuedRegions takes entries from the
		/// front, while readRegion can append more through addRegion.
		/// </summary>
		private SELTANIA.Vision.Util.Vector sortedRegions = new SELTANIA.Vision.Util.Vector();
		/// <summary>
		/// Long finder line of each queued region, keyed like regions. finderLines2 holds the
		/// matching short line.
		/// </summary>
		private System.Collections.Hashtable finderLines1 = new System.Collections.Hashtable();
		private System.Collections.Hashtable finderLines2 = new System.Collections.Hashtable();
		
		private bool debug = SELTANIA.Vision.Util.SystemProperties.getDebug();
		/// <summary>
		/// When non-empty, readRegion turns debug output on only for the region whose "x-y" key
		/// equals this value.
		/// </summary>
		private System.String debugTarget = SELTANIA.Vision.Util.SystemProperties.getProperty("com.lanviren.vision.debugtarget", "");
		/// <summary>
		/// Black and white copy of the current input. read sets it, and every pixel test reads it.
		/// </summary>
		private RImage rimage = null;
		
		/// <summary>
		/// Modules per side of a data region. It is fixed when the origin region (0,0) is read, and
		/// every other region must match it.
		/// </summary>
		private int modulesRegion = 0;
		/// <summary>
		/// Region counts along each axis. checkProcessedRegions sets them, and read passes them to
		/// the codeword decoder.
		/// </summary>
		private int regionsCountX = 0;
		private int regionsCountY = 0;
		/// <summary>
		/// Finder lines shorter than this are never queued as regions, which is what ends the
		/// outward region search.
		/// </summary>
		private int minLfinderLength = 18;
		
		/// <summary>
		/// Row index into DatamatrixDecoder.configuration for the found symbol, or -1 when no row
		/// matched.
		/// </summary>
		private int configuration = - 1;
		
		/// <summary>
		/// Slot indexes into the two-element arrays returned by getNextPeakValley.
		/// </summary>
		private static int PEAK = 0, VALLEY = 1;
		
		public static void  main(System.String[] args)
		{
			DatamatrixReader vis = new DatamatrixReader();
			vis.readTestFile();
		}
		
		// Read a DatamatrixCode from an image
		// Returns an empty array if no code is found
		public DatamatrixData[] read(RImage cimage)
		{

            // Prints the notice on every call, before any image work.
            System.Console.WriteLine("SELTANIA Datamatrix Vision evaluation version");
            System.Console.WriteLine("www.lanviren.com");
            System.Console.WriteLine("-------------------------------------------");
            System.Console.WriteLine("WARNING! LIMITATIONS OF THE EVALUATION VERSION:");
            System.Console.WriteLine("It will display this notice.");
            System.Console.WriteLine("It will randomly replace some characters in the read value.");
            System.Console.WriteLine("-------------------------------------------");
            System.Console.WriteLine("- The evaluation version of the product can only be used for evaluation purposes. ");
            System.Console.WriteLine("- You may not include any component of this version in any final product or application.");
            System.Console.WriteLine("- You may not redistribute any components of this product.");
            System.Console.WriteLine("- You must delete this software after 30 days if you have not purchased the full version.");
            System.Console.WriteLine("- Reverse engineering, reverse compiling, or disassembly of the Software is expressly prohibited.");
            System.Console.WriteLine("-------------------------------------------");



            // Collects one DatamatrixData for each L candidate that decodes. pixelIsBlack compares
            // pixels against RImage.FOREGROUND, so the black and white conversion must come first.
            SELTANIA.Vision.Util.Vector results = new SELTANIA.Vision.Util.Vector();
			rimage = SELTANIA.Vision.Util.ImageTools.toBackWhite(cimage);

			// Find all objects in the image
			PAVectorizer vectorizer = new PAVectorizer();
			VectorizedImage vimage = vectorizer.vectorize(rimage);
			SELTANIA.Vision.Util.Vector objects = vimage.getObjects();
			
			LFinder finder = new LFinder();
			for (int counter = 0; counter < objects.size(); counter ++)
			{
				// Find hierarchical Ls
				ImageObject o = (ImageObject) objects.elementAt(counter);
				// Each object can yield several L candidates. Each candidate is a Line[] whose
				// slots 0 and 1 are passed to readRegion as the long and the short finder line.
				SELTANIA.Vision.Util.Vector lpatterns = finder.findLPattern(o, rimage);
				
				// Find a Datamatrix code for each L pattern found
				for (int counterL = 0; counterL < lpatterns.size(); counterL ++)
				{
					Line[] lpattern = (Line[]) lpatterns.elementAt(counterL);
					
					int[][][] debugLines = null;
					try
					{
						// Reads the origin region, which reads the rest of the symbol through the
						// region queue. On success it also sets configuration, regionsCountX and
						// regionsCountY. null means no complete, configuration-matching region set
						// was found. A RegionTooLargeException reaching here only drops this
						// candidate.
						debugLines = readRegion(lpattern[0], lpattern[1], 0, 0);
					}
					catch (RegionTooLargeException e5)
					{						
						e5.ToString();
					}
					
					if (debugLines != null)
					{
						// Found a potential matching grid
						DatamatrixDecoder decoder = new DatamatrixDecoder();
						// configuration was set by checkProcessedRegions during the readRegion
						// call that just succeeded.
						decoder.setConfiguration(configuration);

                        int[] codewords = null;
		                try
                        {
                            // Any exception from the codeword stage counts as no match for this
                            // candidate.
                            codewords = decoder.getCodewords(debugLines, regionsCountY, regionsCountX);
                        }
                        catch (Exception e2)
                        {
                            if (debug) System.Console.WriteLine("Could not get codewords: " + e2.Message);
                            codewords = null;
                        }

						if (codewords != null)
						{
							DatamatrixCWDecoder cwdecoder = new DatamatrixCWDecoder();

							// Single-element arrays act as output parameters. decode writes the
							// number of produced values into actualLength[0].
							int[] errorStatus = new int[1];
							errorStatus[0] = 0;
							int[] actualLength = new int[1];
							actualLength[0] = 0;
							// The output buffer has room for two values per codeword, and prefix
							// is sized to match.
							int[] bytes = new int[codewords.Length * 2];
							System.String[] prefix = new System.String[bytes.Length];
							
							try
							{
								cwdecoder.decode(errorStatus, codewords, actualLength, bytes, prefix);
								
								// Only the first actualLength[0] values are kept. For example, 12
								// codewords give a 24-slot buffer, and if decode reports 9, only
								// those 9 are copied.
								int[] result = new int[actualLength[0]];
								for (int i = 0; i < actualLength[0]; i++)
									result[i] = bytes[i];
								
								// The result is tagged with the start point of the candidate's
								// first line as its position in the image.
								results.Add(new DatamatrixData(result, (int) lpattern[0].x1, (int) lpattern[0].y1));
							}
							catch (DecodeCWException cwde)
							{
								// A codeword decoding failure prints the stack trace and drops
								// this candidate only.
								System.Console.WriteLine(cwde.StackTrace);
							}
                        }
					}
				}
			}
			
			// With no match this is an empty array, not null.
			DatamatrixData[] dresults = new DatamatrixData[results.size()];
			for (int i = 0; i < results.size(); i++)
				dresults[i] = ((DatamatrixData) results.elementAt(i));

            // Add some characters to the result
            // on the evaluation version to make it unusable
            // You have been warned
            int miliseconds = System.DateTime.Now.Millisecond;
            if (dresults.GetLength(0) > 0)
            if (miliseconds % 3 == 1)
            {
                // Example: at millisecond 100, 100 % 3 is 1, so the first two values become 64 + 4
                // = 68 and 64 + 0 = 64.
                dresults[0].avalue[0] = 64 + (miliseconds % 32);
                dresults[0].avalue[1] = 64 + (miliseconds % 25);
            }
            return dresults;

		}
		
		
		private void  readTestFile()
		{
			try
			{
				// Any exception here, including a missing file, is printed rather than thrown.
				System.Drawing.Bitmap jimage = loadImage("c:\\a\\dmg30.png");
				
				RImage cimage = new RImage(jimage);
				DatamatrixData[] datas = read(cimage);
				
				if (datas != null)
				{
					for (int i = 0; i < datas.GetLength(0); i++)
						System.Console.WriteLine("Found " + datas[i]);
				}
				else
					System.Console.WriteLine("Nothing found");
			}
			catch (System.Exception e)
			{
				System.Console.WriteLine(e.StackTrace);
			}
		}
		
		protected System.Drawing.Bitmap loadImage(System.String f)
		{
			System.Drawing.Image _image = System.Drawing.Image.FromFile(f);
            // Redraws the file into a new 24-bit RGB bitmap so the pipeline gets one pixel format
            // whatever the file held. Disposing the source afterwards releases the file that
            // Image.FromFile keeps open.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(_image.Width, _image.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);
            g.DrawImage(_image, 0, 0, _image.Width, _image.Height);
            g.Dispose();
            _image.Dispose();

			return bitmap;
		}

		
		/// <summary>
		/// Points outside the image count as not black, so scan lines that leave the image see
		/// background instead of failing.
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
		/// Decides whether array[i] is trusted as a profile sample. The end index and the last
		/// array slot are always accepted. Any other value must lie within a tolerance of its
		/// previous or next value, so isolated spikes are skipped. The tolerance is 10 % of the
		/// value rounded up, at least 2. For example, 30 with neighbours 10 and 12 has tolerance 3,
		/// differs from both by more than that, and is rejected.
		/// </summary>
		protected bool acceptValue(int[] array, int i, int end)
		{
			if (i == end)
				return true;
			
			if (!(i < array.GetLength(0) - 1))
				return true;
			
			int threshold = (int) System.Math.Ceiling(array[i] * 0.1);
			if (threshold < 2)
				threshold = 2;
			
			if (i > 0)
				if (!(System.Math.Abs(array[i] - array[i - 1]) > threshold))
					return true;
			if (!(System.Math.Abs(array[i] - array[i + 1]) > threshold))
				return true;
			
			return false;
		}
		// peak or valley is dissmissed if the transition is too small
		protected int[] getNextPeakValley(int[] array, int[] unweightedArray, int start, int end)
		{
			// A negative start, which the precision window in readRegion can produce, is clamped
			// to the first slot.
			if (start < 0)
				start = 0;
			
			int[] result = new int[2];
			
			bool valley = false;
			result[PEAK] = start;
			int prev = array[start];
			// Scans forward up to end inclusive. The latest rise becomes PEAK and the latest fall
			// becomes VALLEY. prev only advances on accepted values, so a rejected spike does not
			// shift the comparison base.
			for (int i = start + 1; !(i > end); i++)
				
				if (i > 0 && i < array.GetLength(0))
				{
					
					bool accept = acceptValue(array, i, end);
					if (accept)
					{
						
						if (array[i] < prev)
						{
							// The pair is returned once the valley value is at most 15 % of the
							// current peak value and the unweighted peak count exceeds 6. For
							// example, peak 40 and valley 6 qualify, since 40 * 0.15 = 6.
							result[VALLEY] = i;
							valley = true;
						}
						
						if (array[i] > prev)
						{
							valley = false;
							result[PEAK] = i;
						}
						// A flat step extends the peak only while no fall has been seen since it.
						// During a valley it changes nothing.
						if (array[i] == prev)
							if (!valley)
							{
								result[PEAK] = i;
							}
						
						// check that it is a safe value
						if (valley)
							if (array[result[PEAK]] * 0.15 >= array[result[VALLEY]] ) 
							{
								
								
								if (unweightedArray[result[PEAK]] > 6) // There cannot be 6 black pixels closer to the line without a white separation. One white is not enough, and 7 would be the max possible error. This prevents counting the frame symbols as modules
									return result;
							}
						
						prev = array[i];
					}
				}
			// null when no qualifying pair occurs before end. readRegion treats that as the end of
			// its search.
			return null;
		}
		
		// returns -1 if not valid value
		protected int calculateNumberOfModules(Line midLine1, Line midLine2)
		{
			// Both mid lines of a square region must give the same count. Any mismatch yields -1,
			// and two failures yield -1 as well.
			int modules1 = calculateNumberOfModulesOnLine(midLine1);
			int modules2 = calculateNumberOfModulesOnLine(midLine2);
			
			if (!(modules1 == modules2))
				return - 1;
			
			return modules1;
		}
		protected double calculateMidLineLength(Line lLine, Line midLine, Line perpMidLine)
		{
			// The same two crossing points that boundMidLine joins, measured instead of turned
			// into a line.
			RPoint end = lLine.getIntersect(midLine);
			RPoint start = perpMidLine.getIntersect(midLine);
			return end.distanceTo(start);
		}
		
		protected Line boundMidLine(Line lLine, Line midLine, Line perpMidLine)
		{
			// Trims midLine to the segment between its crossing with the finder line and its
			// crossing with the other mid line. The result starts on the finder side.
			RPoint end = lLine.getIntersect(midLine);
			RPoint start = perpMidLine.getIntersect(midLine);
			return Line.createLine(end, start);
		}
		
		// The start and end points of the line are corrected
		protected Line calculateMidLine(Line lLine, Line peakLine, Line valleyLine, Line perpValleyLine, int peakPos, int valleyPos, int[] transitions, Line[] arrayLines, bool debug, bool midLineCannotPeak)
		{
			// Number of profile steps from the valley back to the mid line: peak line length
			// divided by twice the unweighted count at the peak, plus 0.1, rounded. For example,
			// length 40 with 10 transitions gives 40 / 20 + 0.1 = 2.1, so 2 steps.
			int numberOfModules = (int) System.Math.Round(peakLine.getLength() / (transitions[peakPos] * 2) + 0.1);
			
			// The peak line is cut where it meets the other finder's valley line. If stepping back
			// from the valley would then land exactly on the peak and midLineCannotPeak is set,
			// one extra step is taken.
			peakLine = Line.createLine(new RPoint(peakLine.x1, peakLine.y1), peakLine.getIntersect(perpValleyLine));
			// The mid line should not make a peak
			if (peakPos == valleyPos - numberOfModules)
				if (midLineCannotPeak)
					numberOfModules++;
			if (debug)
				System.Console.WriteLine("peak= " + peakPos + " valley= " + valleyPos + " midLine =" + (valleyPos - numberOfModules));
			
			Line midLine = peakLine;
			// The stepped-back line replaces the peak line when its count is within one of the
			// peak's, or always when midLineCannotPeak is set. readRegion tries true first and
			// false only as a second attempt.
			if (transitions[valleyPos - numberOfModules] >= transitions[peakPos] - 1 || midLineCannotPeak)
			{
				midLine = arrayLines[valleyPos - numberOfModules];
				midLine = Line.createLine(new RPoint(midLine.x1, midLine.y1), midLine.getIntersect(perpValleyLine));
			}
			
			// The trimmed valley line is only used by the debug display below.
			valleyLine = Line.createLine(new RPoint(valleyLine.x1, valleyLine.y1), valleyLine.getIntersect(perpValleyLine));
			
			if (debug)
				DebugFrame.defaultInstance.show(rimage, peakLine, "peakLine");
			if (debug)
				DebugFrame.defaultInstance.show(rimage, midLine, "midLine");
			if (debug)
				DebugFrame.defaultInstance.show(rimage, valleyLine, "valleyLine");
			
			return midLine;
		}
		
		protected int calculateNumberOfModulesOnLine(Line midLine)
		{
			// Records each black-to-white edge along the line, since oldWhite and white hold
			// pixelIsBlack results. It stores the distance between consecutive edges, so on an
			// alternating pattern each distance spans two modules.
			System.Collections.ArrayList distances = new System.Collections.ArrayList();
			RPoint first = null;
			LineWalker iter = LineWalker.Create(midLine);
			
			RPoint p = iter.getNextPoint();
			bool oldWhite = pixelIsBlack(p);
			
			p = iter.getNextPoint();
			while (p != null)
			{
				
				bool white = pixelIsBlack(p);
				
				if ((!white) && (oldWhite))
				{
					
					if (first != null)
					{
						double ddist = first.distanceTo(p);
						distances.Add(new RDouble(ddist));
					}
					
					first = p;
				}
				p = iter.getNextPoint();
				oldWhite = white;
			}
			
			// getBestDistSet relies on ascending order, because it reads the smallest and largest
			// values from the two ends.
			distances.Sort();
			
			// Fewer than two edges means no measurable pattern, reported as -1.
			if (distances.Count == 0)
				return - 1;
			
			distances = getBestDistSet(distances, 0);
			
			int modules = calculateNumberOfModulesFromDistances(distances, midLine);
			
			// While more distances remain than the count they imply, the one farther from the mean
			// is dropped until the sizes match. The count is then recomputed from the tightened
			// set.
			while (distances.Count > modules)
			{
				// too many modules
				double avg = getAvg(distances);
				
				while (distances.Count > modules)
				{
					// Try to eliminate more modules
					
					double v1 = ((RDouble) distances[0]).doubleValue();
					double v2 = ((RDouble) distances[distances.Count - 1]).doubleValue();
					
					if (avg - v1 > v2 - avg)
						distances.RemoveAt(0);
					else
						distances.RemoveAt(distances.Count - 1);
				}
				modules = calculateNumberOfModulesFromDistances(distances, midLine);
			}
			return modules;
		}
		
		protected double getAvg(System.Collections.ArrayList alist)
		{
			double avg = 0;
			
			for (int i = 0; i < alist.Count; i++)
				avg += ((RDouble) alist[i]).doubleValue();
			
			// An empty list gives 0 / 0, which is NaN for doubles rather than an exception.
			avg /= alist.Count;
			
			return avg;
		}
		protected int calculateNumberOfModulesFromDistances(System.Collections.ArrayList distances, Line midLine)
		{
			double avg = getAvg(distances);
			
			double dvalue = midLine.getLength();
			
			// Each distance spans two modules, so 2 * length / avg counts modules along the line,
			// less 1.5. For example, length 52 and average 10 give 10.4 - 1.5 = 8.9, which rounds
			// to 9. Math.Round sends exact halves to the even neighbour.
			int numberOfModules = (int) System.Math.Round((dvalue * 2) / avg - 1.5);
			
			return numberOfModules;
		}
		
		protected System.Collections.ArrayList getBestDistSet(System.Collections.ArrayList distances, int depth)
		{
			
			// Expects an ascending list. When an extreme lies outside 75 %–125 % of the geometric
			// mean of the two extremes, it recurses twice, once without the smallest and once
			// without the largest value. It keeps the larger surviving set, and on a tie the one
			// without the largest. Each splitting level doubles the calls. A single value always
			// fits.
			if (distances.Count == 0)
				return distances;
			
			// Find max and min values
			double min, max;
			min = ((RDouble) distances[0]).doubleValue();
			max = ((RDouble) distances[distances.Count - 1]).doubleValue();
			
			// Example: 10, 10, 11, 30 has a mean of about 17.3 and limits of about 13 and 21.7, so
			// it splits. Dropping 30 leaves 10, 10, 11, with limits of about 7.9 and 13.1, which
			// all fit. That three-value set beats the two-value best of the other branch.
			double average = System.Math.Sqrt(min * max);
			
			double minTH = average * 0.75;
			double maxTH = average * 1.25;
			
			System.Collections.ArrayList minSet = null, maxSet = null, curSet = null;
			
			if (min < minTH || max > maxTH)
			{
				
				minSet = new System.Collections.ArrayList();
				for (int i = 1; !(i > distances.Count - 1); i++)
					minSet.Add(distances[i]);
				minSet = getBestDistSet(minSet, depth + 1);
				
				maxSet = new System.Collections.ArrayList();
				for (int i = 0; i < distances.Count - 1;i++)
					maxSet.Add(distances[i]);
				maxSet = getBestDistSet(maxSet, depth + 1);
			}
			
			if (minSet == null && maxSet == null)
				curSet = distances;
			
			if (minSet == null && maxSet != null)
				curSet = maxSet;
			
			if (minSet != null && maxSet == null)
				curSet = minSet;
			
			if (minSet != null && maxSet != null)
			{
				
				if (minSet.Count > maxSet.Count)
					curSet = minSet;
				else
					curSet = maxSet;
			}
			
			if (debug)
			{
				System.Console.Write("Input list ");
				printArray(distances.ToArray());
				System.Console.Write("  Output list ");
				printArray(curSet.ToArray());
				System.Console.WriteLine("");
                if (depth == 0)
                    System.Console.Write("\n\n");
			}
			
			return curSet;
		}
		
		private void  printArray(System.Object[] a)
		{
			for (int i = 0; i < a.GetLength(0); i++)
				System.Console.Write(a[i].ToString() + "  ");
		}
		
		protected void  readQueuedRegions()
		{
			
			// Reads regions in the order they were queued. Each readRegion call can append its own
			// neighbours, so the search grows outward from the origin. The front entry is removed
			// only after readRegion returns normally, so a RegionTooLargeException leaves it
			// queued.
			while (sortedRegions.size() > 0)
			{
				System.String a = (System.String) sortedRegions.elementAt(0);
				if (debug)
					System.Console.WriteLine("Scan region " + a);
				Line l1 = (Line) finderLines1[a];
				Line l2 = (Line) finderLines2[a];
				
				int[] o = (int[]) regions[a];
				
				readRegion(l1, l2, o[0], o[1]);
				
				finderLines1.Remove(a);
				finderLines2.Remove(a);
				sortedRegions.RemoveAt(0);
			}
		}
		
		protected int[][][] checkProcessedRegions()
		{
			
			// Counts matrices along row 0 and column 0 to get the grid size. For example, keys
			// 0-0, 1-0, 2-0 and 0-1, 0-2 give 3 by 3. Any key missing inside that rectangle
			// returns null.
			int rx = 0;
			while (regionsBitmaps[System.String.Empty + rx + "-0"] != null)
				rx++;
			
			int ry = 0;
			while (regionsBitmaps["0-" + ry] != null)
				ry++;
			
			int[][][] regions = new int[rx * ry][][];
			
			int count = 0;
			for (int i = 0; i < ry; i++)
				for (int j = 0; j < rx; j++)
				{
					if (regionsBitmaps[System.Convert.ToString(j) + "-" + i] == null)
						return null;
					
					// Regions are gathered row by row, with x varying fastest, and the decoder
					// receives them in that order.
					int[][] region = (int[][]) regionsBitmaps[System.Convert.ToString(j) + "-" + i]; // [y] [x]
					
					regions[count++] = region;
				}
			
			regionsCountX = rx;
			regionsCountY = ry;


            // The first configuration row whose data columns and rows both equal modulesRegion,
            // and whose region total equals rx * ry, wins. The grid must also be square.
            configuration = -1;
            for (int conf = 0; conf < DatamatrixDecoder.configuration.GetLength(0); conf++)
            {
                if (DatamatrixDecoder.configuration[conf][DatamatrixDecoder.COLDATA] == modulesRegion && 
                    DatamatrixDecoder.configuration[conf][DatamatrixDecoder.ROWDATA] == modulesRegion && 
                    regionsCountY == regionsCountX && 
                    DatamatrixDecoder.configuration[conf][DatamatrixDecoder.REGIONS] == regions.GetLength(0)
					)
                {
                    configuration = conf;
                    break;
                }
			}
			
			if (configuration == - 1)
				return null;

            return regions;
		}
		
		/// <summary>
		/// True when some configuration row has exactly these data column and row counts.
		/// readRegion uses it to reject module counts that no symbol size has.
		/// </summary>
		protected bool checkRegionSize(int modulesX, int modulesY)
		{
			
			for (int conf = 0; conf < DatamatrixDecoder.configuration.GetLength(0); conf++)
			{
				if (DatamatrixDecoder.configuration[conf][DatamatrixDecoder.COLDATA] == modulesX && DatamatrixDecoder.configuration[conf][DatamatrixDecoder.ROWDATA] == modulesY)
				{
					return true;
				}
			}
			
			return false;
		}

		
		protected int[][][] readRegion(Line longFinderLine, Line shortFinderLine, int regionX, int regionY)
		{
			// Debug is a local copy so that a debug target can enable output for one region only.
			bool debug = this.debug;
			if (debugTarget.Length > 0)
				debug = debugTarget.Equals("" + regionX + "-" + regionY);
			
			RPoint intersection = longFinderLine.getIntersect(shortFinderLine);
			
			if (debug)
				DebugFrame.defaultInstance.show(rimage, longFinderLine, "long line");
			
			if (debug)
				DebugFrame.defaultInstance.show(rimage, shortFinderLine, "short line");
			
			// The far corner is estimated by raising perpendiculars at distance dmin along each
			// finder line. When the two lines differ in length by less than 10, their full ends
			// are used instead. The diagonal from the L corner to that point caps every scan line
			// below.
			double dmin = shortFinderLine.getLength();
			if (longFinderLine.getLength() < dmin)
				dmin = longFinderLine.getLength();
			
			RPoint longPoint = longFinderLine.getPointInSegment(dmin);
			Line longPointPerp = longFinderLine.getPerp(longPoint, dmin);
			
			RPoint shortPoint = shortFinderLine.getPointInSegment(dmin);
			Line shortPointPerp = shortFinderLine.getPerp(shortPoint, dmin);
			
			
			if (System.Math.Abs(longFinderLine.getLength() - shortFinderLine.getLength()) < 10)
			{
				longPoint = longFinderLine.getPointInSegment(longFinderLine.getLength());
				longPointPerp = longFinderLine.getPerp(longPoint, longFinderLine.getLength());
				
				shortPoint = shortFinderLine.getPointInSegment(shortFinderLine.getLength());
				shortPointPerp = shortFinderLine.getPerp(shortPoint, shortFinderLine.getLength());
			}
			
			
			RPoint perpIntersection = longPointPerp.getIntersect(shortPointPerp);
			
			Line bisect = Line.createLine(intersection, perpIntersection);
			
			if (debug)
				DebugFrame.defaultInstance.show(rimage, bisect, "bisect");
			
			// Both profiles are sized from the long line's length with 10 % slack. The walk stops
			// at whichever walker or array runs out first.
			int[] longTransitions = new int[(int) System.Math.Ceiling(longFinderLine.getLength() * 1.1)];
			
			int[] longTransitionsUW = new int[longTransitions.GetLength(0)];
			
			int[] shortTransitions = new int[(int) System.Math.Ceiling(longFinderLine.getLength() * 1.1)];
			
			int[] shortTransitionsUW = new int[shortTransitions.GetLength(0)];
			
			Line[] longTransitionsLines = new Line[longTransitions.GetLength(0)];
			
			Line[] shortTransitionsLines = new Line[shortTransitions.GetLength(0)];
			
			// Both finder lines are walked in step, so profile index i is the same step count on
			// each.
			LineWalker longIterator = LineWalker.Create(longFinderLine, 1.2);
			LineWalker shortIterator = LineWalker.Create(shortFinderLine, 1.2);
			
			Line longFinderPerp = null, shortFinderPerp = null;
			
			
			RPoint pl = longIterator.getNextPoint();
			RPoint ps = shortIterator.getNextPoint();
			
			
			int i = 0;
			
			while (pl != null && ps != null && i < longTransitions.GetLength(0) && i < shortTransitions.GetLength(0))
			{
				
				// At each step a perpendicular is dropped from the finder line and cut at the
				// diagonal. The colour changes counted along it form the transition profile.
				longFinderPerp = longFinderLine.getPerp(pl, shortFinderLine.getLength());
				longFinderPerp = Line.createLine(pl, bisect.getIntersect(longFinderPerp));
				
				shortFinderPerp = shortFinderLine.getPerp(ps, longFinderLine.getLength());
				shortFinderPerp = Line.createLine(ps, bisect.getIntersect(shortFinderPerp));
				
				LineWalker litw = LineWalker.Create(longFinderPerp);
				LineWalker sitw = LineWalker.Create(shortFinderPerp);
				
				// long finder transitions
				int number = 0;
				bool oldWhite = true;
				RPoint p = litw.getNextPoint();
				oldWhite = pixelIsBlack(new RPoint(longFinderPerp.x1, longFinderPerp.y1));
				// The first six steps keep zero transitions.
				if (i > 5)
					while (p != null)
					{
						if (!(pixelIsBlack(p) == oldWhite))
						{
							oldWhite = !oldWhite;
							number++;
						}
						p = litw.getNextPoint();
					}
				// The weighted count scales the raw count by finder length over scan-line length.
				// For example, 4 changes on a 20-long line beside a 100-long finder give 4 * 5 =
				// 20. The raw count is kept for the peak threshold and for calculateMidLine.
				double ddist = longFinderLine.getLength() / longFinderPerp.getLength();
				
				longTransitions[i] = (int) (number * ddist);
				longTransitionsUW[i] = number;
				longTransitionsLines[i] = longFinderPerp;
				
				// short finder transitions
				number = 0;
				p = sitw.getNextPoint();
				oldWhite = pixelIsBlack(new RPoint(longFinderPerp.x2, shortFinderPerp.y1));
				if (i > 5)
					while (p != null)
					{
						try
						{
							if (!(pixelIsBlack(p) == oldWhite))
							{
								oldWhite = !oldWhite;
								number++;
							}
						}
						catch (System.Exception e4)
						{
							System.Console.Write(e4.Message);
							System.Console.Write(e4.StackTrace);
						}
						p = sitw.getNextPoint();
					}
				ddist = longFinderLine.getLength() / shortFinderPerp.getLength();
				
				shortTransitions[i] = (int) (number * ddist);
				shortTransitionsUW[i] = number;
				shortTransitionsLines[i] = shortFinderPerp;
				
				pl = longIterator.getNextPoint();
				ps = shortIterator.getNextPoint();
				i++;
			}
			
			// end is the number of filled profile slots. The loop below jumps i to each found
			// valley.
			int end = i;
			
			for (i = 0; i < end; )
			{
				
				// Each long-side peak-valley pair is a candidate inner region edge. No further
				// pair ends the search with null.
				int[] peakvalley = getNextPeakValley(longTransitions, longTransitionsUW, i, end);
				
				if (peakvalley == null)
					return null;
				
				i = peakvalley[VALLEY];
				
				// Precission 15%
				int precission = (int) (end * 0.15);
				// The short side is searched in a window widened by 15 % of the profile length on
				// each side. For example, 200 steps widen it by 30 steps each way.
				int[] peakvalley2 = getNextPeakValley(shortTransitions, shortTransitionsUW, peakvalley[PEAK] - precission, peakvalley[VALLEY] + precission);
				
				if (peakvalley2 != null)
				{
					
					
					Line lPeakLine = longTransitionsLines[peakvalley[PEAK]];
					Line lValleyLine = longTransitionsLines[peakvalley[VALLEY]];
					
					Line srPeakLine = shortTransitionsLines[peakvalley2[PEAK]];
					Line srValleyLine = shortTransitionsLines[peakvalley2[VALLEY]];
					
					
					// Mid lines are first computed with midLineCannotPeak true, each bounded by
					// the other. A count that differs between the two sides or matches no
					// configuration triggers a second attempt with false.
					if (lPeakLine != null)
						if (lValleyLine != null)
							if (srPeakLine != null)
								if (srValleyLine != null)
								{
									
									// Get inner lines
									Line iLongFinderMid = calculateMidLine(longFinderLine, lPeakLine, lValleyLine, srValleyLine, peakvalley[PEAK], peakvalley[VALLEY], longTransitionsUW, longTransitionsLines, debug, true);
									
									Line iShortFinderMid = calculateMidLine(shortFinderLine, srPeakLine, srValleyLine, lValleyLine, peakvalley2[PEAK], peakvalley2[VALLEY], shortTransitionsUW, shortTransitionsLines, debug, true);
									
									// Bound the inner lines
									Line boundedLongFinderMid = boundMidLine(longFinderLine, iLongFinderMid, iShortFinderMid);
									Line boundedShortFinderMid = boundMidLine(shortFinderLine, iShortFinderMid, iLongFinderMid);
									
									if (debug)
										DebugFrame.defaultInstance.show(rimage, boundedLongFinderMid, "bounded mid line 1");
									if (debug)
										DebugFrame.defaultInstance.show(rimage, boundedShortFinderMid, "bounded mid line 2");
									
									int numberOfModules = calculateNumberOfModules(boundedLongFinderMid, boundedShortFinderMid);
									if (numberOfModules != - 1)
										if (!checkRegionSize(numberOfModules, numberOfModules))
											numberOfModules = - 1;
									
									// The second attempt's count is not run through
									// checkRegionSize here. The checks below handle it instead.
									if (numberOfModules == - 1)
									{
										// Try again
										iLongFinderMid = calculateMidLine(longFinderLine, lPeakLine, lValleyLine, srValleyLine, peakvalley[PEAK], peakvalley[VALLEY], longTransitionsUW, longTransitionsLines, debug, false);
										
										iShortFinderMid = calculateMidLine(shortFinderLine, srPeakLine, srValleyLine, lValleyLine, peakvalley2[PEAK], peakvalley2[VALLEY], shortTransitionsUW, shortTransitionsLines, debug, false);
										
										// Bound the inner lines
										boundedLongFinderMid = boundMidLine(longFinderLine, iLongFinderMid, iShortFinderMid);
										boundedShortFinderMid = boundMidLine(shortFinderLine, iShortFinderMid, iLongFinderMid);
										
										if (debug)
											DebugFrame.defaultInstance.show(rimage, boundedLongFinderMid, "try 2 bounded mid line 1");
										if (debug)
											DebugFrame.defaultInstance.show(rimage, boundedShortFinderMid, "try 2 bounded mid line 2");
										
										numberOfModules = calculateNumberOfModules(boundedLongFinderMid, boundedShortFinderMid);
									}
									
									// Check region size is supported
									if (regionX != 0 || regionY != 0)
									{
										// Outside the origin the count must equal modulesRegion. A
										// smaller count moves on to this region's next pair. A
										// larger one throws, unwinding through readQueuedRegions
										// back to the origin call, which then tries its own next
										// pair.
										if (numberOfModules < modulesRegion)
										{
                                            continue;
										}
										if (numberOfModules > modulesRegion)
											// Exit function,
											// pass control to the caller -> restart process with new size
											throw new RegionTooLargeException();
									}
									else
									{
										// The origin region fixes modulesRegion for all other
										// regions, but only if the count is a supported size.
										if (!checkRegionSize(numberOfModules, numberOfModules))
										{
                                            continue;
										}
										modulesRegion = numberOfModules;
									}
									
									if (numberOfModules != - 1)
									{
										
										// Module pitch along each bounded mid line is its length
										// over numberOfModules + 1.5. Samples start 1.5 pitches in
										// and advance one pitch at a time. For example, length 30
										// with 10 modules gives a pitch of about 2.61 and samples
										// at 3.91, 6.52 and so on, up to about 27.4.
										double lLength = boundedLongFinderMid.getLength();
										double rLength = boundedShortFinderMid.getLength();
										
										double lModLength = lLength / (numberOfModules + 1.5);
										double rModLength = rLength / (numberOfModules + 1.5);
										
										RPoint[,] samplesL = new RPoint[numberOfModules, 2];
										RPoint[,] samplesR = new RPoint[numberOfModules, 2];
										
										double l = 0, r = 0;
										int p = 0;
										while (p < numberOfModules)
										{
											
											if (p == 0)
											{
												l = lModLength * 1.5;
												r = rModLength * 1.5;
											}
											else
											{
												
												l += lModLength;
												r += rModLength;
											}
											
											// Each pair joins the same distance on a finder line
											// and on the opposite mid line. Crossing line p of one
											// family with line j of the other gives a module
											// centre.
											samplesL[p, 0] = shortFinderLine.getPointInSegment(l);
											samplesL[p, 1] = boundedLongFinderMid.getPointInSegment(l);
											
											samplesR[p, 0] = longFinderLine.getPointInSegment(r);
											samplesR[p, 1] = boundedShortFinderMid.getPointInSegment(r);
											
											p++;
										}
										
										Vector grid = new Vector();
										int[][] matrix = MathTools.createArray2D(numberOfModules + 2, numberOfModules + 2);


										// Row 0 and column 0 are set to 1. The last row and column
										// alternate, 1 at even and 0 at odd indexes. For example,
										// with 10 modules index 11 runs 1, 0, 1 and so on, ending
										// in 0.
										p = 0;
										while (p < numberOfModules + 2)
										{
											matrix[p][0] = 1;
											matrix[0][p] = 1;
											matrix[numberOfModules + 1][p] = (p % 2 != 0)?0:1;
											matrix[p][numberOfModules + 1] = (p % 2 != 0)?0:1;
											p++;
										}
										
										for (p = numberOfModules - 1; p >= 0; p--)
										{
											
											Line lLine = Line.createLine(samplesL[p, 0], samplesL[p, 1]);
											
											for (int j = 0; j < numberOfModules; j++)
											{
												
												Line rLine = Line.createLine(samplesR[j, 0], samplesR[j, 1]);
												
												RPoint intersect = lLine.getIntersect(rLine);
												
												// Sample points off the image read as 0. The matrix
												// is indexed [row][column], with p as the row.
												if (pixelIsBlack(intersect))
													matrix[p + 1][j + 1] = 1;
												else
													matrix[p + 1][j + 1] = 0;
												
												grid.Add(intersect);
											}
										}
										
										if (this.debug)
											debugMatrix(matrix);
										
										if (debug)
											DebugFrame.defaultInstance.show(rimage, grid, "Sample grid");
										
										
										// A successful origin read discards all state from earlier
										// candidates or attempts before storing its matrix.
										if (regionX == 0 && regionY == 0)
										{
											regionsBitmaps.Clear();
											regions.Clear();
											finderLines1.Clear();
											finderLines2.Clear();
											sortedRegions.Clear();
										}

                                        // Stored under the same "x-y" key format that
                                        // checkProcessedRegions looks up.
                                        regionsBitmaps.Add("" + regionX + "-" + regionY, matrix);
										
										
										// Each new finder line runs along one of this region's
										// valley lines. It goes from that valley line's start to
										// where it meets a perpendicular raised at the far end of
										// the other finder line.
										Line newHLeft = Line.createLine(new RPoint(lValleyLine.x1, lValleyLine.y1), shortFinderLine.getPerp(new RPoint(shortFinderLine.x2, shortFinderLine.y2), 100).getIntersect(lValleyLine));
										
										Line newVLeft = Line.createLine(new RPoint(srValleyLine.x1, srValleyLine.y1), longFinderLine.getPerp(new RPoint(longFinderLine.x2, longFinderLine.y2), 100).getIntersect(srValleyLine));
										
										
										// The neighbour along the long finder gets the rest of
										// that line plus newHLeft. The neighbour along the short
										// finder gets newVLeft plus the rest of the short line.
										// The diagonal neighbour gets both new lines from their
										// crossing.
										addRegion(Line.createLine(new RPoint(newHLeft.x1, newHLeft.y1), new RPoint(longFinderLine.x2, longFinderLine.y2)), newHLeft, regionX + 1, regionY);
										
										addRegion(newVLeft, Line.createLine(new RPoint(newVLeft.x1, newVLeft.y1), new RPoint(shortFinderLine.x2, shortFinderLine.y2)), regionX, regionY + 1);
										
										RPoint intersection2 = newVLeft.getIntersect(newHLeft);
										
										addRegion(Line.createLine(intersection2, newVLeft.getEndPoint()), Line.createLine(intersection2, newHLeft.getEndPoint()), regionX + 1, regionY + 1);
										
										
										// Control recursion
										if (regionX == 0 && regionY == 0)
										{
											// Only the origin call drains the queue and checks the
											// result, while nested reads stop after their first
											// stored matrix. A failed queue or a non-matching
											// region set makes the origin try its next pair.
											try
											{
												readQueuedRegions();
											}
											catch (RegionTooLargeException e3)
											{
												e3.ToString();
												continue;
											}
											
											// Check to see if all regions have been scanned correctly
											int[][][] debugLines = checkProcessedRegions();
											if (debugLines != null)
												return debugLines;
										}
										else
											break;
									}
								}
				}
			}
			
			// Reached when the profile holds no usable pair.
			return null;
		}

		private void addRegion(Line longFinderLine, Line shortFinderLine, int regionX, int regionY)
		{
			
			// Either line under minLfinderLength stops queueing, which is what ends the outward
			// expansion.
			if (longFinderLine.getLength() < minLfinderLength)
				return ;
			if (shortFinderLine.getLength() < minLfinderLength)
				return ;
			
			System.String key = System.String.Empty + "" + regionX + "-" + regionY;
			if (debug)
				System.Console.WriteLine("add region " + key);
			
			// A key already seen keeps its first finder lines, and later duplicates are ignored.
			if (regions.ContainsKey(key))
				return ;
			
			if (debug)
				DebugFrame.defaultInstance.show(rimage, new Line[]{longFinderLine, shortFinderLine}, "new L");
			
			regions.Add(key, new int[]{regionX, regionY});
			
			finderLines1.Add(key, longFinderLine);
			finderLines2.Add(key, shortFinderLine);
			sortedRegions.Add(key);
		}
		
		/// <summary>
		/// Prints X for set modules. The row count is also used as the width, which matches the
		/// square matrices readRegion builds.
		/// </summary>
		private void  debugMatrix(int[][] m)
		{
            System.String linem = "";
            System.Console.WriteLine(linem);
            System.Console.WriteLine(linem);
            System.Console.WriteLine(linem);

			int mx = m.GetLength(0);
			int my = m[0].GetLength(0);
			
			for (int y = 0; y < my; y++)
			{
				linem = "";
				for (int x = 0; x < mx; x++)
				{
					if (m[y][x] != 0)
						linem += "X";
					else
						linem += " ";
				}
                System.Console.WriteLine(linem);
            }
            System.Console.WriteLine("");
            System.Console.WriteLine("");
        }
	}
}
