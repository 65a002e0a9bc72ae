using System;

namespace SELTANIA.Vision.Barcode.Datamatrix
{
    public class DatamatrixCWDecoder
    {
        private static int C40_PAD = 0;

        private static int PAD = 129;
        private static int LATCH_C40 = 230;
        private static int LATCH_ANSI = 238;
        private static int LATCH_EDIFACT = 240;
        private static int LATCH_BASE256 = 231;
        private static int FNC1 = 232;
        private static int STRUCTURED_APPEND = 233;
        private static int READER_PROGRAMMING = 234;
        private static int SHIFT = 235;
        private static int MACRO5 = 236;
        private static int MACRO6 = 237;
        private static int LATCH_TEXT = 239;
        private static int ECI = 241;
        private static int UNLATCH = 254;
        private int currentEncoding = E_ASCII;

        public int encoding = E_ASCII;

        public static int E_ASCII = 0;

        public static int E_C40 = 1;

        public static int E_TEXT = 2;

        public static int E_BASE256 = 3;

        public static int E_NONE = 4;

        public static int E_AUTO = 5;

        private static int[][] C40Codes = new int[256][]
        {
            new int[2] { 0, 0},
            new int[2] { 0, 1 },
            new int[2] { 0, 2 },
            new int[2] { 0, 3 },
            new int[2] { 0, 4 },
            new int[2] { 0, 5 },
            new int[2] { 0, 6 },
            new int[2] { 0, 7 },
            new int[2] { 0, 8 },
            new int[2] { 0, 9 },
            new int[2] { 0, 10 },
            new int[2] { 0, 11 },
            new int[2] { 0, 12 },
            new int[2] { 0, 13 },
            new int[2] { 0, 14 },
            new int[2] { 0, 15 },
            new int[2] { 0, 16 },
            new int[2] { 0, 17 },
            new int[2] { 0, 18 },
            new int[2] { 0, 19 },
            new int[2] { 0, 20 },
            new int[2] { 0, 21 },
            new int[2] { 0, 22 },
            new int[2] { 0, 23 },
            new int[2] { 0, 24 },
            new int[2] { 0, 25 },
            new int[2] { 0, 26 },
            new int[2] { 0, 27 },
            new int[2] { 0, 28 },
            new int[2] { 0, 29 },
            new int[2] { 0, 30 },
            new int[2] { 0, 31 },
            new int[1] { 3 },
            new int[2] { 1, 0 },
            new int[2] { 1, 1 },
            new int[2] { 1, 2 },
            new int[2] { 1, 3 },
            new int[2] { 1, 4 },
            new int[2] { 1, 5 },
            new int[2] { 1, 6 },
            new int[2] { 1, 7 },
            new int[2] { 1, 8 },
            new int[2] { 1, 9 },
            new int[2] { 1, 10 },
            new int[2] { 1, 11 },
            new int[2] { 1, 12 },
            new int[2] { 1, 13 },
            new int[2] { 1, 14 },
            new int[1] { 4 },
            new int[1] { 5 },
            new int[1] { 6 },
            new int[1] { 7 },
            new int[1] { 8 },
            new int[1] { 9 },
            new int[1] { 10 },
            new int[1] { 11 },
            new int[1] { 12 },
            new int[1] { 13 },
            new int[2] { 1, 15 },
            new int[2] { 1, 16 },
            new int[2] { 1, 17 },
            new int[2] { 1, 18 },
            new int[2] { 1, 19 },
            new int[2] { 1, 20 },
            new int[2] { 1, 21 },
            new int[1] { 14 },
            new int[1] { 15 },
            new int[1] { 16 },
            new int[1] { 17 },
            new int[1] { 18 },
            new int[1] { 19 },
            new int[1] { 20 },
            new int[1] { 21 },
            new int[1] { 22 },
            new int[1] { 23 },
            new int[1] { 24 },
            new int[1] { 25 },
            new int[1] { 26 },
            new int[1] { 27 },
            new int[1] { 28 },
            new int[1] { 29 },
            new int[1] { 30 },
            new int[1] { 31 },
            new int[1] { 32 },
            new int[1] { 33 },
            new int[1] { 34 },
            new int[1] { 35 },
            new int[1] { 36 },
            new int[1] { 37 },
            new int[1] { 38 },
            new int[1] { 39 },
            new int[2] { 1, 22 },
            new int[2] { 1, 23 },
            new int[2] { 1, 24 },
            new int[2] { 1, 25 },
            new int[2] { 1, 26 },
            new int[2] { 2, 0 },
            new int[2] { 2, 1 },
            new int[2] { 2, 2 },
            new int[2] { 2, 3 },
            new int[2] { 2, 4 },
            new int[2] { 2, 5 },
            new int[2] { 2, 6 },
            new int[2] { 2, 7 },
            new int[2] { 2, 8 },
            new int[2] { 2, 9 },
            new int[2] { 2, 10 },
            new int[2] { 2, 11 },
            new int[2] { 2, 12 },
            new int[2] { 2, 13 },
            new int[2] { 2, 14 },
            new int[2] { 2, 15 },
            new int[2] { 2, 16 },
            new int[2] { 2, 17 },
            new int[2] { 2, 18 },
            new int[2] { 2, 19 },
            new int[2] { 2, 20 },
            new int[2] { 2, 21 },
            new int[2] { 2, 22 },
            new int[2] { 2, 23 },
            new int[2] { 2, 24 },
            new int[2] { 2, 25 },
            new int[2] { 2, 26 },
            new int[2] { 2, 27 },
            new int[2] { 2, 28 },
            new int[2] { 2, 29 },
            new int[2] { 2, 30 },
            new int[2] { 2, 31 },
            new int[4] { 1, 30, 0, 0 },
            new int[4] { 1, 30, 0, 1 },
            new int[4] { 1, 30, 0, 2 },
            new int[4] { 1, 30, 0, 3 },
            new int[4] { 1, 30, 0, 4 },
            new int[4] { 1, 30, 0, 5 },
            new int[4] { 1, 30, 0, 6 },
            new int[4] { 1, 30, 0, 7 },
            new int[4] { 1, 30, 0, 8 },
            new int[4] { 1, 30, 0, 9 },
            new int[4] { 1, 30, 0, 10 },
            new int[4] { 1, 30, 0, 11 },
            new int[4] { 1, 30, 0, 12 },
            new int[4] { 1, 30, 0, 13 },
            new int[4] { 1, 30, 0, 14 },
            new int[4] { 1, 30, 0, 15 },
            new int[4] { 1, 30, 0, 16 },
            new int[4] { 1, 30, 0, 17 },
            new int[4] { 1, 30, 0, 18 },
            new int[4] { 1, 30, 0, 19 },
            new int[4] { 1, 30, 0, 20 },
            new int[4] { 1, 30, 0, 21 },
            new int[4] { 1, 30, 0, 22 },
            new int[4] { 1, 30, 0, 23 },
            new int[4] { 1, 30, 0, 24 },
            new int[4] { 1, 30, 0, 25 },
            new int[4] { 1, 30, 0, 26 },
            new int[4] { 1, 30, 0, 27 },
            new int[4] { 1, 30, 0, 28 },
            new int[4] { 1, 30, 0, 29 },
            new int[4] { 1, 30, 0, 30 },
            new int[4] { 1, 30, 0, 31 },
            new int[3] { 1, 30, 3 },
            new int[4] { 1, 30, 1, 0 },
            new int[4] { 1, 30, 1, 1 },
            new int[4] { 1, 30, 1, 2 },
            new int[4] { 1, 30, 1, 3 },
            new int[4] { 1, 30, 1, 4 },
            new int[4] { 1, 30, 1, 5 },
            new int[4] { 1, 30, 1, 6 },
            new int[4] { 1, 30, 1, 7 },
            new int[4] { 1, 30, 1, 8 },
            new int[4] { 1, 30, 1, 9 },
            new int[4] { 1, 30, 1, 10 },
            new int[4] { 1, 30, 1, 11 },
            new int[4] { 1, 30, 1, 12 },
            new int[4] { 1, 30, 1, 13 },
            new int[4] { 1, 30, 1, 14 },
            new int[3] { 1, 30, 4 },
            new int[3] { 1, 30, 5 },
            new int[3] { 1, 30, 6 },
            new int[3] { 1, 30, 7 },
            new int[3] { 1, 30, 8 },
            new int[3] { 1, 30, 9 },
            new int[3] { 1, 30, 10 },
            new int[3] { 1, 30, 11 },
            new int[3] { 1, 30, 12 },
            new int[3] { 1, 30, 13 },
            new int[4] { 1, 30, 1, 15 },
            new int[4] { 1, 30, 1, 16 },
            new int[4] { 1, 30, 1, 17 },
            new int[4] { 1, 30, 1, 18 },
            new int[4] { 1, 30, 1, 19 },
            new int[4] { 1, 30, 1, 20 },
            new int[4] { 1, 30, 1, 21 },
            new int[3] { 1, 30, 14 },
            new int[3] { 1, 30, 15 },
            new int[3] { 1, 30, 16 },
            new int[3] { 1, 30, 17 },
            new int[3] { 1, 30, 18 },
            new int[3] { 1, 30, 19 },
            new int[3] { 1, 30, 20 },
            new int[3] { 1, 30, 21 },
            new int[3] { 1, 30, 22 },
            new int[3] { 1, 30, 23 },
            new int[3] { 1, 30, 24 },
            new int[3] { 1, 30, 25 },
            new int[3] { 1, 30, 26 },
            new int[3] { 1, 30, 27 },
            new int[3] { 1, 30, 28 },
            new int[3] { 1, 30, 29 },
            new int[3] { 1, 30, 30 },
            new int[3] { 1, 30, 31 },
            new int[3] { 1, 30, 32 },
            new int[3] { 1, 30, 33 },
            new int[3] { 1, 30, 34 },
            new int[3] { 1, 30, 35 },
            new int[3] { 1, 30, 36 },
            new int[3] { 1, 30, 37 },
            new int[3] { 1, 30, 38 },
            new int[3] { 1, 30, 39 },
            new int[4] { 1, 30, 1, 22 },
            new int[4] { 1, 30, 1, 23 },
            new int[4] { 1, 30, 1, 24 },
            new int[4] { 1, 30, 1, 25 },
            new int[4] { 1, 30, 1, 26 },
            new int[4] { 1, 30, 2, 0 },
            new int[4] { 1, 30, 2, 1 },
            new int[4] { 1, 30, 2, 2 },
            new int[4] { 1, 30, 2, 3 },
            new int[4] { 1, 30, 2, 4 },
            new int[4] { 1, 30, 2, 5 },
            new int[4] { 1, 30, 2, 6 },
            new int[4] { 1, 30, 2, 7 },
            new int[4] { 1, 30, 2, 8 },
            new int[4] { 1, 30, 2, 9 },
            new int[4] { 1, 30, 2, 10 },
            new int[4] { 1, 30, 2, 11 },
            new int[4] { 1, 30, 2, 12 },
            new int[4] { 1, 30, 2, 13 },
            new int[4] { 1, 30, 2, 14 },
            new int[4] { 1, 30, 2, 15 },
            new int[4] { 1, 30, 2, 16 },
            new int[4] { 1, 30, 2, 17 },
            new int[4] { 1, 30, 2, 18 },
            new int[4] { 1, 30, 2, 19 },
            new int[4] { 1, 30, 2, 20 },
            new int[4] { 1, 30, 2, 21 },
            new int[4] { 1, 30, 2, 22 },
            new int[4] { 1, 30, 2, 23 },
            new int[4] { 1, 30, 2, 24 },
            new int[4] { 1, 30, 2, 25 },
            new int[4] { 1, 30, 2, 26 },
            new int[4] { 1, 30, 2, 27 },
            new int[4] { 1, 30, 2, 28 },
            new int[4] { 1, 30, 2, 29 },
            new int[4] { 1, 30, 2, 30 },
            new int[4] { 1, 30, 2, 31 }
        };
        public void decodeBase256(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols)
        {
            int num = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
            int num2 = 0;
            if (num < 250)
            {
                num2 = num;
            }
            else
            {
                num -= 249;
                inPointer[0]++;
                if (inPointer[0] >= ina.GetLength(0))
                {
                    throw new DecodeCWException("Length codeword after BASE256 expected");
                }

                int num3 = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
                num2 = num * 250 + num3;
            }

            inPointer[0]++;
            for (int i = 0; i < num2; i++)
            {
                if (inPointer[0] < 0 || inPointer[0] >= ina.GetLength(0))
                {
                    throw new DecodeCWException("Codewords after BASE256 expected");
                }

                if (outPointer[0] < 0 || outPointer[0] >= outa.GetLength(0))
                {
                    throw new DecodeCWException("BASE256 data exceeds output capacity");
                }

                outa[outPointer[0]] = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
                inPointer[0]++;
                outPointer[0]++;
            }
        }

        private void decodeC40(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols, bool textMode)
        {
            int num = inPointer[0];
            int num2 = outPointer[0];
            int[] array = new int[(int)Math.Ceiling(ina.GetLength(0) * 1.5)];
            int num3 = 0;
            int i;
            for (i = num; i < ina.GetLength(0); i++)
            {
                if (i == ina.GetLength(0) - 1)
                {
                    break;
                }

                if (ina[i] == UNLATCH)
                {
                    bool flag = false;
                    if (num3 > 0)
                    {
                        if (array[num3 - 1] == 1)
                        {
                            flag = true;
                        }

                        if (array[num3 - 1] == 2)
                        {
                            flag = true;
                        }
                    }

                    if (num3 > 1)
                    {
                        if (array[num3 - 1] == 30 && array[num3 - 2] == 1)
                        {
                            flag = true;
                        }

                        if (array[num3 - 1] == 30 && array[num3 - 2] == 2)
                        {
                            flag = true;
                        }
                    }

                    if (i < ina.GetLength(0))
                    {
                        if (flag)
                        {
                            inPointer[0] = i + 1;
                            int[] array2 = new int[1];
                            int[] array3 = new int[1];
                            decodeAscii(inPointer, ina, array2, array3, null);
                            array[num3++] = array3[0];
                        }
                    }

                    break;
                }

                if (ina[i] == LATCH_C40)
                {
                    break;
                }

                if (i < ina.GetLength(0) - 1)
                {
                    int num4 = ina[i++];
                    int num5 = ina[i];
                    int num6 = num4 * 256 + num5;
                    num6--;
                    int num7 = (int)Math.Floor((double)(num6 / 1600));
                    int num8 = (int)Math.Floor((double)(num6 % 1600 / 40));
                    int num9 = num6 % 40;
                    array[num3++] = num7;
                    array[num3++] = num8;
                    // a Shift 1 in the third place pads only the last triplet
                    if (num9 != C40_PAD || (i < ina.GetLength(0) - 2 && ina[i + 1] != UNLATCH && ina[i + 1] != LATCH_C40))
                    {
                        array[num3++] = num9;
                    }
                }
            }

            int[] source = new int[1];
            // a shift left without its value at the end of the segment is dropped
            for (int j = 0; source[0] < num3 && !(source[0] == num3 - 1 && array[source[0]] <= 2); j++)
            {
                int nextCharFromC = getNextCharFromC40(array, source);
                if (nextCharFromC == -1)
                {
                    throw new DecodeCWException("Could not decode C40 value " + array[source[0]]);
                }

                if (textMode)
                {
                    char c = (char)nextCharFromC;
                    string text = "" + c;
                    if (c >= 'a' && c <= 'z')
                    {
                        text = text.ToUpper();
                    }

                    if (c >= 'A' && c <= 'Z')
                    {
                        text = text.ToLower();
                    }

                    nextCharFromC = text[0];
                }

                outa[num2++] = nextCharFromC;
            }

            inPointer[0] = i;
            outPointer[0] = num2;
        }

        private int getNextCharFromC40(int[] ina, int[] inPointer)
        {
            int num = 1;
            int num2 = inPointer[0];
            if (ina[num2] <= 2 && num2 + 1 < ina.GetLength(0))
            {
                num = 2;
            }

            if (ina[num2] == 1 && num2 + 2 < ina.GetLength(0) && ina[num2 + 1] == 30)
            {
                num = 3;
                if (num2 + 3 < ina.GetLength(0) && ina[num2 + 2] <= 2)
                {
                    num = 4;
                }
            }

            for (int i = 0; i < C40Codes.GetLength(0); i++)
            {
                if (C40Codes[i].GetLength(0) == num)
                {
                    bool flag = true;
                    for (int j = 0; j < num; j++)
                    {
                        if (C40Codes[i][j] != ina[num2 + j])
                        {
                            flag = false;
                            break;
                        }
                    }

                    if (flag)
                    {
                        inPointer[0] = num2 + num;
                        return i;
                    }
                }
            }

            return -1;
        }

        public void decode(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols)
        {
            int num = inPointer[0];
            int num2 = E_ASCII;
            int num3 = num2;
            while (num < ina.GetLength(0))
            {
                if (ina[num] == PAD)
                {
                    num++;
                    while (num < ina.GetLength(0) && random253Inverse(ina[num], num + 1) == PAD)
                    {
                        num++;
                    }

                    if (num >= ina.GetLength(0))
                    {
                        break;
                    }
                }

                if (ina[num] == LATCH_C40 && (num2 == E_C40 || num2 == E_TEXT))
                {
                    num3 = num2;
                    num2 = E_ASCII;
                    num++;
                    continue;
                }

                if (ina[num] == LATCH_C40 && num2 != E_C40 && num2 != E_TEXT)
                {
                    num3 = num2;
                    num2 = E_C40;
                    num++;
                    continue;
                }

                if (ina[num] == LATCH_BASE256)
                {
                    num3 = num2;
                    num2 = E_BASE256;
                    num++;
                    continue;
                }

                if (ina[num] == LATCH_TEXT)
                {
                    num3 = num2;
                    num2 = E_TEXT;
                    num++;
                    continue;
                }

                if (ina[num] == LATCH_ANSI)
                {
                    throw new DecodeCWException("ANSI latch not supported");
                }

                if (ina[num] == LATCH_EDIFACT)
                {
                    throw new DecodeCWException("EDIFACT latch not supported");
                }

                if (ina[num] == UNLATCH)
                {
                    num2 = num3;
                    num++;
                    continue;
                }

                inPointer[0] = num;
                if (num2 == E_ASCII)
                {
                    decodeAscii(inPointer, ina, outPointer, outa, specialSymbols);
                }
                else if (num2 == E_TEXT)
                {
                    decodeC40(inPointer, ina, outPointer, outa, specialSymbols, textMode: true);
                    if (inPointer[0] == ina.GetLength(0) - 1)
                    {
                        num2 = E_ASCII;
                    }
                }
                else if (num2 == E_C40)
                {
                    decodeC40(inPointer, ina, outPointer, outa, specialSymbols, textMode: false);
                    if (inPointer[0] == ina.GetLength(0) - 1)
                    {
                        num2 = E_ASCII;
                    }
                }
                else if (num2 == E_BASE256)
                {
                    decodeBase256(inPointer, ina, outPointer, outa, specialSymbols);
                    num2 = E_ASCII;
                }

                num = inPointer[0];
            }

            inPointer[0] = num;
        }

        private void decodeAscii(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols)
        {
            int num = inPointer[0];
            int num2 = outPointer[0];
            while (num < ina.GetLength(0))
            {
                if (ina[num] == READER_PROGRAMMING)
                {
                    num++;
                    outa[num2] = -1;
                    specialSymbols[num2++] = "READER_PROGRAMMING";
                    continue;
                }

                if (ina[num] == MACRO5)
                {
                    num++;
                    outa[num2] = -1;
                    specialSymbols[num2++] = "MACRO5";
                    continue;
                }

                if (ina[num] == MACRO6)
                {
                    num++;
                    outa[num2] = -1;
                    specialSymbols[num2++] = "MACRO6";
                    continue;
                }

                if (ina[num] == FNC1)
                {
                    num++;
                    outa[num2] = -1;
                    specialSymbols[num2++] = "FNC1";
                    continue;
                }

                if (ina[num] == STRUCTURED_APPEND)
                {
                    num++;
                    if (num >= ina.GetLength(0))
                    {
                        throw new DecodeCWException("Counter after STRUCTURED_APPEND expected");
                    }

                    int num3 = 3; // the sequence indicator and the two file identification codewords
                    outa[num2] = -1;
                    string text = "";
                    for (int i = 0; i < num3; i++)
                    {
                        if (num >= ina.GetLength(0))
                        {
                            throw new DecodeCWException("Codewords after STRUCTURED_APPEND expected");
                        }

                        text += (char)ina[num];
                        num++;
                    }

                    specialSymbols[num2++] = "STRUCTURED_APPEND: " + text;
                    continue;
                }

                if (ina[num] == ECI)
                {
                    num++;
                    if (num >= ina.GetLength(0))
                    {
                        throw new DecodeCWException("Counter after ECI expected");
                    }

                    int num4 = ina[num] <= 127 ? 1 : (ina[num] <= 191 ? 2 : 3); // the ECI designator's codewords
                    outa[num2] = -1;
                    string text2 = "";
                    for (int j = 0; j < num4; j++)
                    {
                        if (num >= ina.GetLength(0))
                        {
                            throw new DecodeCWException("Codewords after ECI expected");
                        }

                        text2 += (char)ina[num];
                        num++;
                    }

                    specialSymbols[num2++] = "ECI: " + text2;
                    continue;
                }

                if (ina[num] == PAD)
                {
                    break;
                }

                if (ina[num] == LATCH_C40)
                {
                    break;
                }

                if (ina[num] == LATCH_BASE256)
                {
                    break;
                }

                if (ina[num] == LATCH_ANSI)
                {
                    break;
                }

                if (ina[num] == LATCH_EDIFACT)
                {
                    break;
                }

                if (ina[num] == LATCH_TEXT)
                {
                    break;
                }

                if (ina[num] == UNLATCH)
                {
                    break;
                }

                if (ina[num] == SHIFT)
                {
                    num++;
                    if (num >= ina.GetLength(0))
                    {
                        throw new DecodeCWException("Codeword after SHIFT expected");
                    }

                    outa[num2++] = ina[num] - 1 + 128;
                    num++;
                }
                else if (ina[num] >= 130)
                {
                    int num5 = (int)Math.Floor((double)((ina[num] - 130) / 10)) + 48;
                    int num6 = (ina[num] - 130) % 10 + 48;
                    outa[num2++] = num5;
                    outa[num2++] = num6;
                    num++;
                }
                else
                {
                    if (ina[num] > 128)
                    {
                        throw new DecodeCWException("Codeword not known: " + ina[num]);
                    }

                    outa[num2++] = ina[num] - 1;
                    num++;
                }
            }

            inPointer[0] = num;
            outPointer[0] = num2;
        }

        private int random255Inverse(int code, int position)
        {
            int num = 149 * position % 255;
            num++;
            int num2 = code - num;
            if (num2 >= 0)
            {
                return num2;
            }

            return num2 + 256;
        }

        private int random253Inverse(int code, int position)
        {
            int num = 149 * position % 253;
            num++;
            int num2 = code - num;
            if (num2 >= 1)
            {
                return num2;
            }

            return num2 + 254;
        }

        public static void main(string[] args)
        {
            DatamatrixCWDecoder datamatrixCWDecoder = new DatamatrixCWDecoder();

            int[] ina = new int[62]
            {
                230, 89, 238, 128, 88, 133, 225, 153, 174, 254,
                239, 15, 123, 30, 102, 109, 39, 155, 18, 134,
                129, 254, 231, 32, 7, 153, 43, 5, 154, 204,
                198, 103, 52, 201, 95, 83, 233, 128, 239, 196,
                86, 237, 132, 26, 177, 71, 234, 113, 21, 101,
                116, 101, 104, 142, 164, 187, 164, 164, 164, 164,
                129, 6
            };

            int[] array = new int[1] { 0 };
            int[] array2 = new int[1] { 0 };
            int[] outa = new int[ina.GetLength(0) * 2];
            string[] array3 = new string[outa.GetLength(0)];
            try
            {
                datamatrixCWDecoder.decode(array, ina, array2, outa, array3);
            }
            catch (DecodeCWException ex)
            {
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
