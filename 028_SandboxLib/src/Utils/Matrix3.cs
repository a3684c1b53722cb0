/*
 * Holds a 3×3 float grid, filled either from the upper-left 3×3 of an XNA Matrix or as
 * element-wise absolute values of another Matrix3, and read back by element, row or column as
 * Vector3.
 */
using System;
using Microsoft.Xna.Framework;

namespace SandboxLib.Utils
{
    public struct Matrix3
    {

        private float[,] Elements;

        /// <summary>
        /// The argument is never read; this constructor only allocates the grid, so a default
        /// Matrix3 has a null array and every member then fails. Copies of the struct share the
        /// same array.
        /// </summary>
        public Matrix3(float f)
        {
            Elements = new float[3, 3];
        }

        public void Populate(Matrix m)
        {
            this.Elements[0, 0] = m.M11;
            this.Elements[0, 1] = m.M12;
            this.Elements[0, 2] = m.M13;

            this.Elements[1, 0] = m.M21;
            this.Elements[1, 1] = m.M22;
            this.Elements[1, 2] = m.M23;

            this.Elements[2, 0] = m.M31;
            this.Elements[2, 1] = m.M32;
            this.Elements[2, 2] = m.M33;
        }

        /// <summary>
        /// Reads m3 through its indexer, so m3 must also have been built with the allocating
        /// constructor.
        /// </summary>
        public void PopulateABS(Matrix3 m3)
        {
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    this.Elements[r, c] = Math.Abs(m3[r, c]);
                }
            }
        }


        public float this[int row, int column]
        {
            get
            {
                // Only the upper bound is tested here; a negative index still throws, from the
                // array access itself.
                if (row > 2 || column > 2)
                {
                    throw new IndexOutOfRangeException();
                }

                return Elements[row, column];
            }
            set
            {
                if (row > 2 || column > 2)
                {
                    throw new IndexOutOfRangeException();
                }

                Elements[row, column] = value;
            }
        }

        /// <summary>
        /// Row and Column index the array directly, without the indexer's range test.
        /// </summary>
        public Vector3 Row(int row)
        {
            return new Vector3(Elements[row, 0], Elements[row, 1], Elements[row, 2]);
        }

        public Vector3 Column(int column)
        {
            return new Vector3(Elements[0, column], Elements[1, column], Elements[2, column]);
        }
    }
}
