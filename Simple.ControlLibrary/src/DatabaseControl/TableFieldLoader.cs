using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Simple.ControlLibrary.DatabaseControl.Drivers;
using Simple.ControlLibrary.DatabaseControl.Schema;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>
    /// What <see cref="DatabaseTableFields"/> shows of a database: its tables, and the fields of the
    /// tables a job uses, read through the schema browser.
    /// </summary>
    public sealed class TableFieldLoader
    {
        private TableFieldLoader()
        {
            TableFields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            FieldsAndTypes = new List<string>();
        }

        /// <summary>Every table and view, with the fields of those that were read (the others empty).</summary>
        public Dictionary<string, List<string>> TableFields { get; private set; }

        /// <summary>The selected table's fields as "name (type)".</summary>
        public List<string> FieldsAndTypes { get; private set; }

        public SqlDialect Dialect { get; private set; }

        /// <summary>
        /// A connection for an OLE DB ("Provider=...") or ODBC connection string (a driver string
        /// or "DSN=...").
        /// </summary>
        public static DbConnection CreateConnection(string connectionString)
        {
            if (connectionString.TrimStart().StartsWith("provider=", StringComparison.OrdinalIgnoreCase))
                return new OleDbConnection(connectionString);
            return new OdbcConnection(connectionString);
        }

        /// <summary>
        /// The connection string of a job's data source: an Access file is opened through the ACE
        /// provider, a connection string is kept, a bare name is an ODBC data source name.
        /// </summary>
        public static string ConnectionStringFor(string dataSource)
        {
            string source = (dataSource ?? string.Empty).Trim();
            if (source.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase) || source.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase))
                return "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + source;
            return source.Contains("=") ? source : "DSN=" + source;
        }

        /// <summary>The dialect a connection string names, else the one its ODBC driver names.</summary>
        public static SqlDialect DetectDialect(DbConnection connection)
        {
            SqlDialect dialect = SqlDialectRules.DetectFromConnectionString(connection.ConnectionString);
            OdbcConnection odbc = connection as OdbcConnection;
            if (dialect == SqlDialect.Unknown && odbc != null)
                dialect = SqlDialectRules.DetectFromConnectionString("Driver={" + odbc.Driver + "}");
            return dialect;
        }

        /// <summary>
        /// Connects, lists the tables and reads the fields of <paramref name="fieldTables"/> and
        /// <paramref name="selectedTable"/>. Throws when the database can't be reached.
        /// </summary>
        public static TableFieldLoader Load(string connectionString, IEnumerable<string> fieldTables, string selectedTable)
        {
            TableFieldLoader result = new TableFieldLoader();
            using (DbConnection connection = CreateConnection(connectionString))
            {
                connection.Open();
                result.Dialect = DetectDialect(connection);
                GenericSchemaProvider provider = new GenericSchemaProvider(new SchemaSession(connection, string.Empty), result.Dialect);
                List<SchemaDiagnostic> diagnostics = new List<SchemaDiagnostic>();
                // Run off the caller's thread, so a window's dispatcher never waits on itself.
                ObjectListResult objects = Task.Run(() => provider.ListObjectsAsync(string.Empty, string.Empty, 0, diagnostics, CancellationToken.None)).Result;
                HashSet<string> wanted = new HashSet<string>((fieldTables ?? Enumerable.Empty<string>()).Concat(new[] { selectedTable }).Where(t => !string.IsNullOrEmpty(t)), StringComparer.OrdinalIgnoreCase);
                foreach (DbObjectInfo table in objects.Objects)
                {
                    if (result.TableFields.ContainsKey(table.Reference.Name)) continue;
                    List<string> fields = new List<string>();
                    if (wanted.Contains(table.Reference.Name))
                    {
                        IReadOnlyList<DbColumnInfo> columns = Task.Run(() => provider.GetColumnsAsync(table.Reference, diagnostics, CancellationToken.None)).Result;
                        fields = columns.Select(c => c.Name).ToList();
                        if (string.Equals(table.Reference.Name, selectedTable, StringComparison.OrdinalIgnoreCase))
                            result.FieldsAndTypes = columns.Select(c => c.Name + " (" + c.DataType + ")").ToList();
                    }
                    result.TableFields.Add(table.Reference.Name, fields);
                }
            }
            return result;
        }
    }
}
