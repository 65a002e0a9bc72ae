using System;

namespace SELTANIA.Vision.Barcode.Datamatrix.RS
{
    public partial class ReedSolomonDM
    {
        /// <summary>
        /// In index form, -1 stands for the zero element, as the checks in encode rely on.
        /// </summary>
        public int[] alpha_to;
        public int[] index_of;
        public int[] gg;
        public int[] bb;
        public int mm = 4;
        public int nn = 0;
        public int tt2 = 6;
        public int kk = 0;
        private int[] pp = new int[]{1,1,0,0,1};


        /* Initialize the Reed-Solomon coder */
        public ReedSolomonDM(int mm, int[] pp, int k, int t2) {
            /* Initialize Reed-Solomon coder based on mm, pp, k, t2 */
            
            this.mm = mm; // symbol bit size
	        // Field size minus one; for example, mm = 8 gives 255. Exponents in index form are
	        // taken modulo this.
	        nn = (int) (Math.Pow(2, mm)-1); // nn = 2^mm -1 block size
            tt2 = t2; // 2*error correction size
            kk = k; // message block size 
            this.pp = pp; // poly bits for generation of galois field
            alpha_to = new int[nn+1];
            index_of = new int[nn+1];
            gg = new int[t2+1];
            bb = new int[t2];

            // Order matters: gen_poly reads alpha_to and index_of, so the field tables must exist
            // first.
            generate_gf();
            gen_poly();

        }
        // Generate the generator polynomial
        private void gen_poly() {
            int i, j;

            // Builds g(X) as the product of (X + alpha^i) for i = 1..tt2, multiplying in one
            // factor per pass of the loop.
            gg[0] = 2;    /* primitive element alpha = 2  for GF(2**mm)  */
            gg[1] = 1;    /* g(x) = (X+alpha) initially */
            for (i=2; i<=tt2; i++) {
                gg[i] = 1;
                for (j=i-1; j>0; j--){
                    if (gg[j] != 0) gg[j] = gg[j-1]^ alpha_to[(index_of[gg[j]]+i)%nn];
                    else gg[j] = gg[j-1];
                }
                gg[0] = alpha_to[(index_of[gg[0]]+i)%nn];     /* gg[0] can never be zero */
            }
            /*  convert gg[] to index form for quicker encoding */
            for (i=0; i<=tt2; i++) gg[i] = index_of[gg[i]];
        }

        /* Encoder for Reed Solomon code in index form
         * codeword is c(X) = data(X)*X**tt2 + b(X)
         */
        /* data[] is input and bb[] is output in polynomial form.
        Encoding is done by using a feedback shift register, and the code word is
        shifted out serially. For speed, the shifting operation is simulated by Exclusive-OR'ing
        the incoming data symbol with the feedback register and shifting the entire register
        once. Parity symbols recorded in bb[].
        */
        public int[]
        encode(int[] data)
        {
            int i, j; 
    	    int feedback;
    	    
            // bb is reused across calls, so the parity is cleared before each encode.
            for (i=0; i<tt2; i++) bb[i] = 0;
            // data must hold at least kk symbols, and they enter from the highest index down.
            for (i=kk-1; i>=0; i--) {
                feedback = index_of[data[i] ^ bb[tt2-1]];
                if (feedback != -1)    { /* non-zero feedback term */
                    for (j = tt2-1; j>0; j--)  {
                        if (gg[j] != -1) bb[j] = bb[j-1]^alpha_to[(gg[j]+feedback)%nn];
                        else bb[j] = bb[j-1];
                    }
                    bb[0] = alpha_to[(gg[0]+feedback)%nn];
                }
                else { /* feedback term is zero. encoder becomes a single bb[0] shift register */
                    for (j = tt2-1; j>0; j--) bb[j] = bb[j-1];
                    bb[0] = 0;
                }
            }
        
            // The result is nn long: parity in 0..tt2-1, data in tt2..tt2+kk-1, and any remaining
            // entries left zero when kk+tt2 < nn.
            int[] retval = new int[nn];
            for (i=0; i<tt2; i++) retval[i] = bb[i];
            for (i=0; i<kk; i++) retval[i+tt2] = data[i];
        
            return retval;
        }
    }
}
