/*
 * Scans a fixed list of image files for Datamatrix barcodes and prints each result with start and
 * end times. Main registers the command-line args and calls runTests. runTests sets the area
 * limits once, then calls scanImage for each file. scanImage loads the file through loadImage,
 * which redraws it into a new 24-bit RGB bitmap, wraps that bitmap in an RImage and reads it. A
 * failure on one file is caught in runTests, so the remaining files are still scanned.
 */
using System;
using System.Drawing;
using SELTANIA.Vision.Util;
using SELTANIA.Vision;
using SELTANIA.Vision.Datamatrix;

public class DatamatrixSample {
    private String[] testSet = { "dm.png", "dm2.png", "dm3.png", "dm4.png", "dm5.png", "dm6.png", "d1.png", "d2.png", "d3.png", "d4.png", "d5.png", "i7.png", "i6.png" };
    private String dir = "images/";
    [STAThread]
    public static void Main(string[] args)
    {
        SystemProperties.registerAppArgs(args);
        DatamatrixSample dm = new DatamatrixSample();
        try {
              dm.runTests();
	  } catch (Exception ex) {
		System.Console.WriteLine(ex.Message);
		System.Console.WriteLine(ex.StackTrace);
	  }
    }

    public void runTests() {
              // Both limits are stored as strings in the shared property store before any reader
              // is created.
              SystemProperties.setProperty("minArea", "60");
        SystemProperties.setProperty("maxArea", "90000");
	// Each file gets its own try block, so an exception is printed and the loop moves on to the
	// next file.
	for (int i = 0; i < testSet.GetLength(0); i++) {
          try {
                Console.WriteLine();
		Console.WriteLine("---  ---------------------------");
		Console.WriteLine("Scanning File: " + testSet[i]);
		Console.WriteLine();
		scanImage(testSet[i]);
		Console.WriteLine("------------------------------");
	  } catch (Exception ex) {
		System.Console.WriteLine(ex.Message);
		System.Console.WriteLine(ex.StackTrace);
	  }
        }
    }

    public void scanImage(String file) {
        Bitmap image = (Bitmap)loadImage(dir + file);
        DatamatrixReader reader = new DatamatrixReader();
        Console.WriteLine("Start " + DateTime.Now);
	RImage rImage = new RImage(image);
        DatamatrixData[] data = reader.read(rImage);
	rImage = null;
	// The bitmap is disposed only after read has returned its results.
	image.Dispose();
	image = null;
        Console.WriteLine("End " + DateTime.Now);
        // An empty result prints this marker, and the loop below then prints nothing.
        if (data.GetLength(0) == 0) Console.WriteLine("*** NO BARCODE FOUND ***");
        for (int i = 0; i < data.GetLength(0); i++) Console.WriteLine("Barcode  found " + data[i].toString());
    }

   public Image loadImage(String f)
   {
 	Image myBitmap;
        myBitmap = Image.FromFile(f);
         // This is a big hack. For reasons that I cannot determine, the C# map call malfunctions ***
         // unless the bitmap is on my new bitmap
        Bitmap sb = new Bitmap(myBitmap.Width, myBitmap.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        Graphics g = Graphics.FromImage(sb);
	g.DrawImage(myBitmap, 0, 0, myBitmap.Width, myBitmap.Height);
	g.Dispose();
	myBitmap.Dispose();
        return sb;
      }
}
