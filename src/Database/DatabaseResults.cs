/*
 * Holds query output as per-column string lists indexed by row, plus the number of rows read.
 */
using System.Collections.Generic;

namespace Korero.Database
{
	public class DatabaseResults
	{
		public int Count { get; set; }

		public Dictionary<string, List<string>> Columns { get; set; }

		public DatabaseResults()
		{
			Columns = new Dictionary<string, List<string>>();
		}
	}
}
