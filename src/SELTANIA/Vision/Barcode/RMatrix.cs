/*
 * Holds a dense matrix of doubles indexed [row, column] and builds new matrices from it for sums,
 * scalar and matrix products, transposes and inverses. Each of these operations returns a fresh
 * RMatrix and leaves its operands unchanged. The only in-place changes come from setValue, or from
 * writes to an array passed to the double[,] constructor, since that array is kept rather than
 * copied.
 */
namespace SELTANIA.Vision.Barcode
{
    #region RMatrix    
    class RMatrix
    {
        private int rows;
        private int columns;
        private double[,] data;

        public RMatrix(double[,] d, int r, int c)
        {
            // Keeps the caller's array itself, so later writes to it show up in this matrix and
            // the other way round.
            rows = r;
            columns = c;
            data = d;
        }

        public RMatrix(int[,] d, int r, int c)
        {
            rows = r;
            columns = c;
            data = new double[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                    data[i, j] = d[i, j];
            }
        }

        public RMatrix(int prows, int pcolumns)
        {
            rows = prows;
            columns = pcolumns;
            data = new double[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                    data[i, j] = 0;
            }
        }

        public RMatrix add(RMatrix m2)
        {
            RMatrix ret = new RMatrix(this.rows, this.columns);
            // When the shapes differ nothing is added, and the result is an all-zero matrix with
            // this matrix's shape.
            if (this.rows == m2.rows && this.columns == m2.columns)
            {
                for (int i = 0; i < this.rows; i++)
                {
                    for (int j = 0; j < this.columns; j++)
                        ret.data[i, j] = data[i, j] + m2.data[i, j];
                }
            }
            return ret;
        }
        //matrix inversion algorithm
        public RMatrix invert()
        {
            // Gauss-Jordan elimination on the augmented matrix [A | I] with 1-based indices: row 0
            // and column 0 of a are unused, columns 1..order hold A and columns order+1..2*order
            // hold the identity. For [[2,0],[0,4]], row 1 is divided by 2 and row 2 by 4, which
            // leaves [[0.5,0],[0,0.25]] in the right half. Only rows is used as the order.
            double pivot, temp;
            int i, j, k;
            int order = rows;
            //create augmented matrix
            double[,] a = new double[order + 1, 2 * order + 2];
            for (i = 0; i < rows; i++)
                for (j = 0; j < columns; j++)
                    a[i + 1, j + 1] = data[i, j];
            int n = 2 * order;
            for (i = 1; i <= order; i++)
            {
                for (j = 1; j <= order; j++)
                    a[i, j + order] = 0;
                a[i, i + order] = 1;
            }
            //pivot
            for (k = 1; k <= order; k++)
            {
                pivot = a[k, k];
                // Only an exact zero triggers a row swap; small non-zero pivots are divided by as
                // they are.
                if (pivot == 0)
                {
                    //swap with a lower row that has a non-zero pivot
                    i = k + 1;
                    while (i <= order && a[i, k] == 0)
                        i++;
                    // No lower row can supply a pivot, so elimination stops and the right half is
                    // returned as it stands.
                    if (i > order)
                        break;
                    for (j = 1; j <= n; j++)
                    {
                        temp = a[k, j];
                        a[k, j] = a[i, j];
                        a[i, j] = temp;
                    }
                    pivot = a[k, k];
                }
                for (j = 1; j <= n; j++)
                    a[k, j] = a[k, j] / pivot;
                for (i = 1; i <= order; i++)
                {
                    // Clears column k in every other row by subtracting a multiple of the unit
                    // pivot row; the same operation on the right half builds the inverse.
                    if (i - k != 0)
                    {
                        temp = a[i, k];
                        for (j = 1; j <= n; j++)
                            a[i, j] = a[i, j] - temp * a[k, j];
                    }
                }
            }
            RMatrix ret = new RMatrix(rows, columns);
            for (i = 0; i < rows; i++)
            {
                for (j = 0; j < columns; j++)
                    ret.data[i, j] = a[i + 1, j + 1 + order];
            }
            return ret;
        }

        public RMatrix mult(double v)
        {
            RMatrix ret = new RMatrix(this.rows, this.columns);
            for (int i = 0; i < this.rows; i++)
            {
                for (int j = 0; j < this.columns; j++)
                    ret.data[i, j] = v * data[i, j];
            }
            return ret;
        }

        public void setValue(int r, int c, double v)
        {
            data[r, c] = v;
        }

        public double getValue(int r, int c)
        {
            return data[r, c];
        }        

        //multiply one matrix by another
        public RMatrix mult(RMatrix m2)
        {
            RMatrix m1 = this;
            // ret starts at zero, so += sums the products; this.columns must match m2.rows.
            // Example: [1, 2] times the column [3, 4] gives 1*3 + 2*4 = 11.
            RMatrix ret = new RMatrix(m1.rows, m2.columns);
            for (int i = 0; i < this.rows; i++)
            {
                for (int j = 0; j < m2.columns; j++)
                {
                    for (int k = 0; k < this.columns; k++)
                        ret.data[i, j] += data[i, k] * m2.data[k, j];
                }
            }
            return ret;
        }

        public RMatrix transpose()
        {
            RMatrix ret = new RMatrix(this.columns, this.rows);
            for (int i = 0; i < this.rows; i++)
            {
                for (int j = 0; j < this.columns; j++)
                    ret.data[j, i] = this.data[i, j];
            }
            return ret;
        }        
    }
    #endregion
}
