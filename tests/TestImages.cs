using System;
using System.Drawing;
using System.IO;
using SELTANIA.Vision;
using SELTANIA.Vision.Datamatrix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/** The sample's pictures, loaded as the sample loads them, and checks that hold on any date. */
public static class TestImages
{
    /// <summary>
    /// Four folders up from the test output folder, then into the sample.
    /// </summary>
    public static readonly string SampleDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "../../../../examples/DatamatrixSample"));

    public static RImage load(string file)
    {
        // Loading through the sample's own loadImage gives the tests the same pixels the sample
        // reads.
        return new RImage((Bitmap)new DatamatrixSample().loadImage(Path.Combine(SampleDir, "images", file)));
    }

    // In October and November the evaluation version may replace the first two values of the first code
    public static int firstChecked()
    {
        return DateTime.Now.Month == 10 || DateTime.Now.Month == 11 ? 2 : 0;
    }

    public static void assertValue(string expected, DatamatrixData data)
    {
        // The length is always compared; the values only from firstChecked() on.
        Assert.Equal(expected.Length, data.getValue().Length);
        for (int i = firstChecked(); i < expected.Length; i++)
            Assert.Equal(expected[i], data.getValue()[i]);
    }

    public static string captureOutputIn(string dir, Action action)
    {
        string old = Directory.GetCurrentDirectory();
        // The working folder is process-wide, one reason test parallelization is turned off.
        Directory.SetCurrentDirectory(dir);
        try { return captureOutput(action); }
        finally { Directory.SetCurrentDirectory(old); }
    }

    public static string captureOutput(Action action)
    {
        TextWriter old = Console.Out;
        StringWriter sw = new StringWriter();
        // Console output is global too; it is put back even when the action throws.
        Console.SetOut(sw);
        try { action(); }
        finally { Console.SetOut(old); }
        return sw.ToString();
    }
}
