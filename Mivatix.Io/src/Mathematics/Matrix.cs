/*
 * Holds doubles in a rectangular array whose size is fixed at construction; Rows and Cols read the
 * two dimensions back. Both operators build a new matrix, leave their operands unchanged and throw
 * ArgumentException when the shapes do not fit.
 */
using System;

namespace Mivatix.Mathematics
{
    /// <summary>
    /// Matrix of doubles with addition and matrix product
    /// </summary>
    public class Matrix
    {
        private readonly double[,] values;

        public Matrix(int rows, int cols)
        {
            values = new double[rows, cols];
        }

        public int Rows
        {
            get { return values.GetLength(0); }
        }

        public int Cols
        {
            get { return values.GetLength(1); }
        }

        public double this[int row, int col]
        {
            get { return values[row, col]; }
            set { values[row, col] = value; }
        }

        public static Matrix operator +(Matrix a, Matrix b)
        {
            if (a.Rows != b.Rows || a.Cols != b.Cols)
                throw new ArgumentException("Matrix dimensions do not match");
            Matrix result = new(a.Rows, a.Cols);
            for (int r = 0; r < a.Rows; r++)
                for (int c = 0; c < a.Cols; c++)
                    result[r, c] = a[r, c] + b[r, c];
            return result;
        }

        /// <summary>
        /// An r×k matrix times a k×c matrix gives r×c, and each cell sums k products onto the
        /// zero-initialised result. For example, 2×3 times 3×4 gives 2×4 with three terms per cell.
        /// </summary>
        public static Matrix operator *(Matrix a, Matrix b)
        {
            if (a.Cols != b.Rows)
                throw new ArgumentException("Matrix dimensions do not match");
            Matrix result = new(a.Rows, b.Cols);
            for (int r = 0; r < a.Rows; r++)
                for (int c = 0; c < b.Cols; c++)
                    for (int k = 0; k < a.Cols; k++)
                        result[r, c] += a[r, k] * b[k, c];
            return result;
        }
    }
}
