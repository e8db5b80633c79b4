/*
 * Square decimal matrix that CalcCoeff uses to solve 5x5 normal equations by Cramer's rule.
 * Determinant expands along the first row, building each minor with Cut and recursing, so the work
 * grows factorially with size.
 */
namespace DataConnector
{
	/**
	 * Matrix, because why not 
	 */ 
	class Matrix
	{
		private decimal[,] data;
		private ushort size;

		Matrix() { }

		public Matrix(ushort size)
		{
			data = new decimal[size, size];
			this.size = size;
		}

		/// <summary>
		/// Keeps the caller's array without copying it, so writes through the indexer change that
		/// array.
		/// </summary>
		public Matrix(decimal[,] data)
		{
			int bsize = data.GetLength(0);
			if (bsize > 65535) throw new System.Exception("Matrix's too big");
			size = (ushort)bsize;
			if (size != data.GetLength(1)) throw new System.Exception("Matrix should be square");
			this.data = data;
		}

		public decimal this[ushort i, ushort j]
		{
			get { return data[i, j]; }
			set { data[i, j] = value; }
		}

		private Matrix Cut(ushort row, ushort column)
		{
			Matrix result = new Matrix((ushort)(size - 1));
			ushort rowCount = 0;
			for (ushort i = 0; i < size; i++)
			{
				if (i == row)
				{
					continue;
				}
				ushort columnCount = 0;
				for (ushort j = 0; j < size; j++)
				{
					if (j == column)
					{
						continue;
					}
					result[rowCount, columnCount] = data[i, j];
					columnCount++;
				}
				rowCount++;
			}

			return result;
		}

		public decimal Determinant
		{
			get
			{
				if (size == 1)
					return this[0, 0];
				if (size == 2)
					return this[0, 0] * this[1, 1] - this[0, 1] * this[1, 0];

				decimal determinant = 0.0m;
				decimal[] subDets = new decimal[size];
				for (ushort i = 0; i < size; i++)
				{
					// The cofactor sign alternates by column: plus for even i, minus for odd i.
					subDets[i] = ((decimal)(i % 2 == 0 ? 1 : -1)) * this[0, i] * Cut(0, i).Determinant;
					determinant += subDets[i];
				}

				return determinant;
			}
		}
	}
}
