/*
 * Writes small string tables to temp files in the layout StringDB reads, where each string is a
 * 16-bit length followed by its characters in code page 1252, then checks that LOC reading stops
 * at a break in sequence and that the global table looks up by tag.
 */
using System.IO;
using System.Text;
using Cydato;
using Xunit;

namespace Armada2526.Tests
{
	public class StringDBTests
	{
		static string WriteTable(params string[] tagsAndValues)
		{
			string path = Path.GetTempFileName();
			using (var w = new BinaryWriter(File.Create(path), Encoding.GetEncoding(1252)))
			{
				foreach (string s in tagsAndValues)
				{
					w.Write((short)s.Length);
					w.Write(s.ToCharArray());
				}
			}
			return path;
		}

		[Fact]
		public void ReadLOCKeepsTagsInOrderAndStopsAtOneOutOfSequence()
		{
			string[] gameTable = StringDB.LOC;
			try
			{
				// MISC0000 and MISC0001 are kept, and the escaped \n becomes a real newline;
				// MISC0003 skips MISC0002, so reading stops there and MISC0004 is never stored.
				StringDB.ReadLOC(WriteTable("MISC0000", "Hello\\nthere", "MISC0001", "Two", "MISC0003", "Skipped", "MISC0004", "Late"));

				Assert.Equal(new[] { "Hello\nthere", "Two" }, StringDB.LOC);
			}
			finally
			{
				// The rest of the tests read the game's own table.
				StringDB.LOC = gameTable;
			}
		}

		[Fact]
		public void GlobalTableLooksUpByTag()
		{
			StringDB.ReadGlobalBinaryFile(WriteTable("SHIP_A", "Frigate", "SHIP_B", "Cruiser"));

			Assert.Equal("Cruiser", StringDB.GetGlobal("SHIP_B"));
			Assert.Null(StringDB.GetGlobal("SHIP_C"));
		}
	}
}
