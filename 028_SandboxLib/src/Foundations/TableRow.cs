/*
 * Small mutable rows with two, three or four public columns of independent types, each filled by
 * its constructor.
 */
using System;

namespace SandboxLib.Foundations
{
	public class TableRow<T1, T2>
	{
		public T1 Col1;
		public T2 Col2;

		public TableRow(T1 col1, T2 col2)
		{
			this.Col1 = col1;
			this.Col2 = col2;
		}
	}

	public class TableRow<T1, T2, T3>
	{
		public T1 Col1;
		public T2 Col2;
		public T3 Col3;

		public TableRow(T1 col1, T2 col2, T3 col3)
		{
			this.Col1 = col1;
			this.Col2 = col2;
			this.Col3 = col3;
		}

		/// <summary>
		/// Returns a column by zero-based index as object, boxing value types; any other index
		/// throws.
		/// </summary>
		public object Col(int colIndex)
		{
			switch (colIndex)
			{
				case 0: return this.Col1;
				case 1: return this.Col2;
				case 2: return this.Col3;
				default: throw new InvalidOperationException();
			}
		}
	}

	public class TableRow<T1, T2, T3, T4>
	{
		public T1 Col1;
		public T2 Col2;
		public T3 Col3;
		public T4 Col4;

		public TableRow(T1 col1, T2 col2, T3 col3, T4 col4)
		{
			this.Col1 = col1;
			this.Col2 = col2;
			this.Col3 = col3;
			this.Col4 = col4;
		}
	}
}
