/*
 * Exercises DatamatrixReader on the sample's pictures: each test loads a picture through
 * TestImages.load, decodes it with read, and checks how many codes come back, their values and the
 * x and y of each symbol's corner. Some tests change process-wide settings through
 * SystemProperties and put the defaults back in finally blocks, which relies on the assembly
 * turning off parallel test runs. Console output is captured to check the banner, the debug dump
 * and the result main prints.
 */
using System;
using System.IO;
using SELTANIA.Vision;
using SELTANIA.Vision.Datamatrix;
using SELTANIA.Vision.Util;
using Xunit;

public class ReaderTests
{
    /// <summary>
    /// Builds a fresh reader for each call and returns every code it finds in the picture.
    /// </summary>
    private static DatamatrixData[] read(string file)
    {
        return new DatamatrixReader().read(TestImages.load(file));
    }

    [Fact]
    public void ReadDecodesTheCodeOfAPictureOnceWithItsLCorner()
    {
        DatamatrixData[] data = null;
        // data is assigned inside the lambda so that the decoded codes and the console text of the
        // same call can both be checked.
        string output = TestImages.captureOutput(() => data = read("dm.png"));
        Assert.Contains("SELTANIA Datamatrix Vision evaluation version", output);
        Assert.Single(data);
        TestImages.assertValue("123456", data[0]);
        Assert.Equal(10, data[0].getX());
        Assert.Equal(59, data[0].getY());
    }

    [Fact]
    public void ReadDecodesASymbolOfSeveralDataRegions()
    {
        TestImages.assertValue("A multi-region symbol: 32x32 modules, four data regions.", read("dm4.png")[0]);
    }

    [Theory]
    [InlineData("dm5.png", "Turned 90 degrees", 10, 10)]
    [InlineData("dm6.png", "Turned 180 degrees", 99, 10)]
    [InlineData("d1.png", "Turned 270 degrees", 99, 99)]
    public void ReadDecodesTurnedSymbolsFromTheirCorner(string file, string value, int x, int y)
    {
        DatamatrixData[] data = read(file);
        Assert.Single(data);
        TestImages.assertValue(value, data[0]);
        Assert.Equal(x, data[0].getX());
        Assert.Equal(y, data[0].getY());
    }

    [Fact]
    public void ReadFindsEveryCodeOfAPicture()
    {
        DatamatrixData[] data = read("d2.png");
        Assert.Equal(2, data.Length);
        TestImages.assertValue("Right code, 2 in 1", data[0]);
        Assert.Equal(new int[] { 100, 99 }, new int[] { data[0].getX(), data[0].getY() });
        // Only the first code's leading values may vary by month, so the second code is compared
        // whole, each value cast to a char.
        Assert.Equal("Left code", new string(Array.ConvertAll(data[1].getValue(), v => (char)v)));
        Assert.Equal(new int[] { 10, 89 }, new int[] { data[1].getX(), data[1].getY() });
    }

    [Fact]
    public void ReadGivesAnEmptyArrayWhereThereIsNoCode()
    {
        Assert.Empty(read("d3.png"));
    }

    [Fact]
    public void ObjectsOutsideMinAreaToMaxAreaAreNotSearched()
    {
        // Settings are process-wide, so each is put back in finally to the value the other tests
        // expect, 90000 and 60. Failing both ways shows that the symbol in dm.png is searched only
        // while its area lies between 500 and 5000.
        SystemProperties.setProperty("maxArea", "500");
        try { Assert.Empty(read("dm.png")); }
        finally { SystemProperties.setProperty("maxArea", "90000"); }
        SystemProperties.setProperty("minArea", "5000");
        try { Assert.Empty(read("dm.png")); }
        finally { SystemProperties.setProperty("minArea", "60"); }
    }

    [Fact]
    public void DebugPrintsTheSampledModules()
    {
        SystemProperties.setProperty("debug", "1");
        // a debug target that no region has keeps the windows closed
        SystemProperties.setProperty("com.lanviren.vision.debugtarget", "9-9");
        string output;
        try { output = TestImages.captureOutput(() => read("dm.png")); }
        finally
        {
            SystemProperties.setProperty("debug", "0");
            SystemProperties.setProperty("com.lanviren.vision.debugtarget", "");
        }
        // The dump reports 8 modules and prints at least one row of ten X on a line of its own.
        Assert.Contains("Number of modules 8", output);
        Assert.Contains(Environment.NewLine + "XXXXXXXXXX" + Environment.NewLine, output);
    }

    [Fact]
    public void MainReadsItsFixedFileFromTheWorkingFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "seltania-main-test");
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(TestImages.SampleDir, "images", "dm2.png"), Path.Combine(dir, "c:\\a\\dmg30.png"), true);
        // main gets no arguments, so it must find its picture by itself; captureOutputIn runs it
        // with dir as the working folder and restores the old folder afterwards.
        string output = TestImages.captureOutputIn(dir, () => DatamatrixReader.main(new string[0]));
        Assert.Contains("Found Value (int): ", output);
        // The first two characters are left out because the evaluation version may replace them in
        // October and November.
        Assert.Contains("llo World\n", output);
    }
}
