/*
 * Decodes a Data Matrix symbol's data codewords into output character values, following the ASCII,
 * C40, Text and Base 256 encodations. decode drives the work: it walks the codeword array, skips
 * pad codewords, and acts on latch and unlatch codewords. It then passes each segment to
 * decodeAscii, decodeC40 or decodeBase256, which read the same arrays and advance the shared
 * cursors. Cursors are one-element int arrays, so every advance a callee makes is seen by its
 * caller. Function codewords become -1 in the output, with a name at the same index of
 * specialSymbols. ANSI and EDIFACT latches throw DecodeCWException.
 */
using System;

namespace SELTANIA.Vision.Barcode.Datamatrix
{
    public class DatamatrixCWDecoder
    {
        /// <summary>
        /// A third C40 value equal to this is dropped when its pair closes the segment; decodeC40
        /// applies that rule while unpacking pairs.
        /// </summary>
        static int C40_PAD = 0;

        /// <summary>
        /// Only the first pad codeword is compared raw; decode unrandomizes the pads after it with
        /// random253Inverse before comparing them to this value.
        /// </summary>
        static int PAD = 129;
        /// <summary>
        /// Codeword values tested by decode and decodeAscii. decodeAscii checks 230–241 and 254
        /// before its numeric ranges, so these never reach the digit-pair branch.
        /// </summary>
        static int LATCH_C40 = 230;
        static int LATCH_ANSI = 238;
        static int LATCH_EDIFACT = 240;
        static int LATCH_BASE256 = 231;
        static int FNC1 = 232;
        static int STRUCTURED_APPEND = 233;
        static int READER_PROGRAMMING = 234;
        static int SHIFT = 235;
        static int MACRO5 = 236;
        static int MACRO6 = 237;
        static int LATCH_TEXT = 239;
        static int ECI = 241;
        static int UNLATCH = 254;

        private int currentEncoding = E_ASCII;


        /// <summary>
        /// decode keeps its current mode as one of these values, and keeps the mode to return to on
        /// UNLATCH as another.
        /// </summary>
        public static int E_ASCII = 0;
        public static int E_C40 = 1;
        public static int E_TEXT = 2;
        public static int E_BASE256 = 3;
        public static int E_NONE = 4;
        public static int E_AUTO = 5;
        public int encoding = E_ASCII;

        /// <summary>
        /// Reads one Base 256 field. On entry inPointer is on the length codeword that follows the
        /// latch. On exit inPointer is past the last data codeword, and outPointer is past the last
        /// byte written. The length and every data byte are unrandomized with random255Inverse,
        /// using the codeword's index plus one.
        /// </summary>
        public void decodeBase256(int[] inPointer, int[] ina, int[] outPointer, int[] outa, String[] specialSymbols)
        {

            // Precondition: a length codeword must exist, so a Base 256 latch as the last codeword
            // throws here.
            if (!(inPointer[0] >= 0 && inPointer[0] < ina.GetLength(0)))
                throw new DecodeCWException("Length after BASE256 latch expected");
            // For example, at index 0 the position is 1, the subtracted value is 150, and codeword
            // 200 gives length 50.
            int r = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
            int count = 0;
            if (r < 250)
            {
                count = r;
                if (r == 0) count = ina.GetLength(0) - inPointer[0] - 1; // 0: the field goes on to the end of the symbol
            }
            else
            {
                // A first length of 250 or more uses a second codeword. For example, r = 251
                // becomes 2, a second length of 44 follows, and the count is 2 * 250 + 44 = 544.
                r = r - 249;
                inPointer[0]++;
                if (!(inPointer[0] < ina.GetLength(0)))
                    throw new DecodeCWException("Second length codeword after BASE256 latch expected");
                int y = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
                count = r * 250 + y;
            }
            // Moves from the last length codeword to the first data codeword.
            inPointer[0]++;
            for (int co = 0; co < count; co++)
            {
                // Input and output bounds are checked before each byte, so a length larger than
                // the data present throws instead of reading past the array.
                if (!(inPointer[0] < ina.GetLength(0)))
                    throw new DecodeCWException("Codewords after BASE256 length expected");
                if (!(outPointer[0] >= 0 && outPointer[0] < outa.GetLength(0)))
                    throw new DecodeCWException("Output too small for BASE256 data");
                // Each data codeword is unrandomized with its own position, not with the position
                // of the length codeword.
                outa[outPointer[0]] = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
                inPointer[0]++;
                outPointer[0]++;

            }
        }

        /// <summary>
        /// Lookup from a decoded value (the array index 0–255) to the sequence of C40 values that
        /// produces it. getNextCharFromC40 searches it by exact length and content, so each
        /// sequence's length matters as much as its values.
        /// </summary>
        static int[][] C40Codes = new int[256][];

        /// <summary>
        /// Fills C40Codes once, before the class is first used. Entries take one to four values.
        /// </summary>
        static DatamatrixCWDecoder()
        {
            int[][] k = C40Codes;
            // Values 0–31 are a 0 followed by the value itself.
            k[0] = new int[] { 0, 0 };
            k[1] = new int[] { 0, 1 };
            k[2] = new int[] { 0, 2 };
            k[3] = new int[] { 0, 3 };
            k[4] = new int[] { 0, 4 };
            k[5] = new int[] { 0, 5 };
            k[6] = new int[] { 0, 6 };
            k[7] = new int[] { 0, 7 };
            k[8] = new int[] { 0, 8 };
            k[9] = new int[] { 0, 9 };
            k[10] = new int[] { 0, 10 };
            k[11] = new int[] { 0, 11 };
            k[12] = new int[] { 0, 12 };
            k[13] = new int[] { 0, 13 };
            k[14] = new int[] { 0, 14 };
            k[15] = new int[] { 0, 15 };
            k[16] = new int[] { 0, 16 };
            k[17] = new int[] { 0, 17 };
            k[18] = new int[] { 0, 18 };
            k[19] = new int[] { 0, 19 };
            k[20] = new int[] { 0, 20 };
            k[21] = new int[] { 0, 21 };
            k[22] = new int[] { 0, 22 };
            k[23] = new int[] { 0, 23 };
            k[24] = new int[] { 0, 24 };
            k[25] = new int[] { 0, 25 };
            k[26] = new int[] { 0, 26 };
            k[27] = new int[] { 0, 27 };
            k[28] = new int[] { 0, 28 };
            k[29] = new int[] { 0, 29 };
            k[30] = new int[] { 0, 30 };
            k[31] = new int[] { 0, 31 };
            // One-value entries cover 32 (value 3), 48–57 (values 4–13) and 65–90 (values 14–39).
            k[32] = new int[] { 3 };
            // The remaining characters from 33 to 95 are a 1 followed by 0–26.
            k[33] = new int[] { 1, 0 };
            k[34] = new int[] { 1, 1 };
            k[35] = new int[] { 1, 2 };
            k[36] = new int[] { 1, 3 };
            k[37] = new int[] { 1, 4 };
            k[38] = new int[] { 1, 5 };
            k[39] = new int[] { 1, 6 };
            k[40] = new int[] { 1, 7 };
            k[41] = new int[] { 1, 8 };
            k[42] = new int[] { 1, 9 };
            k[43] = new int[] { 1, 10 };
            k[44] = new int[] { 1, 11 };
            k[45] = new int[] { 1, 12 };
            k[46] = new int[] { 1, 13 };
            k[47] = new int[] { 1, 14 };
            k[48] = new int[] { 4 };
            k[49] = new int[] { 5 };
            k[50] = new int[] { 6 };
            k[51] = new int[] { 7 };
            k[52] = new int[] { 8 };
            k[53] = new int[] { 9 };
            k[54] = new int[] { 10 };
            k[55] = new int[] { 11 };
            k[56] = new int[] { 12 };
            k[57] = new int[] { 13 };
            k[58] = new int[] { 1, 15 };
            k[59] = new int[] { 1, 16 };
            k[60] = new int[] { 1, 17 };
            k[61] = new int[] { 1, 18 };
            k[62] = new int[] { 1, 19 };
            k[63] = new int[] { 1, 20 };
            k[64] = new int[] { 1, 21 };
            k[65] = new int[] { 14 };
            k[66] = new int[] { 15 };
            k[67] = new int[] { 16 };
            k[68] = new int[] { 17 };
            k[69] = new int[] { 18 };
            k[70] = new int[] { 19 };
            k[71] = new int[] { 20 };
            k[72] = new int[] { 21 };
            k[73] = new int[] { 22 };
            k[74] = new int[] { 23 };
            k[75] = new int[] { 24 };
            k[76] = new int[] { 25 };
            k[77] = new int[] { 26 };
            k[78] = new int[] { 27 };
            k[79] = new int[] { 28 };
            k[80] = new int[] { 29 };
            k[81] = new int[] { 30 };
            k[82] = new int[] { 31 };
            k[83] = new int[] { 32 };
            k[84] = new int[] { 33 };
            k[85] = new int[] { 34 };
            k[86] = new int[] { 35 };
            k[87] = new int[] { 36 };
            k[88] = new int[] { 37 };
            k[89] = new int[] { 38 };
            k[90] = new int[] { 39 };
            k[91] = new int[] { 1, 22 };
            k[92] = new int[] { 1, 23 };
            k[93] = new int[] { 1, 24 };
            k[94] = new int[] { 1, 25 };
            k[95] = new int[] { 1, 26 };
            // Values 96–127 are a 2 followed by 0–31.
            k[96] = new int[] { 2, 0 };
            k[97] = new int[] { 2, 1 };
            k[98] = new int[] { 2, 2 };
            k[99] = new int[] { 2, 3 };
            k[100] = new int[] { 2, 4 };
            k[101] = new int[] { 2, 5 };
            k[102] = new int[] { 2, 6 };
            k[103] = new int[] { 2, 7 };
            k[104] = new int[] { 2, 8 };
            k[105] = new int[] { 2, 9 };
            k[106] = new int[] { 2, 10 };
            k[107] = new int[] { 2, 11 };
            k[108] = new int[] { 2, 12 };
            k[109] = new int[] { 2, 13 };
            k[110] = new int[] { 2, 14 };
            k[111] = new int[] { 2, 15 };
            k[112] = new int[] { 2, 16 };
            k[113] = new int[] { 2, 17 };
            k[114] = new int[] { 2, 18 };
            k[115] = new int[] { 2, 19 };
            k[116] = new int[] { 2, 20 };
            k[117] = new int[] { 2, 21 };
            k[118] = new int[] { 2, 22 };
            k[119] = new int[] { 2, 23 };
            k[120] = new int[] { 2, 24 };
            k[121] = new int[] { 2, 25 };
            k[122] = new int[] { 2, 26 };
            k[123] = new int[] { 2, 27 };
            k[124] = new int[] { 2, 28 };
            k[125] = new int[] { 2, 29 };
            k[126] = new int[] { 2, 30 };
            k[127] = new int[] { 2, 31 };
            // Entries 128–255 repeat entries 0–127 behind the prefix 1, 30. This is why
            // getNextCharFromC40 may need three or four values for one character.
            k[128] = new int[] { 1, 30, 0, 0 };
            k[129] = new int[] { 1, 30, 0, 1 };
            k[130] = new int[] { 1, 30, 0, 2 };
            k[131] = new int[] { 1, 30, 0, 3 };
            k[132] = new int[] { 1, 30, 0, 4 };
            k[133] = new int[] { 1, 30, 0, 5 };
            k[134] = new int[] { 1, 30, 0, 6 };
            k[135] = new int[] { 1, 30, 0, 7 };
            k[136] = new int[] { 1, 30, 0, 8 };
            k[137] = new int[] { 1, 30, 0, 9 };
            k[138] = new int[] { 1, 30, 0, 10 };
            k[139] = new int[] { 1, 30, 0, 11 };
            k[140] = new int[] { 1, 30, 0, 12 };
            k[141] = new int[] { 1, 30, 0, 13 };
            k[142] = new int[] { 1, 30, 0, 14 };
            k[143] = new int[] { 1, 30, 0, 15 };
            k[144] = new int[] { 1, 30, 0, 16 };
            k[145] = new int[] { 1, 30, 0, 17 };
            k[146] = new int[] { 1, 30, 0, 18 };
            k[147] = new int[] { 1, 30, 0, 19 };
            k[148] = new int[] { 1, 30, 0, 20 };
            k[149] = new int[] { 1, 30, 0, 21 };
            k[150] = new int[] { 1, 30, 0, 22 };
            k[151] = new int[] { 1, 30, 0, 23 };
            k[152] = new int[] { 1, 30, 0, 24 };
            k[153] = new int[] { 1, 30, 0, 25 };
            k[154] = new int[] { 1, 30, 0, 26 };
            k[155] = new int[] { 1, 30, 0, 27 };
            k[156] = new int[] { 1, 30, 0, 28 };
            k[157] = new int[] { 1, 30, 0, 29 };
            k[158] = new int[] { 1, 30, 0, 30 };
            k[159] = new int[] { 1, 30, 0, 31 };
            k[160] = new int[] { 1, 30, 3 };
            k[161] = new int[] { 1, 30, 1, 0 };
            k[162] = new int[] { 1, 30, 1, 1 };
            k[163] = new int[] { 1, 30, 1, 2 };
            k[164] = new int[] { 1, 30, 1, 3 };
            k[165] = new int[] { 1, 30, 1, 4 };
            k[166] = new int[] { 1, 30, 1, 5 };
            k[167] = new int[] { 1, 30, 1, 6 };
            k[168] = new int[] { 1, 30, 1, 7 };
            k[169] = new int[] { 1, 30, 1, 8 };
            k[170] = new int[] { 1, 30, 1, 9 };
            k[171] = new int[] { 1, 30, 1, 10 };
            k[172] = new int[] { 1, 30, 1, 11 };
            k[173] = new int[] { 1, 30, 1, 12 };
            k[174] = new int[] { 1, 30, 1, 13 };
            k[175] = new int[] { 1, 30, 1, 14 };
            k[176] = new int[] { 1, 30, 4 };
            k[177] = new int[] { 1, 30, 5 };
            k[178] = new int[] { 1, 30, 6 };
            k[179] = new int[] { 1, 30, 7 };
            k[180] = new int[] { 1, 30, 8 };
            k[181] = new int[] { 1, 30, 9 };
            k[182] = new int[] { 1, 30, 10 };
            k[183] = new int[] { 1, 30, 11 };
            k[184] = new int[] { 1, 30, 12 };
            k[185] = new int[] { 1, 30, 13 };
            k[186] = new int[] { 1, 30, 1, 15 };
            k[187] = new int[] { 1, 30, 1, 16 };
            k[188] = new int[] { 1, 30, 1, 17 };
            k[189] = new int[] { 1, 30, 1, 18 };
            k[190] = new int[] { 1, 30, 1, 19 };
            k[191] = new int[] { 1, 30, 1, 20 };
            k[192] = new int[] { 1, 30, 1, 21 };
            k[193] = new int[] { 1, 30, 14 };
            k[194] = new int[] { 1, 30, 15 };
            k[195] = new int[] { 1, 30, 16 };
            k[196] = new int[] { 1, 30, 17 };
            k[197] = new int[] { 1, 30, 18 };
            k[198] = new int[] { 1, 30, 19 };
            k[199] = new int[] { 1, 30, 20 };
            k[200] = new int[] { 1, 30, 21 };
            k[201] = new int[] { 1, 30, 22 };
            k[202] = new int[] { 1, 30, 23 };
            k[203] = new int[] { 1, 30, 24 };
            k[204] = new int[] { 1, 30, 25 };
            k[205] = new int[] { 1, 30, 26 };
            k[206] = new int[] { 1, 30, 27 };
            k[207] = new int[] { 1, 30, 28 };
            k[208] = new int[] { 1, 30, 29 };
            k[209] = new int[] { 1, 30, 30 };
            k[210] = new int[] { 1, 30, 31 };
            k[211] = new int[] { 1, 30, 32 };
            k[212] = new int[] { 1, 30, 33 };
            k[213] = new int[] { 1, 30, 34 };
            k[214] = new int[] { 1, 30, 35 };
            k[215] = new int[] { 1, 30, 36 };
            k[216] = new int[] { 1, 30, 37 };
            k[217] = new int[] { 1, 30, 38 };
            k[218] = new int[] { 1, 30, 39 };
            k[219] = new int[] { 1, 30, 1, 22 };
            k[220] = new int[] { 1, 30, 1, 23 };
            k[221] = new int[] { 1, 30, 1, 24 };
            k[222] = new int[] { 1, 30, 1, 25 };
            k[223] = new int[] { 1, 30, 1, 26 };
            k[224] = new int[] { 1, 30, 2, 0 };
            k[225] = new int[] { 1, 30, 2, 1 };
            k[226] = new int[] { 1, 30, 2, 2 };
            k[227] = new int[] { 1, 30, 2, 3 };
            k[228] = new int[] { 1, 30, 2, 4 };
            k[229] = new int[] { 1, 30, 2, 5 };
            k[230] = new int[] { 1, 30, 2, 6 };
            k[231] = new int[] { 1, 30, 2, 7 };
            k[232] = new int[] { 1, 30, 2, 8 };
            k[233] = new int[] { 1, 30, 2, 9 };
            k[234] = new int[] { 1, 30, 2, 10 };
            k[235] = new int[] { 1, 30, 2, 11 };
            k[236] = new int[] { 1, 30, 2, 12 };
            k[237] = new int[] { 1, 30, 2, 13 };
            k[238] = new int[] { 1, 30, 2, 14 };
            k[239] = new int[] { 1, 30, 2, 15 };
            k[240] = new int[] { 1, 30, 2, 16 };
            k[241] = new int[] { 1, 30, 2, 17 };
            k[242] = new int[] { 1, 30, 2, 18 };
            k[243] = new int[] { 1, 30, 2, 19 };
            k[244] = new int[] { 1, 30, 2, 20 };
            k[245] = new int[] { 1, 30, 2, 21 };
            k[246] = new int[] { 1, 30, 2, 22 };
            k[247] = new int[] { 1, 30, 2, 23 };
            k[248] = new int[] { 1, 30, 2, 24 };
            k[249] = new int[] { 1, 30, 2, 25 };
            k[250] = new int[] { 1, 30, 2, 26 };
            k[251] = new int[] { 1, 30, 2, 27 };
            k[252] = new int[] { 1, 30, 2, 28 };
            k[253] = new int[] { 1, 30, 2, 29 };
            k[254] = new int[] { 1, 30, 2, 30 };
            k[255] = new int[] { 1, 30, 2, 31 };


        }

        /// <summary>
        /// Unpacks C40 or Text codeword pairs into base-40 values, then turns those values into
        /// characters with getNextCharFromC40. Unpacking stops at UNLATCH or when one codeword is
        /// left. inPointer is left on the UNLATCH, on that lone last codeword, or at the end of the
        /// array. decode uses that position to decide what comes next.
        /// </summary>
        private void decodeC40(int[] inPointer, int[] ina, int[] outPointer, int[] outa, String[] specialSymbols, bool textMode)
        {
            int pointer = inPointer[0];
            int outIndex = outPointer[0];
            // Each pair yields at most three values, so 1.5 slots per input codeword covers even a
            // segment that runs to the end.
            int[] numbers = new int[(int)Math.Ceiling(ina.GetLength(0) * 1.5)];
            int len = 0;
            int i = pointer;
            for (; i < ina.GetLength(0); i++)
            {
                // A lone last codeword cannot form a pair. i stays on it, and decode sees
                // inPointer at the last index and reads that codeword in ASCII.
                if (i == ina.GetLength(0) - 1)
                {
                    break;
                }
                // UNLATCH is only recognised at the start of a pair. The loop breaks with i on it,
                // so decode reads it next and restores lastEncoding.
                if (ina[i] == UNLATCH)
                {
                    bool remHalfLetter = false;
                    if (len > 0)
                    {
                        if (numbers[len - 1] == 1)
                            remHalfLetter = true;
                        if (numbers[len - 1] == 2)
                            remHalfLetter = true;
                    }
                    if (len > 1)
                    {
                        if ((numbers[len - 1] == 30) && (numbers[len - 2] == 1))
                            remHalfLetter = true;
                        if ((numbers[len - 1] == 30) && (numbers[len - 2] == 2))
                            remHalfLetter = true;
                    }
                    if ((i <= ina.GetLength(0) - 1) && remHalfLetter)
                    {
                        // the half letter is dropped below: its letter follows UNLATCH in ASCII, where decode reads it
                    }
                    break;
                }
                if (i < ina.GetLength(0) - 1)
                {
                    // For example, 89 and 238 give 89 * 256 + 238 - 1 = 23021. That splits into
                    // 23021 / 1600 = 14, then 621 / 40 = 15, with remainder 21.
                    int cw1 = ina[i++];
                    int cw2 = ina[i];
                    int value = cw1 * 256 + cw2;
                    value--;
                    int value1 = value / 1600;
                    int value2 = (value % 1600) / 40;
                    int value3 = value % 40;
                    // The first two values are always stored. The third is dropped only when it is
                    // 0 and either at most one codeword follows the pair or the next codeword is
                    // UNLATCH.
                    numbers[len++] = value1;
                    numbers[len++] = value2;
                    // a Shift 1 in the third place pads only the last triplet
                    if (value3 != C40_PAD || (i < ina.GetLength(0) - 2 && ina[i + 1] != UNLATCH))
                        numbers[len++] = value3;
                }

            }



            // An array, so getNextCharFromC40 can advance it by the one to four values it
            // consumes.
            int[] numberPointer = new int[1];
            numberPointer[0] = 0;
            // a shift left without its value at the end of the segment is dropped
            while (numberPointer[0] < len && !(numberPointer[0] == len - 1 && numbers[numberPointer[0]] <= 2))
            {
                // The lookahead is bounded by the buffer's capacity, not by len. A shift near the
                // end can therefore read zero-filled slots past len, and the next check catches
                // that.
                int number = getNextCharFromC40(numbers, numberPointer);
                if (numberPointer[0] > len)
                    break; // a half letter, its value not in this segment
                // Returns -1 when no table entry has that sequence. For example, a pair at or
                // above 64001, such as 250 and 1, gives a first value of 40, which no entry holds.
                if (number == -1)
                    throw new DecodeCWException("Could not decode C40 value " + numbers[numberPointer[0]]);
                // Text mode uses the same table but swaps letter case. 65 becomes 97, and 193 (65
                // behind the 1, 30 prefix) becomes 225.
                if (textMode)
                {
                    //c40 code 3 are lowercase - ctext code 0 would be capital
                    char letter = (char)(number % 128); // an upper shifted letter swaps its case too
                    string text = letter + "";
                    if (letter >= 'a' && letter <= 'z')
                        text = text.ToUpper();
                    if (letter >= 'A' && letter <= 'Z')
                        text = text.ToLower();

                    // Adds back the 128 of an upper-shifted value, which the modulo removed before
                    // the swap.
                    number = text[0] + number / 128 * 128;
                }

                outa[outIndex++] = number;
            }
            // Both cursors are written back only after all values are emitted. An exception leaves
            // the caller's cursors where they were on entry.
            inPointer[0] = i;
            outPointer[0] = outIndex;


        }

        /// <summary>
        /// Works out how many values make up the next character, then finds the table entry with
        /// exactly that sequence. Examples: 14 alone is length 1; 1 and 5 are length 2; 1, 30, 14
        /// is length 3 (entry 193); 1, 30, 0, 5 is length 4 (entry 133).
        /// </summary>
        private int getNextCharFromC40(int[] numbers, int[] inPointer)
        {
            int length = 1;
            int pointer = inPointer[0];
            // A value of 0, 1 or 2 is a shift and always takes the value after it.
            if (numbers[pointer] <= 2 && pointer + 1 < numbers.GetLength(0))
                length = 2;
            // A 1 followed by 30 is the prefix used by entries 128–255. It takes one more value,
            // or two more when that value is itself a shift.
            if (numbers[pointer] == 1)
            {
                if (pointer + 2 < numbers.GetLength(0))
                    if (numbers[pointer + 1] == 30)
                    {
                        length = 3;
                        if (pointer + 3 < numbers.GetLength(0))
                            if (numbers[pointer + 2] <= 2)
                                length = 4;
                    }
            }
            // Linear search over all 256 entries, comparing length first. The first entry that
            // matches is returned.
            for (int code = 0; code < C40Codes.GetLength(0); code++)
            {
                int[] c40Values = C40Codes[code];
                if (c40Values.GetLength(0) == length)
                {
                    bool found = true;
                    for (int i = 0; i < length; i++)
                    {
                        if (c40Values[i] != numbers[pointer + i])
                        {
                            found = false;
                            break;
                        }
                    }
                    if (found)
                    {

                        // The cursor moves only on a match. On -1 it stays on the value that
                        // failed, which decodeC40 then quotes in its exception.
                        inPointer[0] = pointer + length;
                        return code;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Top-level loop over the codewords from inPointer to the end. It handles pads, latches
        /// and UNLATCH itself, then calls the matching segment decoder. Each decoder returns when
        /// it meets a codeword it does not own, and the loop re-examines that codeword. The final
        /// position goes back through inPointer.
        /// </summary>
        public void decode(int[] inPointer, int[] ina, int[] outPointer, int[] outa, String[] specialSymbols)
        {
            int pointer = inPointer[0];
            // A local mode that always starts in ASCII. lastEncoding holds the mode that UNLATCH
            // restores.
            int encoding = E_ASCII;
            int lastEncoding = encoding;
            while (pointer < ina.GetLength(0))
            {
                // After a first raw PAD, later pads are unrandomized with their index plus one. At
                // index 1 the subtracted value is 46, so codeword 175 decodes to 129 and is
                // skipped.
                if (ina[pointer] == PAD)
                {
                    pointer++;
                    while (pointer < ina.GetLength(0))
                    {
                        if (random253Inverse(ina[pointer], pointer + 1) != PAD)
                        {
                            break;
                        }
                        pointer++;
                    }
                    // Stops only when pads run to the end. Otherwise the first non-pad codeword
                    // goes through the latch checks below.
                    if (!(pointer < ina.GetLength(0)))
                    {
                        break;
                    }
                }
                // LATCH_C40 seen while in C40 or Text switches back to ASCII and re-examines the
                // next codeword.
                if (ina[pointer] == LATCH_C40 && (encoding == E_C40 || encoding == E_TEXT))
                {
                    lastEncoding = encoding; encoding = E_ASCII;
                    pointer++;
                    continue;
                }
                else if (ina[pointer] == LATCH_C40 && (encoding != E_C40 && encoding != E_TEXT))
                {
                    // Entering C40 moves past the latch and falls through to decodeC40 in the same
                    // pass.
                    lastEncoding = encoding;
                    encoding = E_C40; pointer++;
                }
                else if (ina[pointer] == LATCH_BASE256)
                {
                    lastEncoding = encoding;
                    encoding = E_BASE256; pointer++;
                }
                else if (ina[pointer] == LATCH_TEXT)
                {
                    lastEncoding = encoding;
                    encoding = E_TEXT; pointer++;
                }
                else if (ina[pointer] == LATCH_ANSI)
                {
                    // Symbols using these encodations cannot be decoded here; the exception ends
                    // the whole decode.
                    throw new DecodeCWException("ANSI latch not supported");
                }
                else if (ina[pointer] == LATCH_EDIFACT)
                {
                    throw new DecodeCWException("EDIFACT latch not supported");
                }
                else if (ina[pointer] == UNLATCH)
                {
                    // Returns to the mode that was active before the latch, such as ASCII after a
                    // C40 segment entered from ASCII.
                    encoding = lastEncoding; pointer++;
                    continue;
                }
                // after a latch the next codeword is the segment's own, whatever its value
                inPointer[0] = pointer;
                // decodeAscii returns on PAD, any latch or UNLATCH, with the cursor on that
                // codeword, so the checks above handle it next.
                if (encoding == E_ASCII)
                    this.decodeAscii(inPointer, ina, outPointer, outa, specialSymbols);
                else if (encoding == E_TEXT)
                {
                    // On return the cursor is on UNLATCH, on a lone last codeword, or at the end.
                    this.decodeC40(inPointer, ina, outPointer, outa, specialSymbols, true);
                    //If c40 not unlatched until the end => fallback to ascii at the end
                    if (inPointer[0] == ina.GetLength(0) - 1)
                        encoding = E_ASCII;
                }
                else if (encoding == E_C40)
                {
                    this.decodeC40(inPointer, ina, outPointer, outa, specialSymbols, false);
                    //If c40 not unlatched until the end => fallback to ascii at the end
                    if (inPointer[0] == ina.GetLength(0) - 1)
                        encoding = E_ASCII;
                }
                else if (encoding == E_BASE256)
                {
                    // The Base 256 length fixes where the field ends, so decoding simply resumes
                    // in ASCII.
                    this.decodeBase256(inPointer, ina, outPointer, outa, specialSymbols);
                    encoding = E_ASCII;
                }
                // Resumes wherever the segment decoder stopped.
                pointer = inPointer[0];

            }
            inPointer[0] = pointer;
        }

        /// <summary>
        /// Decodes ASCII codewords until PAD, a latch or UNLATCH, which it leaves under the cursor
        /// for decode. Function codewords write -1 to outa and a name to specialSymbols at the same
        /// index. Data codewords write one or two character values.
        /// </summary>
        private void decodeAscii(int[] inPointer, int[] ina, int[] outPointer, int[] outa, String[] specialSymbols)
        {
            int pointer = inPointer[0];
            int outIndex = outPointer[0];
            while (pointer < ina.GetLength(0))
            {
                // The function codewords carry no data of their own; each yields one marker entry.
                if (ina[pointer] == READER_PROGRAMMING)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex] = "READER_PROGRAMMING";
                    outIndex++;
                    continue;
                }
                else if (ina[pointer] == MACRO5)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex] = "MACRO5";
                    outIndex++;
                    continue;
                }
                else if (ina[pointer] == MACRO6)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex] = "MACRO6";
                    outIndex++;
                    continue;
                }
                else if (ina[pointer] == FNC1)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex] = "FNC1";
                    outIndex++;
                    continue;
                }
                else if (ina[pointer] == STRUCTURED_APPEND)
                {
                    // Reads the next three codewords as raw char values into the label. It does
                    // not interpret them.
                    pointer++;
                    if (!(pointer < ina.GetLength(0)))
                        throw new DecodeCWException("Counter after STRUCTURED_APPEND expected");
                    int count = 3; // the sequence indicator and the two file identification codewords
                    outa[outIndex] = -1;
                    string value = "";
                    for (int i = 0; i < count; i++)
                    {
                        if (!(pointer < ina.GetLength(0)))
                            throw new DecodeCWException("Codewords after STRUCTURED_APPEND expected");
                        value += (char)ina[pointer];
                        pointer++;
                    }
                    specialSymbols[outIndex] = "STRUCTURED_APPEND: " + value;
                    outIndex++;
                    continue;
                }
                else if (ina[pointer] == ECI)
                {
                    pointer++;
                    if (!(pointer < ina.GetLength(0)))
                        throw new DecodeCWException("Counter after ECI expected");
                    // The first designator codeword sets the count: up to 127 gives 1, 128–191
                    // gives 2, above that 3. For example, 200 reads three codewords. The raw
                    // values are appended as chars, not combined into a number.
                    int count = ina[pointer] <= 127 ? 1 : (ina[pointer] <= 191 ? 2 : 3); // the ECI designator's codewords
                    outa[outIndex] = -1;
                    string value = "";
                    for (int i = 0; i < count; i++)
                    {
                        if (!(pointer < ina.GetLength(0)))
                            throw new DecodeCWException("Codewords after ECI expected");
                        value += (char)ina[pointer];
                        pointer++;
                    }
                    specialSymbols[outIndex] = "ECI: " + value;
                    outIndex++;
                    continue;
                }
                else if (ina[pointer] == PAD)
                {
                    //end reached > PAD symbols
                    break;
                }
                else if (ina[pointer] == LATCH_C40)
                {
                    break;
                }
                else if (ina[pointer] == LATCH_BASE256)
                {
                    break;
                }
                else if (ina[pointer] == LATCH_ANSI)
                {
                    break;
                }
                else if (ina[pointer] == LATCH_EDIFACT)
                {
                    break;
                }
                else if (ina[pointer] == LATCH_TEXT)
                {
                    break;
                }
                else if (ina[pointer] == UNLATCH)
                {
                    break;
                }
                else if (ina[pointer] == SHIFT)
                {
                    pointer++;
                    if (!(pointer < ina.GetLength(0)))
                        throw new DecodeCWException("Codeword after SHIFT expected");
                    outa[outIndex++] = ina[pointer] - 1 + 128;
                    pointer++;
                    continue;
                }
                else
                {
                    // Values from 130 up give two digit characters. For example, 142 gives 12,
                    // which becomes 49 and 50 ('1', '2'). 229 gives 99.
                    if (ina[pointer] >= 130)
                    {
                        int digit1 = (ina[pointer] - 130) / 10 + 48;
                        int digit2 = (ina[pointer] - 130) % 10 + 48;

                        outa[outIndex++] = digit1;
                        outa[outIndex++] = digit2;
                        pointer++;
                        continue;
                    }
                    else if (ina[pointer] <= 128)
                    {
                        outa[outIndex++] = ina[pointer] - 1;
                        pointer++;
                        continue;
                    }
                    else
                        throw new DecodeCWException("Codeword not known: " + ina[pointer]);
                }

            }
            // Both cursors are written back only on normal return, not when an exception is
            // thrown.
            inPointer[0] = pointer;
            outPointer[0] = outIndex;
        }

        /// <summary>
        /// Reverses the 255-state randomizing for one codeword at a 1-based position. At position 1
        /// the subtracted value is 150, so 200 gives 50, and 100 gives -50 + 256 = 206.
        /// </summary>
        private int random255Inverse(int code, int position)
        {
            int c1 = ((149 * position) % 255) + 1;
            int t = code - c1;
            if (!(t < 0))
                return t;
            return t + 256;
        }

        /// <summary>
        /// Reverses the 253-state randomizing used for pad codewords. At position 2 the subtracted
        /// value is 298 % 253 + 1 = 46, so 175 gives 129. A result below 1 wraps by adding 254.
        /// </summary>
        private int random253Inverse(int code, int position)
        {
            int c2 = ((149 * position) % 253) + 1;
            int t = code - c2;
            if (!(t < 1))
                return t;
            return t + 254;
        }

        /// <summary>
        /// Runs decode once on a fixed codeword array. Failures are reported only as a printed
        /// stack trace.
        /// </summary>
        public static void main(string[] args)
        {
            DatamatrixCWDecoder decoder = new DatamatrixCWDecoder();
            int[] ina = new int[] { 230, 89, 238, 128, 88, 133, 225, 153, 174, 254, 239, 15, 123, 30, 102, 109, 39, 155, 18, 134, 129, 254, 231, 32, 7, 153, 43, 5, 154, 204, 198, 103, 52, 201, 95, 83, 233, 128, 239, 196, 86, 237, 132, 26, 177, 71, 234, 113, 21, 101, 116, 101, 104, 142, 164, 187, 164, 164, 164, 164, 129, 6 };

            int[] inPointer = new int[] { 0 };
            int[] outPointer = new int[] { 0 };
            // Twice the input length, since a digit-pair codeword writes two values.
            // specialSymbols has the same length so its indices line up with outa.
            int[] outa = new int[ina.GetLength(0) * 2];
            String[] specialSymbols = new string[outa.GetLength(0)];
            try
            {
                decoder.decode(inPointer, ina, outPointer, outa, specialSymbols);

            }
            catch (DecodeCWException e)
            {
                System.Console.WriteLine(e.StackTrace);
            }


        }

    }
}
