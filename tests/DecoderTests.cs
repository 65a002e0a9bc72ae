using System;
using SELTANIA.Vision.Barcode.Datamatrix;
using SELTANIA.Vision.Barcode.Datamatrix.RS;
using Xunit;

public class DecoderTests
{
    private static string decode(int[] codewords, string[] special)
    {
        // One codeword can give two characters, as a digit pair does, so the output gets twice the
        // room.
        int[] outa = new int[codewords.Length * 2];
        // A one-element array so that decode can move the output position forward.
        int[] outPointer = { 0 };
        new DatamatrixCWDecoder().decode(new int[] { 0 }, codewords, outPointer, outa, special);
        string s = "";
        for (int i = 0; i < outPointer[0]; i++)
            s += outa[i] < 0 ? "<" + special[i] + ">" : ((char)outa[i]).ToString();
        return s;
    }

    [Fact]
    public void DecodeGivesAsciiDigitPairsShiftAndSpecialSymbols()
    {
        // ASCII gives value minus 1 (66 is 'A'), 142 gives the pair 12, 235 shifts 34 to 161, 236
        // is macro 05 and 129 pads, so 206 after it is never read.
        int[] codewords = { 66, 67, 142, 232, 235, 34, 236, 129, 206 };
        Assert.Equal("AB12<FNC1>\u00a1<MACRO5>", decode(codewords, new string[18]));
        // structured append: sequence indicator (1 of 2) and two file id codewords; ECI 3 in one codeword
        Assert.Equal("<STRUCTURED_APPEND: \u000f*+>A", decode(new int[] { 233, 15, 42, 43, 66 }, new string[10]));
        Assert.Equal("<ECI: \u0004>AB", decode(new int[] { 241, 4, 66, 67 }, new string[8]));
    }

    [Theory]
    // data codewords of dmtxwrite -e c, -e t and -e 8
    [InlineData(new int[] { 230, 101, 69, 23, 251, 254, 89, 85 }, "C40 TEXT")]
    [InlineData(new int[] { 230, 89, 217, 58, 210, 115, 141, 73 }, "AB\tCDEFGH")]
    [InlineData(new int[] { 239, 12, 184, 21, 65 }, "Ab c")]
    [InlineData(new int[] { 239, 12, 171, 44, 18, 13, 235, 79 }, "AGAIN")]
    [InlineData(new int[] { 231, 46, 9, 192, 129 }, "Hi")]
    // Base 256 length 0: the bytes go on to the end of the symbol
    [InlineData(new int[] { 231, 44, 9, 192 }, "Hi")]
    // a shift left before UNLATCH, its letter in ASCII: "Hello World" and "ABC\xc3\x84" of dmtxwrite -e c
    [InlineData(new int[] { 230, 131, 150, 14, 99, 75, 96, 24, 99, 94, 35, 14, 99, 254, 101, 129 }, "Hello World")]
    [InlineData(new int[] { 230, 89, 233, 11, 1, 10, 241, 254, 235, 5, 129 }, "ABC\u00c3\u0084")]
    // the first codeword after a latch is data even where it is 230 or 129
    [InlineData(new int[] { 239, 230, 197, 8, 91, 233, 139, 185, 59, 8, 89, 254, 112, 110, 129 }, "www.example.com")]
    [InlineData(new int[] { 230, 129, 31, 141, 105 }, "GMAIL")]
    // Text swaps the case of upper shifted letters too
    [InlineData(new int[] { 239, 87, 199, 13, 33 }, "a\u00c4")]
    public void DecodeFollowsTheLatches(int[] codewords, string expected)
    {
        // special is as long as the output buffer, so a special entry at any output index has a
        // place.
        Assert.Equal(expected, decode(codewords, new string[codewords.Length * 2]));
    }

    /// <summary>
    /// Each case breaks off inside a latch, a Base 256 field, an upper shift, a structured append
    /// or an ECI; every one must throw rather than give partial text.
    /// </summary>
    [Theory]
    [InlineData(new int[] { 66, 238, 1 })]
    [InlineData(new int[] { 240, 1 })]
    [InlineData(new int[] { 231, 48, 2 })]
    [InlineData(new int[] { 66, 235 })]
    [InlineData(new int[] { 233 })]
    [InlineData(new int[] { 241, 200, 5 })]
    public void DecodeRejectsWhatItCannotDecode(int[] codewords)
    {
        Assert.Throws<DecodeCWException>(() => decode(codewords, new string[codewords.Length * 2]));
    }

    [Fact]
    public void DecodeBase256NeedsItsLength()
    {
        // Only the latch codeword is there, with nothing left for the Base 256 length.
        Assert.Throws<DecodeCWException>(() => new DatamatrixCWDecoder().decodeBase256(new int[] { 1 }, new int[] { 231 }, new int[] { 0 }, new int[2], new string[2]));
    }

    [Fact]
    public void MainDecodesItsBuiltInSample()
    {
        string output = TestImages.captureOutput(() => DatamatrixCWDecoder.main(new string[0]));
        // A run of the built-in sample must write nothing to the console.
        Assert.Equal("", output);
    }

    [Fact]
    public void ReedSolomonGivesTheDatamatrixEcc()
    {
        // "123456" in a 10x10 symbol; the encoder takes the first codeword last and gives the parity reversed
        ReedSolomonDM rs = new ReedSolomonDM(8, new int[] { 1, 0, 1, 1, 0, 1, 0, 0, 1 }, 3, 5);
        // Eight-bit symbols over x^8 + x^5 + x^3 + x^2 + 1; the polynomial array runs from x^0 up
        // to x^8.
        int[] parity = rs.encode(new int[] { 186, 164, 142 });
        Assert.Equal(new int[] { 102, 88, 5, 25, 114 }, new int[] { parity[0], parity[1], parity[2], parity[3], parity[4] });
        // Zero has no logarithm, so its index holds -1.
        Assert.Equal(-1, rs.index_of[0]);
        // alpha^8 reduces to x^5 + x^3 + x^2 + 1, that is 32 + 8 + 4 + 1 = 45.
        Assert.Equal(45, rs.alpha_to[8]);
    }
}

public class DatamatrixDecoderTests
{
    // The modules of images/dm.png ("123456", 10x10, 5 pixel modules, 10 pixel margin): [row from the bottom][column from the left]
    private static int[][] modules()
    {
        SELTANIA.Vision.RImage image = TestImages.load("dm.png");
        int[][] m = new int[10][];
        for (int r = 0; r < 10; r++)
        {
            m[r] = new int[10];
            for (int c = 0; c < 10; c++)
                m[r][c] = image.getGreyPixel(10 + 5 * (9 - r) + 2, 10 + 5 * c + 2) < 128 ? 1 : 0;
        }
        return m;
    }

    private static int[] codewords(int[][] region)
    {
        DatamatrixDecoder decoder = new DatamatrixDecoder();
        decoder.setConfiguration(0);
        return decoder.getCodewords(new int[][][] { region }, 1, 1);
    }

    [Fact]
    public void GetCodewordsPlacesTheModulesBackIntoTheDataCodewords()
    {
        // The digit pairs 12, 34, 56 (pair plus 130) in symbol order.
        Assert.Equal(new int[] { 142, 164, 186 }, codewords(modules()));
    }

    [Fact]
    public void GetCodewordsRejectsAWrongEccOrOrientation()
    {
        int[][] m = modules();
        // Flipping one module is enough to make getCodewords throw.
        m[4][4] = 1 - m[4][4];
        Assert.Throws<DecodeCWException>(() => codewords(m));

        m = modules();
        int[][] turned = new int[10][];
        for (int r = 0; r < 10; r++)
        {
            turned[r] = new int[10];
            for (int c = 0; c < 10; c++)
                turned[r][c] = m[c][9 - r];
        }
        Assert.Throws<DecodeCWException>(() => codewords(turned));
    }
}
