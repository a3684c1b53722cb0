/*
 * Stores the cells of a rectangular grid as an array of row arrays and answers neighbour queries
 * by row and column. A grid is built in two steps. The constructor or SetSize fixes RowCount and
 * ColCount and allocates only the outer row array. CreateAndEach then fills every row by calling
 * the factory for each (row, column). Every neighbour method offsets the cell's YIndex (row) and
 * XIndex (column) and goes through SafeLookup, which turns out-of-range positions into null.
 */
using SandboxLib.Shapes._2D;
using System;
using System.Collections.Generic;

namespace SandboxLib.Structures
{
    [Serializable]
    public class FixedGrid<TGridCell> : IFixedGrid<TGridCell> where TGridCell : GridCell
    {
        public int CellWidth;
        public int CellHeight;

        /// <summary>
        /// Indexed [row][column]. After SetSize the row entries are null until CreateAndEach runs,
        /// so Each and SafeLookup on an in-range position throw before then.
        /// </summary>
        public TGridCell[][] internalArray;

        public int RowCount { get; private set; }
        public int ColCount { get; private set; }

        public FixedGrid()
        {
        }

        public FixedGrid(int rowCount, int colCount) : this()
        {
            SetSize(rowCount, colCount);
        }

        public void SetSize(int rowCount, int colCount)
        {
            RowCount = rowCount;
            ColCount = colCount;
            internalArray = new TGridCell[rowCount][];
        }

        /// <summary>
        /// action receives (row, column), the same order as SafeLookup's (y, x), and whatever it
        /// returns, null included, is stored in that slot.
        /// </summary>
        public void CreateAndEach(Func<int, int, TGridCell> action)
        {
            for (int i = 0; i < RowCount; i++)
            {
                internalArray[i] = new TGridCell[ColCount];
                for (int j = 0; j < ColCount; j++)
                {
                    internalArray[i][j] = action(i,j);
                }
            }
        }

        public void Each(Action<TGridCell> action)
        {
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColCount; j++)
                {
                    action(internalArray[i][j]);
                }
            }
        }

        /// <summary>
        /// The first false stops the whole walk, not just the current row; cells are visited row by
        /// row, left to right.
        /// </summary>
        public void Each(Func<TGridCell, bool> action)
        {
            for (int i = 0; i < RowCount; i++)
            {
                for (int j = 0; j < ColCount; j++)
                {
                    if (!action(internalArray[i][j]))
                        return;
                }
            }
        }

        public RectangleF Area(TGridCell cell)
        {
            return new RectangleF(cell.XIndex * CellWidth, cell.YIndex * CellHeight, CellWidth, CellHeight);
        }

        public TGridCell AboveCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex - 1, cell.XIndex);
        }

        public TGridCell RightCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex, cell.XIndex+1);
        }

        public TGridCell BelowCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex + 1, cell.XIndex);
        }

        public TGridCell LeftCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex, cell.XIndex - 1);
        }

        public TGridCell TopLeftCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex - 1, cell.XIndex - 1);
        }

        public TGridCell BtmLeftCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex + 1, cell.XIndex - 1);
        }

        public TGridCell TopRightCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex - 1, cell.XIndex + 1);
        }

        public TGridCell BtmRightCell(TGridCell cell)
        {
            return SafeLookup(cell.YIndex + 1, cell.XIndex + 1);
        }

        /// <summary>
        /// Only the four edge neighbours are returned, never diagonals, in the order above, below,
        /// left, right. Border cells give two or three entries, and a 1x1 grid gives an empty list.
        /// </summary>
        public List<TGridCell> SurroundingTiles(TGridCell cell)
        {
            var above = AboveCell(cell);
            var below = BelowCell(cell);
            var left = LeftCell(cell);
            var right = RightCell(cell);

            List<TGridCell> ret = new List<TGridCell>();
            if (above != null)
                ret.Add(above);
            if (below != null)
                ret.Add(below);
            if (left != null)
                ret.Add(left);
            if (right != null)
                ret.Add(right);

            return ret;
        }

        /// <summary>
        /// Row comes first, then column. Out-of-range indices give null instead of throwing, which
        /// lets the neighbour methods run on border cells.
        /// </summary>
        public TGridCell SafeLookup(int y, int x)
        {
            if (y < 0 || y >= RowCount)
            {
                return null;
            }
            if (x < 0 || x >= ColCount)
            {
                return null;
            }
            return internalArray[y][x];
        }
    }

    [Serializable]
    public class GridCell
    {
        public byte XIndex;
        public byte YIndex;

        public GridCell(byte x, byte y)
        {
            this.XIndex = x;
            this.YIndex = y;
        }
    }
}
