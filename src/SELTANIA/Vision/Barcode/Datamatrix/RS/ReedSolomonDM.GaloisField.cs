using System;

namespace SELTANIA.Vision.Barcode.Datamatrix.RS
{
    public partial class ReedSolomonDM
    {
        /* Generate GF(2**mm) from the polynomial pp: alpha_to[i] is alpha**i, index_of its inverse (index_of[0] = -1) */
        private void generate_gf()
        {
            // Packs coefficients pp[0..mm] into a bit mask, bit i set when pp[i] is non-zero.
            int poly = 0;
            for (int i = 0; i <= mm; i++)
                if (pp[i] != 0) poly |= 1 << i;

            int x = 1;
            for (int i = 0; i < nn; i++)
            {
                alpha_to[i] = x;
                index_of[x] = i;
                x <<= 1;
                // A carry into bit mm is cleared by XOR with poly, which keeps x inside the field.
                if ((x & (1 << mm)) != 0) x ^= poly;
            }
            // The loop never yields 0, so index_of[0] is set here; -1 marks that zero has no
            // logarithm.
            index_of[0] = -1;
        }
    }
}
