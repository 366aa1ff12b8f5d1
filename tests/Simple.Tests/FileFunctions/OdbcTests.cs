/*
 * Exercises ODBCHelper against a SQLite database that is built through ODBC in a fresh folder for
 * every test. The tests cover reading a table and setting a flag in it, closing a kept-open
 * connection, concurrency failures, a column name with a space, and listing data source names.
 * Every test starts from three Docs rows, IDs 1 to 3, with Done set to '0'.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using Simple.FileFunctions;
using Xunit;

namespace Simple.Tests.FileFunctions
{
	/// <summary>ODBC data through unixODBC and the SQLite3 ODBC driver (Debian libsqliteodbc).</summary>
	[Collection("FileFunctions")]
	public class OdbcTests
	{
		private readonly string _folder = Scratch.Folder();
		private readonly string _connection;

		public OdbcTests()
		{
			// The constructor runs before each test, so no test sees another test's changes.
			_connection = "Driver=SQLite3;Database=" + Path.Combine(_folder, "docs.db");
			using (var connection = new OdbcConnection(_connection))
			using (var command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = "CREATE TABLE Docs (ID INTEGER PRIMARY KEY, Vendor TEXT, Done TEXT);" +
					"INSERT INTO Docs VALUES (1, 'Acme', '0'); INSERT INTO Docs VALUES (2, 'Acme', '0'); INSERT INTO Docs VALUES (3, 'Zeta', '0');";
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void TableIsReadFlaggedAndDescribed()
		{
			var helper = new ODBCHelper(_connection, EConnectionType.ODBC);

			// Mono's System.Data carries no ODBC metadata (OdbcMetaData.xml), so GetSchema, and with it
			// the table list, works only on .NET Framework.
			if (Type.GetType("Mono.Runtime") == null)
				Assert.Contains("Docs", helper.GetTableList());

			DataTable table = helper.GetDataTableKeepOpen("Docs");
			Assert.Equal(3, table.Rows.Count);
			// Sets Done to 1 on the row whose ID is 2, which is why only the middle value changes
			// below.
			helper.UpdateFlagField("Docs", "Done", "1", "ID", "2");
			helper.CloseConnection();

			Assert.Equal(new[] { "0", "1", "0" }, helper.GetDataTable("Docs").Rows.Cast<DataRow>().Select(r => r["Done"].ToString()));
			Assert.Equal(new[] { "ID", "Vendor", "Done" }, helper.GetColumnList("Docs"));
			// Acme is in two rows but appears once in the result, so the column values come back
			// without duplicates.
			Assert.Equal(new[] { "Acme", "Zeta" }, helper.GetColumnData("Docs", "Vendor").OrderBy(v => v));
		}

		[Fact]
		public void CloseConnectionClosesTheReadersConnection()
		{
			var helper = new ODBCHelper(_connection, EConnectionType.ODBC);

			var reader = helper.GetDataReader("Docs");
			Assert.True(reader.Read());
			helper.CloseConnection();

			Assert.True(reader.IsClosed);
		}

		[Fact]
		public void UpdatingRowsChangedElsewhereReportsTheFailure()
		{
			var helper = new ODBCHelper(_connection, EConnectionType.ODBC);
			DataTable table = helper.GetDataTableKeepOpen("Docs");
			// The row is changed on a separate connection after the table was read, so the
			// helper's update of row 1 no longer matches what the database holds.
			Execute("UPDATE Docs SET Vendor = 'Other' WHERE ID = 1");

			table.Rows[0]["Done"] = "1";

			Assert.Throws<DBConcurrencyException>(() => helper.UpdateDataTable(table));
			helper.CloseConnection();
		}

		[Fact]
		public void ColumnDataIsReadFromAColumnWithASpaceInItsName()
		{
			// Square brackets quote the column name that contains a space.
			Execute("ALTER TABLE Docs ADD COLUMN [Due Date] TEXT; UPDATE Docs SET [Due Date] = '2024-01-31'");

			Assert.Equal(new[] { "2024-01-31" }, new ODBCHelper(_connection, EConnectionType.ODBC).GetColumnData("Docs", "Due Date"));
		}

		private void Execute(string sql)
		{
			using (var connection = new OdbcConnection(_connection))
			using (var command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void DataSourceNamesComeFromTheDriverManager()
		{
			string ini = Path.Combine(_folder, "odbc.ini");
			File.WriteAllText(ini, "[JalnoNix Docs]\nDriver=SQLite3\nDatabase=" + Path.Combine(_folder, "docs.db") + "\n");
			string previous = Environment.GetEnvironmentVariable("ODBCINI");
			// unixODBC reads user data sources from the file named by ODBCINI; the old value is
			// put back in finally.
			Environment.SetEnvironmentVariable("ODBCINI", ini);
			try
			{
				Assert.Contains("JalnoNix Docs", ODBCHelper.GetDSNList());
			}
			finally
			{
				Environment.SetEnvironmentVariable("ODBCINI", previous);
			}
		}
	}
}
