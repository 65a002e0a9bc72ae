/*
 * xUnit checks of recognition steps: binarizing and vectorizing the sample symbol image, finding
 * its L pattern, the area and border filters of PAVectorizer, and the geometry of Line and
 * LineWalker.
 */
using System;
using SELTANIA.Vision;
using SELTANIA.Vision.Barcode.Datamatrix;
using SELTANIA.Vision.Recognition;
using SELTANIA.Vision.Util;
using Xunit;

public class FinderTests
{
    [Fact]
    public void LFinderGivesTheLOfASymbolCornerFirst()
    {
        RImage bw = ImageTools.toBackWhite(TestImages.load("dm.png"));
        Vector objects = new PAVectorizer().vectorize(bw, false, false).getObjects();
        Assert.Equal(1, objects.size());
        ImageObject obj = (ImageObject)objects.elementAt(0);
        // A 10-pixel margin plus 10 modules of 5 pixels gives 10..59 on both axes.
        Assert.Equal(new int[] { 10, 10, 59, 59 }, new int[] { obj.minX, obj.minY, obj.maxX, obj.maxY });

        Line[] l = (Line[])new LFinder().findLPattern(obj, bw).elementAt(0);
        // the solid bottom and left edges, both from the bottom-left corner
        Assert.Equal("(10, 59) - (59, 59)", l[0].ToString());
        Assert.Equal("(10, 59) - (10, 10)", l[1].ToString());
    }

    [Fact]
    public void VectorizeFindsTheObjectsOfTheColourAndPlaceItIsAskedFor()
    {
        RImage image = new RImage(40, 30);
        for (int row = 0; row < 10; row++)
            for (int col = 0; col < 10; col++)
            {
                image.setPixel(row + 10, col + 10, RImage.FOREGROUND); // inside
                image.setPixel(row, col + 25, RImage.FOREGROUND);      // on the border
                image.setPixel(row + 15, Math.Min(col + 30, 38), RImage.FOREGROUND); // one pixel short of the right border
            }
        PAVectorizer v = new PAVectorizer();
        // Areas 100, 100 and 90 all reach the default minimum of 60. Only the square at rows 0..9
        // touches the border, so keeping border objects adds it.
        Assert.Equal(2, v.vectorize(image, false, false).getObjects().size());
        Assert.Equal(3, v.vectorize(image, false, true).getObjects().size());
        // the background is one object that touches the border
        Assert.Equal(0, v.vectorize(image, true, false).getObjects().size());
        // Its 1200 - 290 = 910 pixels form one object around the three squares.
        Assert.Equal(1, v.vectorize(image, true, true).getObjects().size());
    }

    [Fact]
    public void LinesAreTakenAsInfiniteAndPointsAreNotClamped()
    {
        Line a = Line.createLine(new RPoint(0, 0), new RPoint(10, 0));
        Line b = Line.createLine(new RPoint(20, 5), new RPoint(20, 10));
        // b covers y 5..10 only, yet the lines meet at (20, 0) because both count as infinite.
        RPoint p = a.getIntersect(b);
        Assert.Equal(20, p.x, 6);
        Assert.Equal(0, p.y, 6);
        Assert.Null(a.getIntersect(Line.createLine(new RPoint(0, 1), new RPoint(5, 1))));
        // 15 is past a's length of 10.
        Assert.Equal(15, a.getPointInSegment(15).x, 6);
        Assert.Equal(90, b.getAngle(), 6);
        Assert.Equal(-90, Line.createLine(new RPoint(0, 0), new RPoint(0, -3)).getAngle(), 6);
        // a runs along +x, so the perpendicular of length 3 from (4, 0) ends at (4, 3).
        Line perp = a.getPerp(new RPoint(4, 0), 3);
        Assert.Equal(3, perp.getLength(), 6);
        Assert.Equal(4, perp.x2, 6);
    }

    [Fact]
    public void LineWalkerGivesTheStartFirstAndAsManyStepsAsTheLineHasPixels()
    {
        // Length 3: counts 0..3 give y 3..6, then count 4 > 3 returns null.
        LineWalker w = LineWalker.Create(Line.createLine(new RPoint(2, 3), new RPoint(2, 6)));
        double[] ys = { 3, 4, 5, 6 };
        foreach (double y in ys)
            Assert.Equal(y, w.getNextPoint().y, 6);
        Assert.Null(w.getNextPoint());

        // Length 2 with step 1.5: counts 0, 1 and 2 give x 0, 1.5 and 3, past the end; then count
        // 3 > 2 stops the walk.
        w = LineWalker.Create(Line.createLine(new RPoint(0, 0), new RPoint(2, 0)), 1.5);
        Assert.Equal(0, w.getNextPoint().x, 6);
        Assert.Equal(1.5, w.getNextPoint().x, 6);
        Assert.Equal(3, w.getNextPoint().x, 6);
        Assert.Null(w.getNextPoint());
    }
}
