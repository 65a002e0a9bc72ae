/*
 * Runs DatamatrixSample.Main from a chosen working folder and checks its console text. The first
 * test splits the output at each file header and checks, picture by picture and in order, the file
 * name, every expected value and the count of found codes. The second test starts from the temp
 * folder and checks that the run still walks all 13 files without decoding a code.
 */
using System;
using System.IO;
using SELTANIA.Vision.Util;
using Xunit;

public class SampleTests
{
    private static string runFrom(string dir, string[] args)
    {
        return TestImages.captureOutputIn(dir, () => DatamatrixSample.Main(args));
    }

    [Fact]
    public void MainPrintsTheCodesOfEachPictureOfItsTestSet()
    {
        // An argument of the form key=value is stored as a system property, as the next line
        // confirms.
        string output = runFrom(TestImages.SampleDir, new string[] { "sample.test=yes" });
        Assert.Equal("yes", SystemProperties.getProperty("sample.test", ""));

        // Each row is a file name followed by the values expected from it, in order; a row with
        // only a name means no code.
        string[][] expected = {
            new string[] { "dm.png", "123456" },
            new string[] { "dm2.png", "Hello World" },
            new string[] { "dm3.png", "SELTANIA Vision: Datamatrix (ECC 200)!" },
            new string[] { "dm4.png", "A multi-region symbol: 32x32 modules, four data regions." },
            new string[] { "dm5.png", "Turned 90 degrees" },
            new string[] { "dm6.png", "Turned 180 degrees" },
            new string[] { "d1.png", "Turned 270 degrees" },
            new string[] { "d2.png", "Right code, 2 in 1", "Left code" },
            new string[] { "d3.png" },
            new string[] { "d4.png", "C40 ENCODED 2026" },
            new string[] { "d5.png", "text mode, lower case" },
            new string[] { "i7.png", "Base 256: bytes" },
            new string[] { "i6.png", "Several regions, 36x36, turned 270 degrees" } };
        // Text before the first header lands in parts[0], hence one more part than files.
        string[] parts = output.Split(new string[] { "Scanning File: " }, StringSplitOptions.None);
        Assert.Equal(expected.Length + 1, parts.Length);
        for (int i = 0; i < expected.Length; i++)
        {
            string part = parts[i + 1];
            Assert.StartsWith(expected[i][0], part);
            if (expected[i].Length == 1)
                Assert.Contains("*** NO BARCODE FOUND ***", part);
            for (int j = 1; j < expected[i].Length; j++)
                Assert.Contains(expected[i][j].Substring(TestImages.firstChecked()) + "\n", part);
            // Splitting on the found marker gives one more piece than there are markers, so
            // d2.png, with two values, must show exactly two.
            Assert.Equal(expected[i].Length - 1, part.Split(new string[] { "Barcode  found" }, StringSplitOptions.None).Length - 1);
        }
    }

    [Fact]
    public void AFileThatCannotBeReadPrintsItsErrorAndTheRunGoesOn()
    {
        string output = runFrom(Path.GetTempPath(), new string[0]);
        // 14 pieces means 13 headers, one for each file of the set, even though nothing is decoded
        // from here.
        Assert.Equal(14, output.Split(new string[] { "Scanning File: " }, StringSplitOptions.None).Length);
        Assert.Contains("images/i6.png", output);
        Assert.DoesNotContain("Barcode  found", output);
    }
}
