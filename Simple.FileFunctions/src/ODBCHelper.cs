using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Helper class to wrap simplify accessing the ODBC classes.
	/// </summary>
	public class ODBCHelper
	{

		#region private variables

		readonly private string sConnectionString;
		readonly private EConnectionType connectionType;
		/// <summary>
		/// Decided once in the constructor; every connection, command, adapter and builder this
		/// class creates follows it.
		/// </summary>
		readonly private bool m_isOleDb = false;

		private DbConnection dbcConn;
		private DbDataAdapter ddaAdapter;
		#endregion

		#region constructor/de-constructor
		/// <summary>
		/// Constructor for connecting to a DB. 
		/// 
		/// Defaults the date handling to Microsoft Access.
		/// </summary>
		public ODBCHelper(string sConnectionString, EConnectionType connectionType) 
		{
			this.sConnectionString = sConnectionString;
			this.connectionType = connectionType;
			// For a Custom connection string this opens a real connection, so the constructor can
			// throw or block on an unreachable source.
			m_isOleDb = IsOleDb();
		}
		#endregion

		#region public functions
		/// <summary>
		/// Returns a list of the talbes in the connection.
		/// </summary>
		/// <returns></returns>
		public List<string> GetTableList()
		{
			List<string> tables = new List<string>();

			// Each call gets a fresh connection object, and it is closed in the finally block
			// below.
			DbConnection connection = Connection;
			try
			{
				connection.Open();
				DataTable dataTabVariable = connection.GetSchema("Tables");
				DataRow[] dataRows;

				// Excel sources get every schema row because their sheets do not report TABLE_TYPE
				// as TABLE or VIEW.
				if (connection.DataSource.ToUpper() == "EXCEL")
				{
					dataRows = dataTabVariable.Select(
						"", "TABLE_NAME", DataViewRowState.CurrentRows);
				}
				else
				{
					dataRows = dataTabVariable.Select(
						"TABLE_TYPE='TABLE' or TABLE_TYPE='VIEW'", "TABLE_NAME", DataViewRowState.CurrentRows);
				}

				DataRow[] viewRows;

				// Some providers have no "Views" schema collection; the catch then returns just
				// the table rows.
				try
				{
					DataTable viewTabVariable = connection.GetSchema("Views");


					// Access files get all view rows unfiltered; other sources are filtered on
					// TABLE_TYPE like the tables list.
					if (connection.DataSource.ToUpper().Contains(".MDB"))
					{
						viewRows = viewTabVariable.Select(
						"", "TABLE_NAME", DataViewRowState.CurrentRows);
					}
					else
					{
						viewRows = viewTabVariable.Select(
						"TABLE_TYPE='TABLE' or TABLE_TYPE='VIEW'", "TABLE_NAME", DataViewRowState.CurrentRows);
					}

					// Tables come first, then views, each group sorted by name, so a name listed
					// in both appears twice.
					for (int i = 0; i < (dataRows.Length + viewRows.Length); i++)
					{
						if (i >= dataRows.Length)
						{
							tables.Add(Convert.ToString(viewRows[i - dataRows.Length]["TABLE_NAME"]));
						}
						else
						{
							tables.Add(Convert.ToString(dataRows[i]["TABLE_NAME"]));
						}
					}

				}
				catch
				{
					for (int i = 0; i < (dataRows.Length); i++)
					{
						tables.Add(Convert.ToString(dataRows[i]["TABLE_NAME"]));
					}
				}
			}
			finally
			{
				if (connection != null)
				{
					connection.Close();
				}
			}
			return tables;
		}

		/// <summary>
		/// Gets a table from the connection and returns it as a DataTable object.
		/// </summary>
		/// <param name="sTableName">The name of the table to retrieve</param>
		/// <returns></returns>
		public DataTable GetDataTable(string sTableName)
		{
			DbConnection dbcConn = Connection;
			DataTable dtReadWrite = new DataTable();

			try
			{
				DbDataAdapter ddaAdapter = DataAdapter;
				DbCommand dbwCmd = Command;

				// Brackets quote the name and EscapeName doubles any "]" inside it, so "a]b"
				// becomes [a]]b].
				dbwCmd.CommandText = "SELECT * FROM [" + EscapeName(sTableName) + "]";
				dbwCmd.Connection = dbcConn;
				ddaAdapter.SelectCommand = dbwCmd;
				dbcConn.Open();
				ddaAdapter.Fill(dtReadWrite);
			}
			finally
			{
				// The connection is closed even if Fill throws; the adapter and command are left
				// for the garbage collector.
				dbcConn.Close();
			}

			return dtReadWrite;
		}

		/// <summary>
		/// Gets a table from the connection and returns it as a DataTable object. 
		/// 
		/// Keeps the connection open to allow writing back to the DataSource.
		/// </summary>
		/// <param name="sTableName">The name of the table to retrieve</param>
		/// <returns></returns>
		public DataTable GetDataTableKeepOpen(string sTableName)
		{
			// Stores the connection and adapter in fields so UpdateFlagField, UpdateDataTable and
			// CloseConnection can use them later; call CloseConnection when done.
			dbcConn = Connection;
			DataTable dtReadWrite = new DataTable();

			ddaAdapter = DataAdapter;
			DbCommand dbwCmd = Command;

			dbwCmd.CommandText = "SELECT * FROM [" + EscapeName(sTableName) + "]";
			dbwCmd.Connection = dbcConn;

			ddaAdapter.SelectCommand = dbwCmd;

			dbcConn.Open();
			ddaAdapter.Fill(dtReadWrite);

			// The builder derives the UPDATE from the select just run, which needs a table whose
			// columns include a primary key or unique column.
			DbCommandBuilder cmdBuilder = CommandBuilder;
			ddaAdapter.UpdateCommand = cmdBuilder.GetUpdateCommand();

			return dtReadWrite;
		}

		/// <summary>
		/// Gets a table from the connection and returns it as a DataTable object. 
		/// 
		/// 
		/// Keeps the connection open to allow writing back to the DataSource.
		/// </summary>
		/// <param name="sTableName">The name of the table to retrieve</param>
		/// <returns></returns>
		public DataTable GetDataTableSortedKeepOpen(string sTableName, string sSortBy, bool needsUpdate)
		{
			dbcConn = Connection;
			DataTable dtReadWrite = new DataTable();

			ddaAdapter = DataAdapter;
			DbCommand dbwCmd = Command;

			// Rows come back in descending order of the sort column.
			dbwCmd.CommandText = "SELECT * FROM [" + EscapeName(sTableName) + "] ORDER BY [" + EscapeName(sSortBy) + "] DESC";
			dbwCmd.Connection = dbcConn;

			ddaAdapter.SelectCommand = dbwCmd;

			dbcConn.Open();
			ddaAdapter.Fill(dtReadWrite);

			// Skipping the builder leaves the adapter without an UpdateCommand, so UpdateDataTable
			// then cannot write changed rows.
			if (needsUpdate)
			{
				DbCommandBuilder cmdBuilder = CommandBuilder;

				ddaAdapter.UpdateCommand = cmdBuilder.GetUpdateCommand();
			}

			return dtReadWrite;
		}

		/// <summary>
		/// Updates a flag field in a table file.
		/// </summary>
		/// <param name="sTableName">The name of the table that has the flag field.</param>
		/// <param name="sFlagField">The name of the flag field (e.g. "Done")</param>
		/// <param name="sValue">The value (e.g. "1" or "False")</param>
		/// <param name="sIDField"></param>
		/// <param name="sIDValue"></param>
		public void UpdateFlagField(string sTableName, string sFlagField, string sValue, string sIDField, string sIDValue)
		{
			DbCommand cmdWrite = Command;

			// The field names are bracketed and escaped like the table name; the two values go
			// in as "?" positional parameters, so the order of the AddParameter calls below must
			// match.
			cmdWrite.CommandText = "Update [" + EscapeName(sTableName) + "] set [" + EscapeName(sFlagField) + "] = ? where [" + EscapeName(sIDField) + "] = ?";
			AddParameter(cmdWrite, sValue);
			AddParameter(cmdWrite, sIDValue);
			// Uses the connection left open by a "-KeepOpen" call; without one first, dbcConn is
			// null and the command cannot run.
			cmdWrite.Connection = dbcConn;

			cmdWrite.ExecuteNonQuery();
		}

		/// <summary>
		/// Updates the datasource with an updated datatable.
		/// </summary>
		/// <param name="table"></param>
		public void UpdateDataTable(DataTable table)
		{
			try
			{
				// Any failure, including a missing KeepOpen call, is passed on to the caller.
				ddaAdapter.Update(table);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Closes the connection that was opened by the "-KeepOpen" methods.
		/// </summary>
		public void CloseConnection()
		{
			// Throws if no "-KeepOpen" method or GetDataReader has run, because dbcConn is null
			// then.
			dbcConn.Close();
		}

		/// <summary>
		/// Gets a list of the columns in the source. 
		/// 
		/// (doesn't need to Close the connection afterwards)
		/// </summary>
		public List<string> GetColumnList(string sTableName)
		{
			List<string> columns = new List<string>();

			DbConnection dbcConnection = Connection;
			try
			{

				DbCommand dbwCmd = Command;

				dbwCmd.CommandText = "SELECT * FROM [" + EscapeName(sTableName) + "]";
				dbwCmd.Connection = dbcConnection;

				dbcConnection.Open();
				// Only the column names of the result are read; the reader is left undisposed and
				// is released when the connection closes.
				DbDataReader reader = dbwCmd.ExecuteReader();

				for (int i = 0; i < reader.FieldCount; i++)
				{
					columns.Add(reader.GetName(i));
				}
			}
			finally
			{
				dbcConnection.Close();
			}

			return columns;
		}

		/// <summary>
		/// Returns a list of values for a specific column in the source database. 
		/// 
		/// (doesn't need to Close the connection afterwards)
		/// </summary>
		/// <param name="sColumnName"></param>
		/// <returns></returns>
		public List<string> GetColumnData(string sTableName, string sColumnName)
		{
			List<string> colVals = new List<string>();

			DbConnection dbcConnection = Connection;
			try
			{
				DbCommand dbwCmd = Command;

				// The column name is bracketed and escaped like the table name; DISTINCT means each
				// value appears once.
				dbwCmd.CommandText = "SELECT DISTINCT [" + EscapeName(sColumnName) + "] FROM [" + EscapeName(sTableName) + "]";
				dbwCmd.Connection = dbcConnection;

				dbcConnection.Open();
				DbDataReader reader = dbwCmd.ExecuteReader();

				while (reader.Read())
				{
					// A NULL value becomes an empty string through DBNull.ToString.
					colVals.Add(reader.GetValue(0).ToString());
				}
			}
			finally
			{
				dbcConnection.Close();
			}

			return colVals;
		}

		/// <summary>
		/// Returns a dataReader for the source.
		/// 
		/// MUST BE CLOSED VIA "CloseConnection()", even if no data is read!
		/// </summary>
		/// <param name="sTableName"></param>
		/// <returns></returns>
		public DbDataReader GetDataReader(string sTableName)
		{
			// This connection is stored in dbcConn, so CloseConnection closes it; disposing the
			// returned reader closes it as well.
			DbConnection dbcConnection = Connection;
			dbcConn = dbcConnection;

			DbCommand dbwCmd = Command;

			dbwCmd.CommandText = "SELECT * FROM [" + EscapeName(sTableName) + "]";
			dbwCmd.Connection = dbcConnection;

			dbcConnection.Open();

			return dbwCmd.ExecuteReader(CommandBehavior.CloseConnection);
		}
		#endregion

		#region helper functions
		/// <summary>
		/// Returns a sorted list of DSN names registered on this machine,
		/// with null characters and surrounding whitespace removed.
		/// </summary>
		public static List<string> GetDSNList()
		{
			List<string> dataSources = new List<string>();

			try
			{
				DSN dsn = new DSN();

				// DSN names can carry trailing NUL padding, which is trimmed along with spaces and
				// tabs before empty names are dropped.
				foreach (object key in dsn.DSNs.Keys)
				{
					string name = key as string;

					if (name != null)
					{
						name = name.Trim('\0', ' ', '\t');
					}

					if (!string.IsNullOrEmpty(name))
					{
						dataSources.Add(name);
					}
				}

				// Sorted without regard to case; duplicates are kept.
				dataSources.Sort(StringComparer.CurrentCultureIgnoreCase);
			}
			catch
			{
				// Leave the list empty on failure
			}

			return dataSources;
		}

		/// <summary>
		/// Escapes a name so it can be placed between square brackets in a statement.
		/// </summary>
		private static string EscapeName(string name)
		{
			// A null name stays null and gives "[]" in the statement.
			return name == null ? name : name.Replace("]", "]]");
		}

		/// <summary>
		/// Adds a positional parameter with the given value to a command.
		/// </summary>
		private static void AddParameter(DbCommand command, string value)
		{
			DbParameter parameter = command.CreateParameter();
			// A null value is sent as DBNull so the provider gets SQL NULL rather than failing.
			parameter.Value = (object)value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		/// <summary>
		/// Returns whether the connection type is OleDb type connection.
		/// </summary>
		/// <returns></returns>
		private bool IsOleDb()
		{
			bool isOleDb = false;

			if (connectionType == EConnectionType.AccessDBFile)
			{
				isOleDb = true;
			}
			else if (connectionType == EConnectionType.Custom)
			{
				// Custom strings are tried as ODBC first; only if that open fails is OLE DB tried,
				// and if that fails too its exception leaves the constructor.
				DbConnection connection = null;

				try
				{
					connection = new OdbcConnection(sConnectionString);
					connection.Open();
				}
				catch
				{
					connection = new OleDbConnection(sConnectionString);
					connection.Open();
					isOleDb = true;
				}
				finally
				{
					if (connection != null)
					{
						connection.Close();
					}
				}
			}

			return isOleDb;
		}

		/// <summary>
		/// Returns the connection object based on the type of connection (OleDb/Odbc). 
		/// </summary>
		private DbConnection Connection
		{
			get
			{
				if (m_isOleDb)
				{
					return new OleDbConnection(sConnectionString);
				}
				else
				{
					return new OdbcConnection(sConnectionString);
				}
			}
		}

		/// <summary>
		/// Returns the command builder object based on the type of connection (OleDb/Odbc). 
		/// </summary>
		private DbCommandBuilder CommandBuilder
		{
			get
			{
				if (m_isOleDb)
				{
					return new OleDbCommandBuilder((OleDbDataAdapter)ddaAdapter);
				}
				else
				{
					return new OdbcCommandBuilder((OdbcDataAdapter)ddaAdapter);
				}
			}
		}

		/// <summary>
		/// Returns the command DataAdapter based on the type of connection (OleDb/Odbc). 
		/// </summary>
		private DbDataAdapter DataAdapter
		{
			get
			{
				if (m_isOleDb)
				{
					return new OleDbDataAdapter();
				}
				else
				{
					return new OdbcDataAdapter();
				}
			}
		}

		/// <summary>
		/// Returns the command object based on the type of connection (OleDb/Odbc). 
		/// </summary>
		private DbCommand Command
		{
			get
			{
				if (m_isOleDb)
				{
					return new OleDbCommand();
				}
				else
				{
					return new OdbcCommand();
				}
			}
		}
		#endregion
	}
}
