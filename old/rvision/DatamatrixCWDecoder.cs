/*
 * Turns a sequence of Data Matrix data codewords into character values, starting in ASCII mode and
 * switching to C40, Text or Base 256 segments as latch codewords appear. decode is the entry
 * point: it skips pads, tracks the current and previous mode, and hands each segment to
 * decodeAscii, decodeC40 or decodeBase256. Each of these consumes codewords until it reaches one
 * that decode must handle. Input and output positions travel between the methods as one-element
 * int arrays, so each callee advances the shared inPointer and outPointer and decode resumes from
 * inPointer[0]. Function codewords such as FNC1 put -1 into outa and their name into
 * specialSymbols at the same index, while Base 256 bytes and trailing pads are un-randomized by
 * position.
 */
using System;

namespace SELTANIA.Vision.Barcode.Datamatrix
{
    /// <summary>
    /// While decoding, the mode lives in decode's local variables and the positions live in the
    /// caller's pointer arrays, not in this object's fields.
    /// </summary>
    public class DatamatrixCWDecoder
    {
        /// <summary>
        /// Compared in decodeC40 with the third value of each unpacked triplet, to tell a padding
        /// value from a real one.
        /// </summary>
        private static int C40_PAD = 0;

        /// <summary>
        /// Pad codeword in ASCII mode: decodeAscii stops on it, and decode then skips it together
        /// with any following pads, comparing the later ones after random253Inverse.
        /// </summary>
        private static int PAD = 129;
        /// <summary>
        /// Codeword values that decode and decodeAscii compare raw, before any un-randomizing;
        /// decodeC40 checks only UNLATCH and LATCH_C40 among them.
        /// </summary>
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

        /// <summary>
        /// Mode identifiers that decode keeps in its locals encoding and lastEncoding to choose the
        /// segment decoder.
        /// </summary>
        public static int E_ASCII = 0;

        public static int E_C40 = 1;

        public static int E_TEXT = 2;

        public static int E_BASE256 = 3;

        public static int E_NONE = 4;

        public static int E_AUTO = 5;

        /// <summary>
        /// Lookup from output value to the C40 value sequence that encodes it: the array index is
        /// the decoded value, and the entry lists one to four values in order. getNextCharFromC40
        /// searches by sequence and length, so the lowest index holding a sequence wins. Entries
        /// 128 to 255 repeat entries 0 to 127 with 1, 30 in front; for example, entry 5 is {0, 5}
        /// and entry 133 is {1, 30, 0, 5}.
        /// </summary>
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
        /// <summary>
        /// Reads a Base 256 segment whose length codeword sits at inPointer[0], the codeword just
        /// after the latch, then copies that many bytes to outa. Every codeword, the length
        /// included, is un-randomized with random255Inverse at its index plus one, so index 0
        /// counts as position 1.
        /// </summary>
        public void decodeBase256(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols)
        {
            // A latch as the last codeword leaves no room for a length codeword.
            if (inPointer[0] >= ina.GetLength(0))
            {
                throw new DecodeCWException("Length after BASE256 latch expected");
            }

            // A value below 250 is the byte count itself, while 250 and above means a second
            // length codeword follows.
            int r = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
            int count = 0;
            if (r < 250)
            {
                count = r;
                // Example: with 10 codewords and the length at index 4, a length of 0 gives 10 - 4
                // - 1 = 5, which covers indices 5 to 9.
                if (r == 0) count = ina.GetLength(0) - inPointer[0] - 1; // 0: the field goes on to the end of the symbol
            }
            else
            {
                // Example: a first length of 251 becomes 2, and a second length of 10 then gives 2
                // * 250 + 10 = 510 bytes.
                r -= 249;
                inPointer[0]++;
                if (inPointer[0] >= ina.GetLength(0))
                {
                    throw new DecodeCWException("Length codeword after BASE256 expected");
                }

                int y = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
                count = r * 250 + y;
            }

            // Steps past the last length codeword so that the copy starts at the first data byte.
            inPointer[0]++;
            for (int i = 0; i < count; i++)
            {
                // Both bounds are checked before each byte, so a count larger than the remaining
                // input or output throws at the first byte without a slot. Any bytes already
                // copied stay in outa.
                if (inPointer[0] < 0 || inPointer[0] >= ina.GetLength(0))
                {
                    throw new DecodeCWException("Codewords after BASE256 expected");
                }

                if (outPointer[0] < 0 || outPointer[0] >= outa.GetLength(0))
                {
                    throw new DecodeCWException("BASE256 data exceeds output capacity");
                }

                // For codewords 0 to 255 the un-randomized value also stays within 0 to 255. No
                // specialSymbols entry is written for these bytes.
                outa[outPointer[0]] = random255Inverse(ina[inPointer[0]], inPointer[0] + 1);
                inPointer[0]++;
                outPointer[0]++;
            }
        }

        /// <summary>
        /// Decodes one C40 or Text segment in two passes. The first pass unpacks codeword pairs
        /// into C40 values in numbers. The second pass turns those values into output values
        /// through getNextCharFromC40, and in textMode it also swaps the case of letters.
        /// </summary>
        private void decodeC40(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols, bool textMode)
        {
            int pointer = inPointer[0];
            int outIndex = outPointer[0];
            // Each pair yields at most three values, so 1.5 values per input codeword is enough
            // even when the segment runs to the end of ina.
            int[] numbers = new int[(int)Math.Ceiling(ina.GetLength(0) * 1.5)];
            int len = 0;
            int i;
            for (i = pointer; i < ina.GetLength(0); i++)
            {
                // A single leftover codeword cannot form a pair. decode then sees inPointer[0] at
                // the last index and decodes that codeword in ASCII.
                if (i == ina.GetLength(0) - 1)
                {
                    break;
                }

                // UNLATCH ends the segment, and i stays on it so that decode reads it next and
                // restores the earlier mode.
                if (ina[i] == UNLATCH)
                {
                    bool remHalfLetter = false;
                    if (len > 0)
                    {
                        if (numbers[len - 1] == 1)
                        {
                            remHalfLetter = true;
                        }

                        if (numbers[len - 1] == 2)
                        {
                            remHalfLetter = true;
                        }
                    }

                    if (len > 1)
                    {
                        if (numbers[len - 1] == 30 && numbers[len - 2] == 1)
                        {
                            remHalfLetter = true;
                        }

                        if (numbers[len - 1] == 30 && numbers[len - 2] == 2)
                        {
                            remHalfLetter = true;
                        }
                    }

                    if (i < ina.GetLength(0))
                    {
                        if (remHalfLetter)
                        {
                            // the half letter is dropped below: its letter follows UNLATCH in ASCII, where decode reads it
                        }
                    }

                    break;
                }

                if (i < ina.GetLength(0) - 1)
                {
                    int cw1 = ina[i++];
                    int cw2 = ina[i];
                    // The two codewords hold a base-40 triplet plus one. Example: 91 and 11 give
                    // 91 * 256 + 11 - 1 = 23306, which splits into 14, 22 and 26.
                    int value = cw1 * 256 + cw2;
                    value--;
                    int value1 = value / 1600;
                    int value2 = value % 1600 / 40;
                    int value3 = value % 40;
                    // value1 and value2 are always stored; only value3 can be dropped.
                    numbers[len++] = value1;
                    numbers[len++] = value2;
                    // a Shift 1 in the third place pads only the last triplet
                    if (value3 != C40_PAD || (i < ina.GetLength(0) - 2 && ina[i + 1] != UNLATCH && ina[i + 1] != LATCH_C40))
                    {
                        // i is on the second codeword of the pair, so fewer than two codewords
                        // after it, or a next codeword of UNLATCH or LATCH_C40, counts as the end
                        // of the segment for a zero value3.
                        numbers[len++] = value3;
                    }
                }
            }

            // A one-element array lets getNextCharFromC40 advance the position by the length of
            // the sequence it matched.
            int[] numberPointer = new int[1];
            // a shift left without its value at the end of the segment is dropped
            while (numberPointer[0] < len && !(numberPointer[0] == len - 1 && numbers[numberPointer[0]] <= 2))
            {
                int number = getNextCharFromC40(numbers, numberPointer);
                // A position past len means the matched sequence reached into unfilled zeros
                // beyond this segment's values.
                if (numberPointer[0] > len)
                {
                    break; // a half letter, its value not in this segment
                }

                if (number == -1)
                {
                    // numberPointer[0] is not moved on a failed match, so the message shows the
                    // value that starts the unmatched sequence.
                    throw new DecodeCWException("Could not decode C40 value " + numbers[numberPointer[0]]);
                }

                if (textMode)
                {
                    char letter = (char)(number % 128); // an upper shifted letter swaps its case too
                    string text = "" + letter;
                    if (letter >= 'a' && letter <= 'z')
                    {
                        text = text.ToUpper();
                    }

                    if (letter >= 'A' && letter <= 'Z')
                    {
                        text = text.ToLower();
                    }

                    // The part above 127 is added back. Example: value 193 gives letter 65, which
                    // swaps to 97, and adding 128 gives 225; a value of 50 has no letter and stays
                    // 50.
                    number = text[0] + number / 128 * 128;
                }

                // There is no bound check here, so outa must have room for up to three values per
                // codeword pair.
                outa[outIndex++] = number;
            }

            // i is the UNLATCH index, the last index or the input length, matching the three ways
            // the first pass can end.
            inPointer[0] = i;
            outPointer[0] = outIndex;
        }

        /// <summary>
        /// Picks the length of the C40 sequence starting at inPointer[0] and looks that length up
        /// in C40Codes by exact match. On a match it returns the table index and moves inPointer[0]
        /// past the sequence; otherwise it returns -1 and leaves inPointer[0] where it was. A value
        /// from 0 to 2 takes one following value, 1 then 30 takes a third, and a fourth is added if
        /// that third is 0 to 2. Examples: [14] returns 65, [1, 30, 14] returns 193 and [1, 30, 0,
        /// 5] returns 133.
        /// </summary>
        private int getNextCharFromC40(int[] numbers, int[] inPointer)
        {
            int length = 1;
            int pointer = inPointer[0];
            // Lookahead is checked against the capacity of numbers rather than the count of filled
            // values, so zeros past the filled part can join a sequence.
            if (numbers[pointer] <= 2 && pointer + 1 < numbers.GetLength(0))
            {
                length = 2;
            }

            if (numbers[pointer] == 1 && pointer + 2 < numbers.GetLength(0) && numbers[pointer + 1] == 30)
            {
                length = 3;
                if (pointer + 3 < numbers.GetLength(0) && numbers[pointer + 2] <= 2)
                {
                    length = 4;
                }
            }

            // Only entries of the chosen length are compared, so [1, 30] on its own matches
            // nothing and yields -1.
            for (int code = 0; code < C40Codes.GetLength(0); code++)
            {
                if (C40Codes[code].GetLength(0) == length)
                {
                    bool found = true;
                    for (int j = 0; j < length; j++)
                    {
                        if (C40Codes[code][j] != numbers[pointer + j])
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found)
                    {
                        inPointer[0] = pointer + length;
                        return code;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Runs the mode state machine over ina from inPointer[0], and on a normal return leaves
        /// inPointer[0] at the length of ina. Each pass first handles a pad run or a mode codeword.
        /// It then calls the decoder for the current mode and resumes at the position that decoder
        /// left in inPointer[0].
        /// </summary>
        public void decode(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols)
        {
            int pointer = inPointer[0];
            // The mode starts in ASCII. lastEncoding holds the mode in force before the latest
            // latch, and UNLATCH returns to it.
            int encoding = E_ASCII;
            int lastEncoding = encoding;
            while (pointer < ina.GetLength(0))
            {
                // The first pad is compared raw; later ones are compared after random253Inverse at
                // their index plus one. Example: at index 1 the subtracted value is 149 * 2 % 253
                // + 1 = 46, so codeword 175 becomes 129 and is skipped.
                if (ina[pointer] == PAD)
                {
                    pointer++;
                    while (pointer < ina.GetLength(0) && random253Inverse(ina[pointer], pointer + 1) == PAD)
                    {
                        pointer++;
                    }

                    // Pads that run to the end finish decoding. Otherwise the first non-pad
                    // codeword falls through to the checks below.
                    if (pointer >= ina.GetLength(0))
                    {
                        break;
                    }
                }

                // Inside C40 or Text, LATCH_C40 switches back to ASCII and is consumed, with
                // nothing decoded on this pass.
                if (ina[pointer] == LATCH_C40 && (encoding == E_C40 || encoding == E_TEXT))
                {
                    lastEncoding = encoding;
                    encoding = E_ASCII;
                    pointer++;
                    continue;
                }

                // A latch only changes the mode and steps past itself; the segment decoder runs on
                // this same pass from the next codeword.
                if (ina[pointer] == LATCH_C40 && encoding != E_C40 && encoding != E_TEXT)
                {
                    lastEncoding = encoding;
                    encoding = E_C40;
                    pointer++;
                }
                else if (ina[pointer] == LATCH_BASE256)
                {
                    lastEncoding = encoding;
                    encoding = E_BASE256;
                    pointer++;
                }
                else if (ina[pointer] == LATCH_TEXT)
                {
                    lastEncoding = encoding;
                    encoding = E_TEXT;
                    pointer++;
                }
                else if (ina[pointer] == LATCH_ANSI)
                {
                    // ANSI and EDIFACT segments cannot be decoded here, so their latches end
                    // decoding with an exception.
                    throw new DecodeCWException("ANSI latch not supported");
                }
                else if (ina[pointer] == LATCH_EDIFACT)
                {
                    throw new DecodeCWException("EDIFACT latch not supported");
                }
                else if (ina[pointer] == UNLATCH)
                {
                    // lastEncoding is not changed here. Example: ASCII, then LATCH_C40, pairs and
                    // UNLATCH puts the mode back to ASCII.
                    encoding = lastEncoding;
                    pointer++;
                    continue;
                }

                // after a latch the next codeword is the segment's own, whatever its value
                inPointer[0] = pointer;
                if (encoding == E_ASCII)
                {
                    // decodeAscii stops on any codeword decode must handle itself, so the next
                    // pass starts on that codeword.
                    decodeAscii(inPointer, ina, outPointer, outa, specialSymbols);
                }
                else if (encoding == E_TEXT)
                {
                    decodeC40(inPointer, ina, outPointer, outa, specialSymbols, textMode: true);
                    // One codeword left over after a C40 or Text segment is decoded in ASCII on
                    // the next pass.
                    if (inPointer[0] == ina.GetLength(0) - 1)
                    {
                        encoding = E_ASCII;
                    }
                }
                else if (encoding == E_C40)
                {
                    decodeC40(inPointer, ina, outPointer, outa, specialSymbols, textMode: false);
                    if (inPointer[0] == ina.GetLength(0) - 1)
                    {
                        encoding = E_ASCII;
                    }
                }
                else if (encoding == E_BASE256)
                {
                    decodeBase256(inPointer, ina, outPointer, outa, specialSymbols);
                    // A Base 256 segment ends at its encoded length, so decoding continues in
                    // ASCII without an unlatch.
                    encoding = E_ASCII;
                }

                // Each decoder reports where it stopped through inPointer[0]; without this reload
                // the loop would decode the same codewords again.
                pointer = inPointer[0];
            }

            inPointer[0] = pointer;
        }

        /// <summary>
        /// Decodes ASCII-mode codewords from inPointer[0] until it meets a pad, latch or UNLATCH
        /// codeword, which it leaves at inPointer[0] for decode. outa and specialSymbols share
        /// outIndex, so each function codeword's name lands at the same index as its -1.
        /// </summary>
        private void decodeAscii(int[] inPointer, int[] ina, int[] outPointer, int[] outa, string[] specialSymbols)
        {
            int pointer = inPointer[0];
            int outIndex = outPointer[0];
            while (pointer < ina.GetLength(0))
            {
                // A -1 in outa marks a slot whose meaning is the name stored at the same index in
                // specialSymbols.
                if (ina[pointer] == READER_PROGRAMMING)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex++] = "READER_PROGRAMMING";
                    continue;
                }

                if (ina[pointer] == MACRO5)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex++] = "MACRO5";
                    continue;
                }

                if (ina[pointer] == MACRO6)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex++] = "MACRO6";
                    continue;
                }

                if (ina[pointer] == FNC1)
                {
                    pointer++;
                    outa[outIndex] = -1;
                    specialSymbols[outIndex++] = "FNC1";
                    continue;
                }

                if (ina[pointer] == STRUCTURED_APPEND)
                {
                    pointer++;
                    if (pointer >= ina.GetLength(0))
                    {
                        throw new DecodeCWException("Counter after STRUCTURED_APPEND expected");
                    }

                    int count = 3; // the sequence indicator and the two file identification codewords
                    outa[outIndex] = -1;
                    string value = "";
                    for (int i = 0; i < count; i++)
                    {
                        if (pointer >= ina.GetLength(0))
                        {
                            throw new DecodeCWException("Codewords after STRUCTURED_APPEND expected");
                        }

                        // Codewords are kept raw, each cast to one char, without un-randomizing or
                        // arithmetic.
                        value += (char)ina[pointer];
                        pointer++;
                    }

                    specialSymbols[outIndex++] = "STRUCTURED_APPEND: " + value;
                    continue;
                }

                if (ina[pointer] == ECI)
                {
                    pointer++;
                    if (pointer >= ina.GetLength(0))
                    {
                        throw new DecodeCWException("Counter after ECI expected");
                    }

                    // Example: a first codeword of 150 gives a count of two, so ECI, 150 and the
                    // codeword after it become one output slot.
                    int count = ina[pointer] <= 127 ? 1 : (ina[pointer] <= 191 ? 2 : 3); // the ECI designator's codewords
                    outa[outIndex] = -1;
                    string value = "";
                    for (int j = 0; j < count; j++)
                    {
                        if (pointer >= ina.GetLength(0))
                        {
                            throw new DecodeCWException("Codewords after ECI expected");
                        }

                        value += (char)ina[pointer];
                        pointer++;
                    }

                    specialSymbols[outIndex++] = "ECI: " + value;
                    continue;
                }

                // These codewords belong to decode; breaking leaves pointer on them so that decode
                // can skip pads or switch mode.
                if (ina[pointer] == PAD)
                {
                    break;
                }

                if (ina[pointer] == LATCH_C40)
                {
                    break;
                }

                if (ina[pointer] == LATCH_BASE256)
                {
                    break;
                }

                if (ina[pointer] == LATCH_ANSI)
                {
                    break;
                }

                if (ina[pointer] == LATCH_EDIFACT)
                {
                    break;
                }

                if (ina[pointer] == LATCH_TEXT)
                {
                    break;
                }

                if (ina[pointer] == UNLATCH)
                {
                    break;
                }

                // SHIFT adds 128 to the ASCII value of the next codeword. Example: 66 becomes 65 +
                // 128 = 193.
                if (ina[pointer] == SHIFT)
                {
                    pointer++;
                    if (pointer >= ina.GetLength(0))
                    {
                        throw new DecodeCWException("Codeword after SHIFT expected");
                    }

                    outa[outIndex++] = ina[pointer] - 1 + 128;
                    pointer++;
                }
                else if (ina[pointer] >= 130)
                {
                    // Codewords from 130 up hold a two-digit number plus 130, written out as two
                    // ASCII digit codes. Example: 142 gives 12, so the output is 49 and 50.
                    int digit1 = (ina[pointer] - 130) / 10 + 48;
                    int digit2 = (ina[pointer] - 130) % 10 + 48;
                    outa[outIndex++] = digit1;
                    outa[outIndex++] = digit2;
                    pointer++;
                }
                else
                {
                    if (ina[pointer] > 128)
                    {
                        throw new DecodeCWException("Codeword not known: " + ina[pointer]);
                    }

                    // Other codewords hold the value plus one. Example: 66 gives 65.
                    outa[outIndex++] = ina[pointer] - 1;
                    pointer++;
                }
            }

            inPointer[0] = pointer;
            outPointer[0] = outIndex;
        }

        /// <summary>
        /// Undoes the 255-state randomizing for a codeword at a 1-based position. It subtracts (149
        /// * position % 255) + 1 and adds 256 to a negative result. Example: position 1 gives 150,
        /// so 182 becomes 32 and 100 becomes 206.
        /// </summary>
        private int random255Inverse(int code, int position)
        {
            int c1 = 149 * position % 255;
            c1++;
            int t = code - c1;
            if (t >= 0)
            {
                return t;
            }

            return t + 256;
        }

        /// <summary>
        /// Same scheme with modulus 253, but it adds 254 whenever the difference is below 1. That
        /// keeps results for codewords 1 to 254 within 1 to 254.
        /// </summary>
        private int random253Inverse(int code, int position)
        {
            int c2 = 149 * position % 253;
            c2++;
            int t = code - c2;
            if (t >= 1)
            {
                return t;
            }

            return t + 254;
        }

        /// <summary>
        /// Runs decode once over a fixed codeword array. outa gets twice the input length because
        /// no mode here writes more than two values per codeword. specialSymbols matches outa so
        /// that names share its indices.
        /// </summary>
        public static void main(string[] args)
        {
            DatamatrixCWDecoder decoder = new DatamatrixCWDecoder();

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

            // Both positions start at 0; decode moves them, and the results stay in outa and
            // specialSymbols.
            int[] inPointer = new int[1] { 0 };
            int[] outPointer = new int[1] { 0 };
            int[] outa = new int[ina.GetLength(0) * 2];
            string[] specialSymbols = new string[outa.GetLength(0)];
            try
            {
                decoder.decode(inPointer, ina, outPointer, outa, specialSymbols);
            }
            catch (DecodeCWException ex)
            {
                // On a decoding error only the stack trace is printed, not the exception message.
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
