// Stand-in for Decal's file filter: the cell records the game holds. Not Decal itself; see the
// README.
using System.Collections.Generic;

namespace Decal.Filters {
	public class FileService {
		internal Dictionary<int, byte[]> cellFiles = new Dictionary<int, byte[]>();

		/// <summary>
		/// The cell's record as the host holds it, or null when it has none (yet).
		/// </summary>
		public byte[] GetCellFile(int cell) {
			byte[] record;
			cellFiles.TryGetValue(cell, out record);
			return record;
		}
	}
}
