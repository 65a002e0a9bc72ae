/*
 * Finds Data Matrix symbols in an image, samples their modules into bit matrices and decodes them
 * into values. read binarizes and vectorizes the image, asks LFinder for L-shaped candidates, and
 * passes each pair of lines to readRegion as region 0,0. readRegion counts colour changes along
 * test lines perpendicular to each finder line and locates a peak followed by a valley. From these
 * it derives a module count and samples a bit matrix, then queues neighbouring regions through
 * addRegion and reads them in readQueuedRegions before checkProcessedRegions assembles the grid.
 * The fields carry state between these steps: rimage must be set before any pixel test, and
 * configuration and regionsCountX/Y are written by checkProcessedRegions and then read by read
 * when it builds the DatamatrixDecoder.
 */
using System;
using System.Collections;

using RImage              = SELTANIA.Vision.Recognition.RImage;
using LFinder             = SELTANIA.Vision.Barcode.Datamatrix.LFinder;
using ImageObject         = SELTANIA.Vision.Recognition.ImageObject;
using ImageTools          = SELTANIA.Vision.Util.ImageTools;
using Vector              = SELTANIA.Vision.Util.Vector;
using VectorizedImage     = SELTANIA.Vision.Recognition.VectorizedImage;
using PAVectorizer        = SELTANIA.Vision.Recognition.PAVectorizer;
using Line                = SELTANIA.Vision.Recognition.Line;
using RPoint              = SELTANIA.Vision.Recognition.RPoint;
using DebugFrame          = SELTANIA.Vision.Util.DebugFrame;
using LineWalker          = SELTANIA.Vision.Recognition.LineWalker;
using RDouble             = SELTANIA.Vision.Util.RDouble;
using MathTools           = SELTANIA.Vision.Util.MathTools;
using DatamatrixDecoder   = SELTANIA.Vision.Barcode.Datamatrix.DatamatrixDecoder;
using DatamatrixCWDecoder = SELTANIA.Vision.Barcode.Datamatrix.DatamatrixCWDecoder;
using SystemProperties    = SELTANIA.Vision.Util.SystemProperties;

namespace SELTANIA.Vision.Datamatrix
{

/// <summary>
/// DatamatrixReader
/// </summary>
public class DatamatrixReader
{
	///<summary>
	///Reads datamatrices from images
	///</summary>
	public static void main (String[] args) 
	{
		// Lower-case main is not a C# entry point, so this runs only when called explicitly; it
		// reads one test image.
		DatamatrixReader dm   = new DatamatrixReader();

		dm.readTestFile();
	}


/// <summary>
/// Read Datamatrix codes from an image
/// </summary>
/// <param name="cimage"> input image</param>
/// <returns>an array of DatamatrixData objects with the constents, x, y, width, and height of each bar code found</returns>
	public DatamatrixData[] read(RImage cimage)
	{
			// Printed on every call to read, before any image work starts.
			Console.WriteLine ("SELTANIA Datamatrix Vision evaluation version");
			Console.WriteLine ("www.vendor.example");
			Console.WriteLine ("-------------------------------------------");
			Console.WriteLine ("WARNING! LIMITATIONS OF THE EVALUATION VERSION:");
			Console.WriteLine ("It will display this notice.");
			Console.WriteLine ("It will randomly replace some characters in the read value.");
			Console.WriteLine ("-------------------------------------------");
			Console.WriteLine ("- The evaluation version of the product can only be used for evaluation purposes. ");
			Console.WriteLine ("- You may not include any component of this version in any final product or application.");
			Console.WriteLine ("- You may not redistribute any components of this product.");
			Console.WriteLine ("- You must delete this software after 30 days if you have not purchased the full version.");
			Console.WriteLine ("- Reverse engineering, reverse compiling, or disassembly of the Software is expressly prohibited.");
			Console.WriteLine ("-------------------------------------------");

		// Gets one DatamatrixData for each L candidate whose codewords decode; it is copied into
		// an array at the end.
		Vector decodedObjects                 = new Vector();

		// Kept in a field because pixelIsBlack and the debug displays read rimage, so it must be
		// set before readRegion runs; each call replaces the image from the previous call.
		rimage                                = ImageTools.toBackWhite(cimage);
		PAVectorizer vectorizer               = new PAVectorizer();
		// Vectorizing splits the binary image into surfaces that LFinder searches one at a time.
		VectorizedImage vectorizedImage       = vectorizer.vectorize(rimage);
		Vector surfaces                       = vectorizedImage.getObjects();
		LFinder lfinder                       = new LFinder();
	
		for (int k=0; k<surfaces.size(); k++)
		{
			ImageObject surface                   = (ImageObject)surfaces.elementAt(k);
			// Each entry is a Line[] whose first element is used as the long finder line and whose
			// second is used as the short one.
			Vector patterns                       = lfinder.findLPattern(surface, rimage);
			for (int i=0; i<patterns.size(); i++)
			{
				Line[] patt=(Line[])patterns.elementAt(i);
				int[][][] mreg=null;
				try
				{
				// Coordinates 0,0 mark the origin region, which resets the region tables and, on
				// success, returns the bitmaps of the whole region grid, otherwise null.
				mreg                                  = readRegion(patt[0], patt[1], 0, 0);
				}
				catch(SELTANIA.Vision.Barcode.Datamatrix.RegionTooLargeException e)
				{
					// A neighbour larger than the origin's module count abandons this candidate;
					// mreg stays null and the next pattern is tried.
					e.ToString();
				}

				if (mreg != null)
				{
				DatamatrixDecoder decoder             = new DatamatrixDecoder();
				// configuration, regionsCountY and regionsCountX were set by checkProcessedRegions
				// during the readRegion call above, so this must follow it with no other
				// readRegion call in between.
				decoder.setConfiguration(configuration);
				int[] codewordsArray                  = null;
				try{
				codewordsArray                        = decoder.getCodewords(mreg, regionsCountY, regionsCountX);
				}catch(System.Exception e){
					if (debug)System.Console.WriteLine("Could not get codewords: "+e.Message);
					codewordsArray                        = null;}
				if (codewordsArray!=null)
				{
					DatamatrixCWDecoder cwdecoder         = new DatamatrixCWDecoder();
					// One-element arrays act as output parameters of decode: the data type and the
					// number of valid entries written to outputIntCC.
					int[] outputDataTypes                 = {0};
					int[] outputCodewordCounts            = {0};
					// Sized at twice the codeword count to hold the decoded values; only the first
					// outputCodewordCounts[0] entries are copied out.
					int[] outputIntCC                     = new int[codewordsArray.Length*2];
					String[] outputstrCC                  = new String[outputIntCC.Length];
					try
					{
					cwdecoder.decode(outputDataTypes, codewordsArray, outputCodewordCounts, outputIntCC, outputstrCC);
					int[] data                            = new int[outputCodewordCounts[0]];
					for (int i1=0; i1<outputCodewordCounts[0]; i1++) data[i1]=outputIntCC[i1];
					// The reported position is the start point of the long finder line, truncated
					// to int.
					decodedObjects.Add(new DatamatrixData(data, (int)patt[0].x1, (int)patt[0].y1));
					}catch(SELTANIA.Vision.Barcode.Datamatrix.DecodeCWException dc)
					{
						// A decoding failure drops only this candidate, and the loop goes on.
						Console.WriteLine(dc.StackTrace);
					}
				}
				}
			}
		} // end for

		// Convert arrayList to array
		DatamatrixData[] answer               = new DatamatrixData[decodedObjects.size()];
		for (int k=0; k<decodedObjects.size(); k++) answer[k]=(DatamatrixData)decodedObjects.elementAt(k);

		// Example: at millisecond 100, 100 % 3 is 1, so the first two values of the first result
		// become 64 + 100 % 32 = 68 and 64 + 100 % 25 = 64.
		int msec                              = DateTime.Now.Millisecond;
		// First two values of the first result are replaced randomly for evaluation limitation
		if (answer.Length>0 && msec%3==1)
		{
			answer[0].avalue[0]  = 64 + msec%32;
			answer[0].avalue[1]  = 64 + msec%25;
			}
		return answer;
	}

	/// <summary>
	/// Reads an image from a fixed path and prints each result; any exception only prints its stack
	/// trace.
	/// </summary>
	private void readTestFile()
	{
	  try
	  {
		  System.Drawing.Bitmap image   = loadImage("c:\\a\\dmg30.png");
		RImage rimage = new RImage(image);
		DatamatrixData[] dec  = read(rimage);

		if (dec != null)
			for (int i=0; i<dec.Length; i++)
			Console.WriteLine("Found "+dec[i]);
		else Console.WriteLine("Nothing found");
	  }
	  catch(Exception e)
	  {Console.WriteLine(e.StackTrace);}
	}


	/// <summary>
	/// Redraws the file into a new 24-bit RGB bitmap so later code gets one known pixel format
	/// whatever the file stored, then disposes the loaded image so the file is no longer held open.
	/// </summary>
	protected System.Drawing.Bitmap loadImage (String f) 
	{
		System.Drawing.Image pimage=System.Drawing.Bitmap.FromFile(f);

		System.Drawing.Bitmap image                 = new System.Drawing.Bitmap(pimage.Width, pimage.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
		System.Drawing.Graphics graph               = System.Drawing.Graphics.FromImage(image);
		graph.DrawImage(pimage,0,0,pimage.Width,pimage.Height);
		graph.Dispose();
		pimage.Dispose();
		return image;
	}


	/// <summary>
	/// Points outside the image count as not black, so test lines that run off the edge read as
	/// light background instead of failing.
	/// </summary>
	protected bool pixelIsBlack (RPoint p)
	{
		if (p.x<0) return false;
		if (p.y<0) return false;
		if (p.x>=rimage.getWidth()) return false;
		if (p.y>= rimage.getHeight()) return false;
		return rimage.getPixel(p)==RImage.FOREGROUND;
	}

	/// <summary>
	/// Rejects an isolated value that differs from both neighbours by more than about 10 percent of
	/// itself, and at least 2. Example: 30 with neighbours 10 and 12 gives a delta of 3 and is
	/// rejected, while a neighbour of 28 lets it pass. Index end and the last array slot are always
	/// accepted.
	/// </summary>
	protected bool acceptValue (int[] array, int i, int end)
	{ // should accept values that are prettey much like their neigboors
		if (i==end) return true;
		if (i>=array.Length-1) return true;
		int delta                                       = (int)System.Math.Ceiling(array[i]*0.1);
		if (delta<2) delta=2;
		if (i>0 && System.Math.Abs(array[i]-array[i-1])<=delta) return true;
		if (System.Math.Abs(array[i]-array[i+1])<=delta) return true;
		return false;
	}

/// <summary>
/// Indices into the two-element array that getNextPeakValley returns.
/// </summary>
static int PEAK = 0;
static int VALLEY = 1;

	/// <summary>
	/// Scans from start to end inclusive for a rise followed by a drop to at most 15 percent of the
	/// peak, and returns {peak index, valley index} or null. Values rejected by acceptValue are
	/// skipped and do not change the running comparison value. The peak must also have more than
	/// six raw transitions, so a large weighted value that comes only from a short test line is not
	/// taken as a peak.
	/// </summary>
	protected int[] getNextPeakValley (int[] array, int[] unweightedArray, 
		int start,  
		int end)
	{
		int[] answer                                  = new int[2];
		bool valley                                   = false;
		// readRegion subtracts a margin before calling, so start can be negative; it is clamped to
		// 0.
		if (start<0) start=0;
		answer[PEAK]                                  = start;
		// peak holds the previous accepted value, not the maximum so far, so each step compares a
		// value with the one before it.
		int peak                                      = array[start];
		for (int i=start+1; i<=end; i++)
		{
		 if (i>0 && i<array.Length)
		 {
		 if (acceptValue(array, i, end))
		 {
		 if (array[i]<peak) 
			 {
			 answer[VALLEY]=i;
			 valley=true;
			 }
		 if (array[i]>peak) 
			 {
			 valley=false;
			 answer[PEAK]=i;
			 }
		 if (array[i]==peak && !valley) answer[PEAK]=i; // Valid in case all the transitions have the same value
		 // Example: after a peak of 41, the values 30 and 5 follow. At 30 the test fails because
		 // 41*0.15 = 6.15 < 30. At 5 the valley moves there, and 6.15 >= 5 returns the pair,
		 // provided the raw count at the peak exceeds 6.
		 if (valley && array[answer[PEAK]]*0.15>=array[answer[VALLEY]] && unweightedArray[answer[PEAK]]>0x06) return answer;
		 peak                                       = array[i];
		 } // end if accept value
		 } // end if size
		} // end for
		// No qualifying peak and valley up to end.
		return null;
	}

	/// <summary>
	/// Both bounded mid lines must agree on the count; a mismatch gives -1, and so does -1 from
	/// both sides.
	/// </summary>
	protected int calculateNumberOfModules(Line midLine1, Line midLine2)
	{
		int mod1                                      = calculateNumberOfModulesOnLine(midLine1);
		int mod2                                      = calculateNumberOfModulesOnLine(midLine2);
		if (mod1!=mod2) return -1;
		return mod1;
	}

	/// <summary>
	/// Length of the segment that boundMidLine builds between the same two intersections.
	/// </summary>
	protected double calculateMidLineLength(Line lLine, Line midLine, Line perpMidLine)
	{
		RPoint intersector1                           = lLine.getIntersect(midLine);
		RPoint intersector2                           = perpMidLine.getIntersect(midLine);
		return(intersector1.distanceTo(intersector2));
	}

	/// <summary>
	/// Clips midLine so it runs from the point where it meets the finder line to the point where it
	/// meets the other direction's mid line.
	/// </summary>
	protected Line boundMidLine(Line lLine, Line midLine, Line perpMidLine)
	{ // The estimated value of mid line is bounded by finder lines and correct test line
		RPoint intersector1                           = lLine.getIntersect(midLine);
		RPoint intersector2                           = perpMidLine.getIntersect(midLine);
		return Line.createLine(intersector1, intersector2);
	}

	/// <summary>
	/// Calculates the mid line considering bound by correct finder line and adjusts the peakLine to bound fisrt cell to the correct test  line
	/// </summary>
	protected Line calculateMidLine(Line lLine, 
		Line peakLine, 
		Line valleyLine, 
		Line perpValleyLine, 
		int peakPos, 
		int valleyPos, 
		int[] transitions, 
		Line[] arrayLines, 
		bool debug, bool midLineCannotPeak)
	{
		// Adjust peak.
		int modulesInPeak                             = (int)System.Math.Round(peakLine.getLength() / (transitions[peakPos]*2)+0.1);
		// modulesInPeak, computed above from the raw transition count at the peak, is used as an
		// offset back from the valley index. Example: a peak line of length 100 with 20
		// transitions gives round(100/40 + 0.1) = round(2.6) = 3. The peak line is then cut where
		// it meets the other direction's valley line.
		peakLine                                      = Line.createLine(new RPoint(peakLine.x1, peakLine.y1), peakLine.getIntersect(perpValleyLine));
		// Estimate mid line position
		Line midLine                                  = peakLine;
		// If the candidate index would land on the peak itself and the caller forbids that, the
		// offset grows by one so the mid line is taken one step further from the valley.
		if (peakPos==valleyPos-modulesInPeak) 
		{
			if (midLineCannotPeak) modulesInPeak++;
		}
		if (debug) System.Console.WriteLine("peak= "+peakPos+" valley= "+valleyPos+" midLine ="+(valleyPos-modulesInPeak));
		// The line at valleyPos - modulesInPeak replaces the peak line when its count is at most
		// one below the peak's, or when the peak is forbidden; otherwise the clipped peak line is
		// returned.
		if (transitions[valleyPos-modulesInPeak]>=(transitions[peakPos]-1) || midLineCannotPeak)
		{
			midLine                                   = arrayLines[valleyPos-modulesInPeak];
			midLine                                   = Line.createLine(new RPoint(midLine.x1, midLine.y1), midLine.getIntersect(perpValleyLine)); // Adjust length to the valleyline calculated
		}
		// The clipped valleyLine is used only by the debug display below; reassigning the
		// parameter leaves the caller's line unchanged.
		valleyLine                                    = Line.createLine(new RPoint(valleyLine.x1, valleyLine.y1), valleyLine.getIntersect(perpValleyLine));

		if (debug)DebugFrame.defaultInstance.show(rimage, peakLine, "peakLine");
		if (debug)DebugFrame.defaultInstance.show(rimage, midLine, "midLine");
		if (debug)DebugFrame.defaultInstance.show(rimage, valleyLine, "valleyLine");

		return midLine;
	}

	/// <summary>
	/// Counts modules along a mid line from the spacing of black-to-white changes. Each recorded
	/// distance spans one dark-plus-light period, getBestDistSet narrows the sorted list to a
	/// consistent set, and calculateNumberOfModulesFromDistances turns that set into a count.
	/// Returns -1 when the line has fewer than two such changes.
	/// </summary>
	protected int calculateNumberOfModulesOnLine(Line midLine)
	{ 
		ArrayList rulesAndNoise                       = new ArrayList();
		RPoint lastBlackPoint                         = null;
		LineWalker lwalker                            = LineWalker.Create(midLine);
		RPoint p0                                     = lwalker.getNextPoint();
		bool wasBlack                                 = pixelIsBlack(p0);
		RPoint p                                      = lwalker.getNextPoint();
		while (p!=null)
		{
			bool isBlack                                = pixelIsBlack(p);
			if (!isBlack)
			{
				if (wasBlack)
				{
					if (lastBlackPoint!=null)
					{
					double distance                           = lastBlackPoint.distanceTo(p);
					rulesAndNoise.Add(new RDouble(distance));
					}
					lastBlackPoint                            = p;
				}
			}
			wasBlack                                  = isBlack;
			p                                         = lwalker.getNextPoint();
		}
		// Sorting is required because getBestDistSet and the trimming loop below treat the first
		// and last entries as the extremes.
		rulesAndNoise.Sort();
		if (rulesAndNoise.Count==0) return -1;
		rulesAndNoise                                 = getBestDistSet(rulesAndNoise, 0);
		int modulesLights                             = calculateNumberOfModulesFromDistances(rulesAndNoise, midLine);
		// While more distances remain than the modules they imply, the entries farthest from the
		// average are dropped from either end, and the count is then recomputed with the new
		// average.
		while (rulesAndNoise.Count>modulesLights)
		{
			// First approximation to valid general values
			double avg                               = getAvg (rulesAndNoise);

			while (rulesAndNoise.Count>modulesLights)
			{
			// remove corner values
			double first                             = ((RDouble)rulesAndNoise[0]).doubleValue();
			double last                              = ((RDouble)rulesAndNoise[rulesAndNoise.Count-1]).doubleValue();
			// Example: with an average of 10 and ends of 4 and 13, 10-4 = 6 exceeds 13-10 = 3, so
			// the 4 is removed.
			if ((avg-first)>(last-avg))rulesAndNoise.RemoveAt(0);
			else rulesAndNoise.RemoveAt(rulesAndNoise.Count-1);
			} // end while remove elements
			modulesLights                               = calculateNumberOfModulesFromDistances(rulesAndNoise, midLine);
		} // end while recalculate avg and size
		return modulesLights;
	}

	protected double getAvg(ArrayList alist)
	{
		double sum                                    = 0;
		for (int i=0;i<alist.Count;i++) sum+=((RDouble)alist[i]).doubleValue();
		sum/=alist.Count;
		return sum;
	}

	protected int calculateNumberOfModulesFromDistances (ArrayList distances, Line midLine)
	{
		double avgDistances                           = getAvg (distances);
		double length                                 = midLine.getLength();
		// The distances are two-module periods, so length*2/avg estimates the modules along the
		// line, less 1.5. Example: a length of 100 and an average of 9 give 22.2 - 1.5 = 20.7,
		// which rounds to 21; Math.Round sends exact halves to the even integer.
		int nModules                                  = (int)System.Math.Round((double)(length*2.0/avgDistances - 1.5));
		return nModules;
	}

	/// <summary>
	/// Returns the largest run of the sorted list whose ends both lie between 0.75 and 1.25 times
	/// the geometric mean of those ends. When the ends fail, it recurses on the list without its
	/// first entry and on the list without its last entry, and keeps the longer result; a tie goes
	/// to the list without the last entry. Example: for 10, 11, 12, 30 the mean of the ends is
	/// about 17.3 and 10 falls below 13.0. Dropping 30 leaves 10, 11, 12, whose range of 8.2 to
	/// 13.7 passes.
	/// </summary>
	protected ArrayList getBestDistSet(ArrayList distances, int depth)
	{
		if (distances.Count==0) return distances;
		double first                                  = ((RDouble)distances[0]).doubleValue();
		double last                                   = ((RDouble)distances[distances.Count-1]).doubleValue();

		double gf                                     = System.Math.Sqrt((double)first*last);
		double first1                                 = (0.75)*gf;
		double last1                                  = (1.25)*gf;

		ArrayList newdistances1                       = null;
		ArrayList newdistances0                       = null;
		ArrayList answer                              = null;
		
		if (first<first1 || last>last1)
		{
		newdistances1=new ArrayList();
		for (int i=1; i<=distances.Count-1; i++) 
			{
			newdistances1.Add(distances[i]);
			}
		newdistances1=getBestDistSet(newdistances1, depth+1);

		newdistances0=new ArrayList();
		for (int i=0; i<distances.Count-1; i++) 
			{
			newdistances0.Add(distances[i]);
			}
		newdistances0=getBestDistSet(newdistances0, depth+1);

		}
		// Both branches are null only when no split was needed, so the input is returned as it is.
		if (newdistances1==null && newdistances0==null) answer=distances;
		if (newdistances1==null && newdistances0!=null) answer=newdistances0;
		if (newdistances1!=null && newdistances0==null) answer=newdistances1;
		if (newdistances1!=null && newdistances0!=null) 
			if (newdistances1.Count>newdistances0.Count) answer=newdistances1;else answer=newdistances0;
		if (debug)
		{
			System.Console.Write ("Input list ");printArray(distances.ToArray());
			System.Console.Write ("  Output list ");printArray(answer.ToArray());
			System.Console.WriteLine("");
			if (depth==0) System.Console.Write ("\n\n");
		}
		return answer;
	}

	private void printArray(Object[] a)
	{
		for (int i=0; i<a.Length; i++) System.Console.Write (a[i].ToString()+"  ");
	}

	/// <summary>
	/// Reads queued regions in the order they were added, and each readRegion call can append more
	/// neighbours, so the loop runs until the queue is empty. A name stays in regions after its
	/// lines are removed, so addRegion will not queue it again. A RegionTooLargeException leaves
	/// this loop and reaches the origin call.
	/// </summary>
	protected void readQueuedRegions()
	{
		
		while (sortedRegions.size()>0)
		{
		String s                                      = (String)sortedRegions.elementAt(0);
		if (debug) System.Console.WriteLine ("Scan region "+s);
		Line llong                                    = (Line)finderLines1[s];
		Line lshort                                   = (Line)finderLines2[s];
		int[] region                                  = (int[])regions[s];
		readRegion(llong, lshort, region[0], region[1]);
		finderLines1.Remove(s);
		finderLines2.Remove(s);
		sortedRegions.RemoveAt(0);
		}
	}

	/// <summary>
	/// Grid width is the number of consecutive keys 0-0, 1-0, and so on, and height is counted the
	/// same way along 0-0, 0-1. A Hashtable lookup of a missing key gives null, which ends each
	/// count. The bitmaps are packed row by row, and null is returned if any cell of the rectangle
	/// is missing. Example: keys 0-0, 1-0, 0-1 and 1-1 give a 2 by 2 grid of four bitmaps.
	/// </summary>
	protected int[][][] checkProcessedRegions()
	{
		// Check regions, if incomplete return null
		int width                                     = 0;
		while (regionsBitmaps["" + width+"-0"]!=null) width++;
		int height                                    = 0;
		while (regionsBitmaps["0-" + height]!=null) height++;
		int[][][] answer                              = new int[width*height][][];
		int count                                     = 0;
		for (int j=0; j<height; j++)
		{
			for (int i=0; i<width; i++)
			{
				if (regionsBitmaps[i+"-"+j]==null) return null;
				int[][] bitarray = (int[][])regionsBitmaps[i+"-"+j];
				answer[count++]=bitarray;
			}
		}
		regionsCountX=width;
		regionsCountY=height;
		// A configuration row must match the origin's module count in both data directions and the
		// total region count, and the grid must be square. Otherwise null is returned, although
		// regionsCountX/Y have already been written.
		configuration                               = -1;
		for (int i=0; i<DatamatrixDecoder.configuration.Length; i++) 
			if (DatamatrixDecoder.configuration[i][DatamatrixDecoder.COLDATA]==modulesRegion 
			&& DatamatrixDecoder.configuration[i][DatamatrixDecoder.ROWDATA]==modulesRegion
			&& regionsCountY==regionsCountX
			&& DatamatrixDecoder.configuration[i][DatamatrixDecoder.REGIONS]==answer.Length
			) {configuration=i;break;}
		if (configuration==-1)
		{
			return null;
		}  
		return answer;
	}

	/// <summary>
	/// True when any decoder configuration has these data column and row counts; module counts that
	/// no configuration allows are rejected this way.
	/// </summary>
	protected bool checkRegionSize(int modulesX, int modulesY)
	{
		for (int i=0; i<DatamatrixDecoder.configuration.Length; i++) 
			if (DatamatrixDecoder.configuration[i][DatamatrixDecoder.COLDATA]==modulesX 
			&& DatamatrixDecoder.configuration[i][DatamatrixDecoder.ROWDATA]==modulesY)return true;
		return false;
	}

	/// <summary>
	/// Calculate the matrix and look for other regions
	/// </summary>
	protected int[][][] readRegion(Line longFinderLine, Line shortFinderLine, int regionX, int regionY)
	{
		// Works on one region bounded by an L of two finder lines: it sweeps perpendicular test
		// lines, counts colour changes, finds a peak and a valley, derives bounded mid lines and a
		// module count, samples a bit matrix and queues neighbours. Only the origin call (0,0)
		// drains the queue and returns the full grid; a neighbour stores its bitmap and returns
		// null.
		bool debug                                    = this.debug;

		// When a debug target such as 1-0 is set, only the region with that name gets debug
		// output.
		if (debugTarget.Length > 0) debug=(debugTarget.Equals(""+regionX+"-"+regionY));

		RPoint center                                 = longFinderLine.getIntersect(shortFinderLine); 
		if (debug) DebugFrame.defaultInstance.show(rimage, longFinderLine, "long line");
		if (debug) DebugFrame.defaultInstance.show(rimage, shortFinderLine, "short line");
		// Both perpendiculars are raised at the shorter line's length, so at equal distances from
		// the corner, where they meet on the angle bisector.
		double shortSubPoint                          = shortFinderLine.getLength();
		if (longFinderLine.getLength()<shortSubPoint) shortSubPoint=longFinderLine.getLength();
		RPoint p1                                     = longFinderLine.getPointInSegment(shortSubPoint); // Calculate the angle between the perpendicular to the shortest line
		Line perp1                                    = longFinderLine.getPerp(p1, shortSubPoint);

		RPoint p2                                     = shortFinderLine.getPointInSegment(shortSubPoint); // Calculate the angle between the perpendicular to the shortest line
		Line perp2                                    = shortFinderLine.getPerp(p2, shortSubPoint);

		// Example: lengths of 100 and 95 differ by 5, so each perpendicular is raised at the far
		// end of its own line instead.
		if (System.Math.Abs(longFinderLine.getLength() - shortFinderLine.getLength()) < 10)
		{ // if the lines are similar in length, calculate angle with the begging opposite perp. Not shure this is ok.
		p1                                     = longFinderLine.getPointInSegment(longFinderLine.getLength()); // Calculate the angle between the perpendicular to the shortest line
		perp1                                  = longFinderLine.getPerp(p1, longFinderLine.getLength());

		p2                                     = shortFinderLine.getPointInSegment(shortFinderLine.getLength()); // Calculate the angle between the perpendicular to the shortest line
		perp2                                  = shortFinderLine.getPerp(p2, shortFinderLine.getLength());
		}
		RPoint bisectorp                              = perp1.getIntersect (perp2);
		Line bisector                                 = Line.createLine(center, bisectorp);
		if (debug)DebugFrame.defaultInstance.show(rimage, bisector, "bisect");
		// Test along the longFinderLine;
		int[] transitions1                            = new int[(int)System.Math.Ceiling(longFinderLine.getLength()*1.1)];
		// Raw counts are kept beside the length-weighted ones because the peak test and
		// calculateMidLine need the real number of changes.
		int[] unweightedTransitions1                  = new int[transitions1.Length];
		int[] transitions2                            = new int[(int)System.Math.Ceiling(longFinderLine.getLength()*1.1)];
		int[] unweightedTransitions2                  = new int[transitions2.Length];
		// Test lines are stored by index so that a peak or valley index can be turned back into
		// its line.
		Line[] arrayLongLines                         = new Line[transitions1.Length]; // To save the lines perp to long finder line
		Line[] arrayShortLines                        = new Line[transitions2.Length]; // To save the lines perp to short finder line

		// The two walkers advance together, so index i refers to the same step along both finder
		// lines.
		LineWalker swalker                            = LineWalker.Create(longFinderLine, 1.2);
		LineWalker hwalker                            = LineWalker.Create(shortFinderLine, 1.2);
		Line testLongLine                             = null;
		Line testShortLine                            = null;
		RPoint p                                      = swalker.getNextPoint();
		RPoint hp                                     = hwalker.getNextPoint();
		int i                                         = 0;
		while (p!=null && hp!=null && i<transitions1.Length && i <transitions2.Length)
		{
			testLongLine                              = longFinderLine.getPerp(p, shortFinderLine.getLength());
			// Each test line starts on the finder line, runs perpendicular to it, and is cut where
			// it meets the bisector, so it covers only this line's half of the region.
			testLongLine                              = Line.createLine(p, bisector.getIntersect(testLongLine));

			testShortLine                             = shortFinderLine.getPerp(hp, longFinderLine.getLength());
			testShortLine                             = Line.createLine(hp, bisector.getIntersect(testShortLine));

			LineWalker lw1                            = LineWalker.Create(testLongLine);
			LineWalker lw2                            = LineWalker.Create(testShortLine);

			int transitions1W                         = 0;
			bool wasBlack1                            = true;
			RPoint ppp                                = lw1.getNextPoint();
			wasBlack1                                 = pixelIsBlack(new RPoint(testLongLine.x1, testLongLine.y1)); // To make sure first transition counted.
			// The first six test lines are not scanned and keep a count of zero.
			if (i>5) while (ppp!=null)
			{
				bool isBlack                              = pixelIsBlack(ppp);
				if (isBlack!=wasBlack1) {wasBlack1=!wasBlack1;transitions1W++;}
				ppp                                       = lw1.getNextPoint();
			}
			// Shorter test lines are scaled to the long finder line's length. Example: a long line
			// of 100 and a test line of 50 with 10 changes give 20.
			double weigthLongLine                     = longFinderLine.getLength()/testLongLine.getLength();
			transitions1[i]                           = (int)(transitions1W*weigthLongLine);
			unweightedTransitions1[i]                 = transitions1W;
			arrayLongLines[i]                         = testLongLine;

			int transitions2W                         = 0;
			bool wasBlack2                            = true;
			ppp                                       = lw2.getNextPoint();
			wasBlack2                                 = pixelIsBlack(new RPoint(testLongLine.x2, testShortLine.y1));
			if (i>5) while (ppp!=null)
			{
				try{
				bool isBlack                              = pixelIsBlack(ppp);
				if (isBlack!=wasBlack2) {wasBlack2=!wasBlack2;transitions2W++;}
				}catch(System.Exception e){Console.Write(e.Message);Console.Write(e.StackTrace);}
				ppp                                       = lw2.getNextPoint();
			}
			double weigthShortLine                    = longFinderLine.getLength()/testShortLine.getLength(); // Long line is intentional
			transitions2[i]                           = (int)(transitions2W*weigthShortLine); // Long line intentional
			unweightedTransitions2[i]                 = transitions2W;
			arrayShortLines[i]                        = testShortLine;

			p                                         = swalker.getNextPoint();
			hp                                        = hwalker.getNextPoint();
			i++;
		} // end while
		// Number of test lines actually computed; the peak search stays within this count.
		int transitionsCount                          = i;
		i                                             = 0;
		while (i<transitionsCount)
		{
		// Each pass looks for the next peak and valley on the long side starting at i. The valley
		// always lies past the start, so i moves forward on every pass, including after a
		// continue.
		int[] longPattern                             = getNextPeakValley (transitions1, unweightedTransitions1, i, transitionsCount);
		// When the long side has no more candidates, the search for this region ends.
		if (longPattern==null) return null;
		i                                             = longPattern[VALLEY];
		// The short side is searched in a window around the long side's pair, widened by 15
		// percent of the test-line count: with 80 test lines the margin is 12.
		int marginBetwenVS                            = (int)(transitionsCount*0.15);
		int[] shortPattern                            = getNextPeakValley (transitions2, unweightedTransitions2, longPattern[PEAK]-marginBetwenVS, longPattern[VALLEY]+marginBetwenVS);
		if (shortPattern!=null)
		{
			Line llongPeakLine                      = arrayLongLines[longPattern[PEAK]];
			Line llongValleyLine                    = arrayLongLines[longPattern[VALLEY]];
			Line lshortPeakLine                     = arrayShortLines[shortPattern[PEAK]];
			Line lshortValleyLine                   = arrayShortLines[shortPattern[VALLEY]];
			// Indices beyond the filled part of the arrays have no line, so such a pair is
			// skipped.
			if (llongPeakLine!=null && llongValleyLine!=null && lshortPeakLine!=null && lshortValleyLine!=null)
			{
				// Find and validate the direction. This is not working properly in version 1.8
				Line test1LongLine                  = calculateMidLine(longFinderLine, 
					llongPeakLine, 
					llongValleyLine, 
					lshortValleyLine, 
					longPattern[PEAK], 
					longPattern[VALLEY], 
					unweightedTransitions1, 
					arrayLongLines,
					debug, true);

				Line test1ShortLine                 = calculateMidLine(shortFinderLine, 
					lshortPeakLine, 
					lshortValleyLine, 
					llongValleyLine, 
					shortPattern[PEAK], 
					shortPattern[VALLEY], 
					unweightedTransitions2, 
					arrayShortLines,
					debug, true);

				// Each mid line is clipped by the finder line on its own side and by the other mid
				// line, giving two sides of the data area that meet at a corner.
				Line mbound1LongLine                = boundMidLine(longFinderLine, test1LongLine , test1ShortLine);
				Line mbound1ShortLine               = boundMidLine(shortFinderLine, test1ShortLine, test1LongLine);

				if (debug)DebugFrame.defaultInstance.show(rimage, mbound1LongLine, "bounded mid line 1");
				if (debug)DebugFrame.defaultInstance.show(rimage, mbound1ShortLine, "bounded mid line 2");

				int modulesMidLine                  = calculateNumberOfModules (mbound1LongLine, mbound1ShortLine);
				// A count with no matching decoder configuration is treated like a mismatch, which
				// triggers a second try in which the mid line may be the peak line.
				if (modulesMidLine!=-1 && !checkRegionSize(modulesMidLine, modulesMidLine)) modulesMidLine=-1;

				if (modulesMidLine==-1)
				{ // Mid line is calculated with atest without a peak in general (almost), if peaks where tested. Need to look for peaks in all LW results
				test1LongLine                       = calculateMidLine(longFinderLine, 
					llongPeakLine, 
					llongValleyLine, 
					lshortValleyLine, 
					longPattern[PEAK], 
					longPattern[VALLEY], 
					unweightedTransitions1, 
					arrayLongLines,
					debug, false);

				test1ShortLine                      = calculateMidLine(shortFinderLine, 
					lshortPeakLine, 
					lshortValleyLine, 
					llongValleyLine, 
					shortPattern[PEAK], 
					shortPattern[VALLEY], 
					unweightedTransitions2, 
					arrayShortLines,
					debug, false);

				mbound1LongLine                     = boundMidLine(longFinderLine, test1LongLine , test1ShortLine);
				mbound1ShortLine                    = boundMidLine(shortFinderLine, test1ShortLine, test1LongLine);

				if (debug)DebugFrame.defaultInstance.show(rimage, mbound1LongLine, "try 2 bounded mid line 1");
				if (debug)DebugFrame.defaultInstance.show(rimage, mbound1ShortLine, "try 2 bounded mid line 2");
				modulesMidLine                      = calculateNumberOfModules (mbound1LongLine, mbound1ShortLine);
				}
				
				// Neighbour regions must have the origin's module count. A smaller count,
				// including -1, tries the next peak, and a larger one aborts the whole symbol
				// through RegionTooLargeException.
				if (regionX!=0 || regionY!=0){
					if (modulesMidLine<modulesRegion)
					{
						continue;
					}
					else if (modulesMidLine>modulesRegion) throw new SELTANIA.Vision.Barcode.Datamatrix.RegionTooLargeException();
				}
				else
				{
					// A valid count at the origin fixes modulesRegion for all later regions of
					// this symbol.
					if (!checkRegionSize(modulesMidLine, modulesMidLine)) {continue;}
					else modulesRegion=modulesMidLine;
				}

				if (modulesMidLine!=-1)
				{
				double length1                      = mbound1LongLine.getLength();
				double length0                      = mbound1ShortLine.getLength();
				// Each step is one module. The first sample sits 1.5 steps from the finder line
				// and each later one a step further. Example: a length of 97.5 with 18 modules
				// gives steps of 5 and samples at 7.5, 12.5 and so on up to 92.5.
				double adjacentLength1              = length1/(modulesMidLine+1.5);
				double adjacentLength0              = length0/(modulesMidLine+1.5); // Modules % +1
				// Row i holds the two ends of the i-th sampling line: one on a finder line and one
				// on the bounded mid line opposite it.
				RPoint[,] originOfModuleTest        = new RPoint[modulesMidLine, 2];
				RPoint[,] originOfModuleTest1       = new RPoint[modulesMidLine, 2]; // This matrix contains the points of intersection of the lines drawn to calculated points of
				double acum1                        = 0;
				double acum0                        = 0;
				for (int i1=0; i1<modulesMidLine; i1++)
				{
					if (i1==0)
					{
						acum1                             = adjacentLength1*1.5;
						acum0                             = adjacentLength0*1.5;
					}
					else
					{
						acum1+=adjacentLength1;
						acum0+=adjacentLength0;
					}
					originOfModuleTest[i1, 0]=shortFinderLine.getPointInSegment(acum1);
					originOfModuleTest[i1, 1]=mbound1LongLine.getPointInSegment(acum1);
					originOfModuleTest1[i1, 0]=longFinderLine.getPointInSegment(acum0);
					originOfModuleTest1[i1, 1]=mbound1ShortLine.getPointInSegment(acum0);

				}

				Vector intersSites                  = new Vector();
				// The matrix has one extra row and column on each side, and these are set rather
				// than sampled: row 0 and column 0 are 1, and the last row and column alternate 1,
				// 0, starting with 1.
				int[][] bitMatrix                   = MathTools.createArray2D(modulesMidLine+2, modulesMidLine+2);
				for (int i1=0; i1<modulesMidLine+2; i1++)
				{
					bitMatrix[i1][0]                  = 1;
					bitMatrix[0][i1]                  = 1;
					bitMatrix[modulesMidLine+1][i1]   = i1%2==0?1:0;
					bitMatrix[i1][modulesMidLine+1]   = i1%2==0?1:0;
				}

				// Each module is read where a line from one family crosses a line from the other;
				// filling rows from the last down only affects the order of intersSites.
				for (int j=modulesMidLine-1; j>=0; j--)
				{
					Line line1                        = Line.createLine(originOfModuleTest[j,0],originOfModuleTest[j,1]);
					for (int k=0; k<modulesMidLine; k++)
					{
						Line line0                      = Line.createLine(originOfModuleTest1[k,0],originOfModuleTest1[k,1]);
						RPoint intersector              = line1.getIntersect(line0); // Edges intersection because the bound lines. First intersax is reversed because the order of directions of the lines
						// A crossing outside the image reads as 0 through pixelIsBlack.
						if (pixelIsBlack(intersector)) bitMatrix[j+1][k+1]=1;
						else bitMatrix[j+1][k+1]        = 0;
						intersSites.add(intersector);
					}
				}
				if (this.debug) debugMatrix(bitMatrix);
				if (debug)DebugFrame.defaultInstance.show(rimage, intersSites, "Sample grid");

				// A new origin region starts a new symbol, so all tables from an earlier candidate
				// are cleared before this bitmap is stored.
				if (regionX==0 && regionY==0) {regionsBitmaps.Clear(); regions.Clear(); finderLines1.Clear(); finderLines2.Clear(); sortedRegions.Clear();}
				// Keyed as x-y, the form that checkProcessedRegions and addRegion use.
				regionsBitmaps.Add(""+regionX+"-"+regionY, bitMatrix);

				// Each valley line is cut at the perpendicular raised at the far end of the other
				// finder line, so it spans about that finder line's length.
				llongValleyLine                     = Line.createLine(new RPoint(llongValleyLine.x1, llongValleyLine.y1), 
					shortFinderLine.getPerp(new RPoint(shortFinderLine.x2, shortFinderLine.y2), 100).getIntersect(llongValleyLine));
				lshortValleyLine                    = Line.createLine(new RPoint(lshortValleyLine.x1, lshortValleyLine.y1), 
					longFinderLine.getPerp(new RPoint(longFinderLine.x2, longFinderLine.y2), 100).getIntersect(lshortValleyLine));
				// Add new regions to test
				addRegion(Line.createLine(new RPoint(llongValleyLine.x1, llongValleyLine.y1), 
					new RPoint(longFinderLine.x2, longFinderLine.y2)), 
					llongValleyLine, 
					regionX+1, regionY);
				// The region at x+1 takes the part of the long finder line past the valley as its
				// long line and the long-side valley line as its short one; the region at y+1 is
				// built the same way on the short side.
				addRegion(lshortValleyLine, 
					Line.createLine(new RPoint(lshortValleyLine.x1, lshortValleyLine.y1), new RPoint(shortFinderLine.x2, shortFinderLine.y2)), 
					regionX, regionY+1);
				RPoint regionCorner                 = lshortValleyLine.getIntersect(llongValleyLine);
				// The diagonal region uses the crossing of the two valley lines as its corner and
				// the rest of each valley line as its finder lines.
				addRegion(Line.createLine(regionCorner, lshortValleyLine.getEndPoint()), Line.createLine(regionCorner, llongValleyLine.getEndPoint()), regionX+1, regionY+1);

				// Only the origin drains the queue and assembles the grid; a neighbour stops after
				// its first accepted peak.
				if (regionX==0 && regionY==0)
				{
					try{
						readQueuedRegions();
					}catch(SELTANIA.Vision.Barcode.Datamatrix.RegionTooLargeException r)
					{
						r.ToString();
						// An oversized neighbour rejects this peak, and the search resumes from
						// its valley.
						continue;
					}
					int[][][] mregions                  = checkProcessedRegions();
					// An incomplete grid, or one with no matching configuration, lets the next
					// peak be tried.
					if (mregions!=null) return mregions;
				}
				else break;
				} // if modulesMidLine!=
			}
		}
		} // Try other peak

		// No peak and valley pair gave a complete symbol here.
		return null;
	}

	/// <summary>
	/// Ignores a region when either finder line is shorter than minLfinderLength or its name was
	/// already queued, so each x-y name is read at most once per symbol.
	/// </summary>
	private void addRegion(Line longFinderLine, Line shortFinderLine, int regionX, int regionY)
	{
		if (longFinderLine.getLength()<minLfinderLength) return;
		if (shortFinderLine.getLength()<minLfinderLength) return;
		string name                                      = ""+regionX+"-"+regionY;
		if (debug) System.Console.WriteLine ("add region "+name);
		if (regions.ContainsKey(name)) return;
		if (debug) DebugFrame.defaultInstance.show(rimage, new Line[]{longFinderLine, shortFinderLine}, "new L");
		regions.Add(name, new int[]{regionX, regionY});
		finderLines1.Add(name, longFinderLine);
		finderLines2.Add(name, shortFinderLine);
		sortedRegions.Add(name);
	}



	/// <summary>
	/// Prints the matrix with X for each nonzero cell and a space for each zero.
	/// </summary>
	private void debugMatrix(int[][] m)
	{
		int mayorx                                    = m.Length;
		int mayory                                    = m[0].Length;
		string chain                                  = "";
		System.Console.WriteLine(chain);
		System.Console.WriteLine(chain);
		System.Console.WriteLine(chain);
		for(int y=0;y<mayory;y++)
		{
		chain                                         = "";
		for(int x=0;x<mayorx;x++)
		{
			if (m[y][x]!=0) chain+="X";else chain+=" ";
		}
		System.Console.WriteLine(chain);
		}
		System.Console.WriteLine("");
		System.Console.WriteLine("");
	}



	/// <summary>
	/// class members
	/// </summary>
	private System.Collections.Hashtable regions  =new System.Collections.Hashtable();
	/// <summary>
	/// Bitmap of each read region keyed by x-y; regions above maps the same names to their
	/// coordinates and is also the set of names already queued.
	/// </summary>
	private System.Collections.Hashtable regionsBitmaps  =new System.Collections.Hashtable();
	/// <summary>
	/// Names waiting to be read, in the order addRegion queued them.
	/// </summary>
	private Vector sortedRegions                  =new Vector();
	/// <summary>
	/// Long and short finder lines for each queued name; readQueuedRegions removes them once the
	/// region is read.
	/// </summary>
	private System.Collections.Hashtable finderLines1  =new System.Collections.Hashtable();
	private System.Collections.Hashtable finderLines2 =new System.Collections.Hashtable();

	private bool debug                            = SystemProperties.getDebug(); 
	/// <summary>
	/// Empty means no restriction; otherwise it is the x-y name of the one region whose readRegion
	/// call prints debug output.
	/// </summary>
	private string debugTarget                    = SystemProperties.getProperty("com.lanviren.vision.debugtarget","");
	/// <summary>
	/// Binarized image from the current read call.
	/// </summary>
	private RImage rimage                         =null;
	/// <summary>
	/// Module count of the origin region; every neighbour must match it.
	/// </summary>
	private int modulesRegion                     =0;
	/// <summary>
	/// Grid size written by checkProcessedRegions and passed to the decoder by read.
	/// </summary>
	private int regionsCountX                     =0;
	private int regionsCountY                     =0;
	/// <summary>
	/// A finder line shorter than this keeps addRegion from queuing the region.
	/// </summary>
	private int minLfinderLength                  =18;
	/// <summary>
	/// Row index into DatamatrixDecoder.configuration chosen by checkProcessedRegions, or -1 when
	/// no row matched.
	/// </summary>
	private int configuration                     =-1;
}
}
