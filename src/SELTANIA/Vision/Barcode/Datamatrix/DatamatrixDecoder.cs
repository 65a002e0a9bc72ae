/*
 * Reads the data codewords of a square ECC 200 symbol from its region bitmaps. setConfiguration
 * must pick a row of the size table first. getCodewords then joins the regions into one mapping
 * matrix and has placeModules label each cell with its codeword and bit. It packs the dark modules
 * into codewords and lets checkBlocks recompute each block's ECC. placeModules, utah, corner and
 * module all work on nrow, ncol and placement, which getCodewords sets beforehand.
 */
using System;
using SELTANIA.Vision.Barcode.Datamatrix.RS;

namespace SELTANIA.Vision.Barcode.Datamatrix
{
    /**
    * Turns the module bitmaps of the data regions of an ECC 200 symbol into its data codewords:
    * module placement, de-interleaving and an ECC check of every block.
    */
    public class DatamatrixDecoder
    {
        public static int ROWDATA = 1, COLDATA = 2, REGIONS = 3;
        private static int SIZE = 0, DATACW = 4, ECCCW = 5, BLOCKS = 6;

        // One row per ECC 200 square symbol: size, data region rows and columns, regions, data and ECC codewords, blocks
        public static int[][] configuration = new int[][] {
            new int[] {10, 8, 8, 1, 3, 5, 1},
            new int[] {12, 10, 10, 1, 5, 7, 1},
            new int[] {14, 12, 12, 1, 8, 10, 1},
            new int[] {16, 14, 14, 1, 12, 12, 1},
            new int[] {18, 16, 16, 1, 18, 14, 1},
            new int[] {20, 18, 18, 1, 22, 18, 1},
            new int[] {22, 20, 20, 1, 30, 20, 1},
            new int[] {24, 22, 22, 1, 36, 24, 1},
            new int[] {26, 24, 24, 1, 44, 28, 1},
            new int[] {32, 14, 14, 4, 62, 36, 1},
            new int[] {36, 16, 16, 4, 86, 42, 1},
            new int[] {40, 18, 18, 4, 114, 48, 1},
            new int[] {44, 20, 20, 4, 144, 56, 1},
            new int[] {48, 22, 22, 4, 174, 68, 1},
            new int[] {52, 24, 24, 4, 204, 84, 2},
            new int[] {64, 14, 14, 16, 280, 112, 2},
            new int[] {72, 16, 16, 16, 368, 144, 4},
            new int[] {80, 18, 18, 16, 456, 192, 4},
            new int[] {88, 20, 20, 16, 576, 224, 4},
            new int[] {96, 22, 22, 16, 696, 272, 4},
            new int[] {104, 24, 24, 16, 816, 336, 6},
            new int[] {120, 18, 18, 36, 1050, 408, 6},
            new int[] {132, 20, 20, 36, 1304, 496, 8},
            new int[] {144, 22, 22, 36, 1558, 620, 10}
        };

        // The Datamatrix Galois field polynomial x^8+x^5+x^3+x^2+1 (301)
        private static int[] FIELD = new int[] {1, 0, 1, 1, 0, 1, 0, 0, 1};

        /// <summary>
        /// This is null until setConfiguration runs, and getCodewords then fails with a
        /// NullReferenceException.
        /// </summary>
        private int[] config;
        private int nrow, ncol;
        /// <summary>
        /// Rebuilt on each getCodewords call; cells still 0 after placeModules hold no codeword
        /// bit.
        /// </summary>
        private int[,] placement;

        public void setConfiguration(int c)
        {
            config = configuration[c];
        }

        /**
        * regions: one bitmap per region, [row from the bottom][column from the left], finder border
        * included; bottom row of regions first, left to right.
        */
        public int[] getCodewords(int[][][] regions, int regionRows, int regionColumns)
        {
            // A 32x32 symbol has 4 regions, given for example as 2 rows by 2 columns of regions
            // with 4 bitmaps.
            if (regionRows * regionColumns != config[REGIONS] || regions.GetLength(0) != config[REGIONS])
                throw new DecodeCWException("Regions do not match the symbol size " + config[SIZE]);
            int n = config[ROWDATA];
            nrow = regionRows * n;
            ncol = regionColumns * n;

            // The mapping matrix without the finder and alignment patterns, row 0 on top
            int[,] matrix = new int[nrow, ncol];
            for (int ry = 0; ry < regionRows; ry++)
                for (int rx = 0; rx < regionColumns; rx++)
                {
                    int[][] region = regions[ry * regionColumns + rx];
                    // The r + 1 and c + 1 indexes skip the border, and nrow - 1 - ... puts the
                    // bottom rows last. For example, with n = 8 and one region, bitmap row 1 fills
                    // matrix row 7.
                    for (int r = 0; r < n; r++)
                        for (int c = 0; c < n; c++)
                            matrix[nrow - 1 - (ry * n + r), rx * n + c] = region[r + 1][c + 1];
                }

            int total = config[DATACW] + config[ECCCW];
            int[] codewords = new int[total];
            // This must start zeroed, because placeModules fills a cell only while it is still 0.
            placement = new int[nrow, ncol];
            placeModules();
            for (int r = 0; r < nrow; r++)
                for (int c = 0; c < ncol; c++)
                {
                    int v = placement[r, c];
                    // Bit 1 is the most significant, so v = 23 sets 1 << 5 = 32 in codeword index
                    // 1. Cells left at 0 are skipped.
                    if (v >= 10 && matrix[r, c] != 0)
                        codewords[v / 10 - 1] |= 1 << (8 - v % 10);
                }

            checkBlocks(codewords);

            // Only the data codewords are returned, for example 142, 164, 186 for the 10x10 test
            // sample.
            int[] data = new int[config[DATACW]];
            Array.Copy(codewords, data, data.Length);
            return data;
        }

        /** Every interleaved block must have the ECC codewords that its data codewords give. */
        private void checkBlocks(int[] codewords)
        {
            int blocks = config[BLOCKS];
            // Blocks share the ECC equally; for example, 84 ECC codewords in 2 blocks gives 42
            // each.
            int eccLength = config[ECCCW] / blocks;
            for (int b = 0; b < blocks; b++)
            {
                // Block b owns indexes b, b + blocks, and so on, which gives ceil((DATACW - b) /
                // blocks). For example, 1558 codewords in 10 blocks gives 156 for block 0 and 155
                // for block 8.
                int dataLength = (config[DATACW] - b + blocks - 1) / blocks;
                // ReedSolomonDM takes the first codeword as the highest power: last index
                int[] data = new int[dataLength];
                for (int i = 0; i < dataLength; i++)
                    data[dataLength - 1 - i] = codewords[b + i * blocks];
                ReedSolomonDM rs = new ReedSolomonDM(8, FIELD, dataLength, eccLength);
                int[] parity = rs.encode(data);
                // Parity comes back last codeword first, hence parity[eccLength - 1 - i]. The ECC
                // is only recomputed and compared, not used to correct, so one wrong codeword
                // rejects the symbol.
                for (int i = 0; i < eccLength; i++)
                    if (parity[eccLength - 1 - i] != codewords[config[DATACW] + b + i * blocks])
                        throw new DecodeCWException("ECC error in block " + b);
            }
        }

        // ECC 200 module placement: placement[row, col] = 10 * codeword number (from 1) + bit (1 is the most significant)
        private void placeModules()
        {
            int chr = 1, row = 4, col = 0;
            do
            {
                // Each corner shape fits only some matrix sizes. The second and third exclude each
                // other, since ncol % 8 == 4 implies ncol % 4 == 0.
                if (row == nrow && col == 0) corner(chr++, new int[] {nrow - 1, 0, nrow - 1, 1, nrow - 1, 2, 0, ncol - 2, 0, ncol - 1, 1, ncol - 1, 2, ncol - 1, 3, ncol - 1});
                if (row == nrow - 2 && col == 0 && ncol % 4 != 0) corner(chr++, new int[] {nrow - 3, 0, nrow - 2, 0, nrow - 1, 0, 0, ncol - 4, 0, ncol - 3, 0, ncol - 2, 0, ncol - 1, 1, ncol - 1});
                if (row == nrow - 2 && col == 0 && ncol % 8 == 4) corner(chr++, new int[] {nrow - 3, 0, nrow - 2, 0, nrow - 1, 0, 0, ncol - 2, 0, ncol - 1, 1, ncol - 1, 2, ncol - 1, 3, ncol - 1});
                if (row == nrow + 4 && col == 2 && ncol % 8 == 0) corner(chr++, new int[] {nrow - 1, 0, nrow - 1, ncol - 1, 0, ncol - 3, 0, ncol - 2, 0, ncol - 1, 1, ncol - 3, 1, ncol - 2, 1, ncol - 1});
                do
                {
                    // Skips cells already taken by a corner shape and anchors past the bottom or
                    // left edge.
                    if (row < nrow && col >= 0 && placement[row, col] == 0) utah(row, col, chr++);
                    row -= 2;
                    col += 2;
                } while (row >= 0 && col < ncol);
                row += 1;
                col += 3;
                do
                {
                    if (row >= 0 && col < ncol && placement[row, col] == 0) utah(row, col, chr++);
                    row += 2;
                    col -= 2;
                } while (row < nrow && col >= 0);
                row += 3;
                col += 1;
            } while (row < nrow || col < ncol);
        }

        /// <summary>
        /// Places eight modules in a block ending at (row, col): bits 1-2 two rows up, bits 3-5 one
        /// row up and bits 6-8 on the row itself, so the least significant bit sits at (row, col).
        /// </summary>
        private void utah(int row, int col, int chr)
        {
            module(row - 2, col - 2, chr, 1);
            module(row - 2, col - 1, chr, 2);
            module(row - 1, col - 2, chr, 3);
            module(row - 1, col - 1, chr, 4);
            module(row - 1, col, chr, 5);
            module(row, col - 2, chr, 6);
            module(row, col - 1, chr, 7);
            module(row, col, chr, 8);
        }

        private void corner(int chr, int[] rowsCols)
        {
            for (int bit = 1; bit <= 8; bit++)
                module(rowsCols[2 * bit - 2], rowsCols[2 * bit - 1], chr, bit);
        }

        private void module(int row, int col, int chr, int bit)
        {
            // A position off the top wraps to the bottom with a column shift. For nrow = 8, (8 +
            // 4) % 8 = 4, so there is no shift; nrow = 10 moves the column back 2. The left edge
            // wraps the same way, shifting the row.
            if (row < 0)
            {
                row += nrow;
                col += 4 - ((nrow + 4) % 8);
            }
            if (col < 0)
            {
                col += ncol;
                row += 4 - ((ncol + 4) % 8);
            }
            placement[row, col] = 10 * chr + bit;
        }
    }
}
