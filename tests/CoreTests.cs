/*
 * xUnit checks of the progress monitor, of the pixel access and neighbourhood rules of RImage, and
 * of matrix inversion in RMatrix; each test builds its input in memory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using SELTANIA.Vision;
using SELTANIA.Vision.Barcode;
using SELTANIA.Vision.Progress.core;
using SELTANIA.Vision.Recognition;
using Xunit;

public class CoreTests
{
    /// <summary>
    /// Records every reported percent in order so the test can compare the whole sequence.
    /// </summary>
    private class Listener : IProgressListener
    {
        public List<double> percents = new List<double>();

        public void onProgress(double percent, string message)
        {
            percents.Add(percent);
        }
    }

    [Fact]
    public void ProgressMonitorReportsTheOverallPercentOfItsSubProcesses()
    {
        Listener listener = new Listener();
        ProgressMonitor monitor = new ProgressMonitor(listener, 4);
        for (int i = 0; i < 4; i++)
        {
            monitor.startSubProcess(10);
            monitor.endSubProcess();
        }
        // Each start reports the total reached so far and each end adds 100 / 4 = 25, giving
        // repeated pairs such as 25, 25.
        Assert.Equal(new double[] { 0, 25, 25, 50, 50, 75, 75, 100 }, listener.percents.ToArray());
    }

    [Fact]
    public void RImageReadsThePixelsChannelsAndGreyOfABitmap()
    {
        Bitmap bmp = new Bitmap(4, 3, PixelFormat.Format24bppRgb);
        bmp.SetPixel(2, 1, Color.FromArgb(200, 100, 30));
        RImage image = new RImage(bmp);
        // SetPixel takes x then y, while getPixel takes row then column; 0xC8641E packs 200, 100
        // and 30 as red, green and blue.
        Assert.Equal(0xC8641E, image.getPixel(1, 2));
        Assert.Equal(200, image.getRPixel(1, 2));
        Assert.Equal(100, image.getGPixel(1, 2));
        Assert.Equal(30, image.getBPixel(1, 2));
        // 110 is the channel mean here: (200 + 100 + 30) / 3.
        Assert.Equal(110, image.getGreyPixel(1, 2));
        Assert.Equal(0xC8641E, image.getCopy().getPixel(1, 2));
        image.setGPixel(1, 2, 0);
        Assert.Equal(0xC8001E, image.getPixel(1, 2));
    }

    [Fact]
    public void RImageNeighboursStopAtTheBorderAndThePerimeterTouchesTheBackground()
    {
        RImage image = new RImage(5, 5);
        for (int row = 1; row < 4; row++)
            for (int col = 1; col < 4; col++)
                image.setPixel(row, col, RImage.FOREGROUND);
        Assert.True(image.isInPerimeter4(new RPoint(1, 2)));
        // (1, 2) is column 1 on the block's left edge beside background, while (2, 2) is the
        // centre, surrounded by foreground.
        Assert.False(image.isInPerimeter4(new RPoint(2, 2)));
        Assert.Null(image.getNeightbour(new RPoint(0, 0), 5));
        RPoint n = image.getNeightbour(new RPoint(2, 2), 2);
        Assert.Equal(new double[] { 3, 3 }, new double[] { n.x, n.y });
        image.initializeVisited();
        image.setVisited(n);
        Assert.True(image.getVisited(3, 3));
        Assert.False(image.getVisited(2, 3));
    }

    [Fact]
    public void RMatrixInvertsAMatrixWhosePivotIsZero()
    {
        // The zero at [0, 0] forces the inversion to find another pivot row; the product is then
        // checked against the identity to 9 places.
        RMatrix m = new RMatrix(new double[,] { { 0, 2, 0 }, { 1, 0, 0 }, { 0, 0, 4 } }, 3, 3);
        RMatrix product = m.mult(m.invert());
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                Assert.Equal(i == j ? 1 : 0, product.getValue(i, j), 9);
    }
}
