/*
 * Integration tests that run GenericSchemaProvider over ODBC against live PostgreSQL and MariaDB
 * servers, plus one test against an in-memory DbConnection. Each live test opens a connection,
 * builds a provider from a SchemaSession and the dialect detected from the connection string, and
 * then checks the schemas, objects, columns and the diagnostics list the provider fills. The table
 * test creates a uniquely named table and view and drops them in a finally block, so a failed
 * assertion leaves nothing behind. The retry test needs no server: its fake connection throws on
 * more than three restrictions and records the array it accepted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using Simple.ControlLibrary.DatabaseControl.Drivers;
using Simple.ControlLibrary.DatabaseControl.Schema;
using Xunit;

namespace Simple.Tests.ControlLibrary
{
    /// <summary>
    /// GenericSchemaProvider over ODBC, the way the program connects, against the servers
    /// .ci/postgres.sh and .ci/mariadb.sh start (connection strings overridable by
    /// SIMPLE_PG_ODBC / SIMPLE_MARIADB_ODBC).
    /// </summary>
    public class SchemaBrowsingTests
    {
        private static string ConnectionString(string server)
        {
            // Any server name other than "PostgreSQL" gets the MariaDB string, and an environment
            // variable that is set takes the place of the default.
            return server == "PostgreSQL"
                ? Environment.GetEnvironmentVariable("SIMPLE_PG_ODBC")
                  ?? "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;Database=simpletest;Uid=simple;Pwd=simple"
                : Environment.GetEnvironmentVariable("SIMPLE_MARIADB_ODBC")
                  ?? "Driver={MariaDB Unicode};Server=127.0.0.1;Port=3306;Database=simpletest;Uid=simple;Pwd=simple";
        }

        private static void Execute(OdbcConnection connection, string sql)
        {
            using (var command = new OdbcCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static GenericSchemaProvider Provider(OdbcConnection connection)
        {
            // The dialect comes from the connection string, not from the server name the test was
            // given.
            SqlDialect dialect = SqlDialectRules.DetectFromConnectionString(connection.ConnectionString);
            return new GenericSchemaProvider(new SchemaSession(connection, string.Empty), dialect);
        }

        [Theory]
        [InlineData("PostgreSQL", "public")]
        [InlineData("MariaDB", "simpletest")]
        public async System.Threading.Tasks.Task ListsSchemasObjectsAndColumns(string server, string schema)
        {
            // Eight hex digits of a GUID give names like "ctl_3f2a9c1d", so repeated or
            // overlapping runs don't collide on one table.
            string table = "ctl_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var connection = new OdbcConnection(ConnectionString(server)))
            {
                connection.Open();
                // The table is created before the try, so a failed CREATE leaves nothing to drop;
                // the view is created inside it, so a failure there still drops the table.
                Execute(connection, "CREATE TABLE " + table + " (id INTEGER NOT NULL, title VARCHAR(40))");
                try
                {
                    Execute(connection, "CREATE VIEW " + table + "_v AS SELECT id FROM " + table);
                    GenericSchemaProvider provider = Provider(connection);
                    var diagnostics = new List<SchemaDiagnostic>();

                    IReadOnlyList<string> schemas = await provider.ListSchemasAsync(diagnostics, CancellationToken.None);
                    // The name filter is passed upper-cased while the expected names are
                    // lower-case, so the assertion holds only if the filter matches regardless of
                    // case.
                    ObjectListResult objects = await provider.ListObjectsAsync(schema, table.ToUpperInvariant(), 10, diagnostics, CancellationToken.None);
                    IReadOnlyList<DbColumnInfo> columns = await provider.GetColumnsAsync(new DbObjectRef(schema, table), diagnostics, CancellationToken.None);

                    Assert.Contains(schema, schemas);
                    Assert.DoesNotContain("information_schema", schemas);
                    // The expected order is the table first, then the view.
                    Assert.Equal(
                        new[] { table + ":Table", table + "_v:View" },
                        objects.Objects.Select(o => o.Reference.Name + ":" + o.Type));
                    // A null MaxLength joins as an empty string, so INTEGER "id" gives "id:False:"
                    // and VARCHAR(40) "title" gives "title:True:40".
                    Assert.Equal(
                        new[] { "id:False:", "title:True:40" },
                        columns.Select(c => c.Name + ":" + c.IsNullable + ":" + c.MaxLength));
                    // A fully successful run must record no diagnostics at all.
                    Assert.Empty(diagnostics);
                }
                finally
                {
                    // IF EXISTS covers a failed CREATE VIEW, and the view is dropped before the
                    // table it selects from.
                    Execute(connection, "DROP VIEW IF EXISTS " + table + "_v");
                    Execute(connection, "DROP TABLE " + table);
                }
            }
        }

        [Theory]
        [InlineData("PostgreSQL")]
        [InlineData("MariaDB")]
        public async System.Threading.Tasks.Task MissingTableGivesNoColumnsAndDiagnostics(string server)
        {
            using (var connection = new OdbcConnection(ConnectionString(server)))
            {
                connection.Open();
                var diagnostics = new List<SchemaDiagnostic>();

                // A null schema is passed, so the lookup is by table name alone.
                IReadOnlyList<DbColumnInfo> columns = await Provider(connection)
                    .GetColumnsAsync(new DbObjectRef(null, "no_such_table"), diagnostics, CancellationToken.None);

                Assert.Empty(columns);
                // Both fallback strategies must have been tried and recorded, each leaving a
                // diagnostic, while the column list stays empty.
                Assert.Contains(diagnostics, d => d.Strategy == "GetSchema(Columns)");
                Assert.Contains(diagnostics, d => d.Strategy.StartsWith("SELECT * (SchemaOnly"));
            }
        }

        /// <summary>
        /// System.Data.Odbc on .NET Framework takes at most three GetSchema restrictions for Tables and
        /// Views and throws on the provider's four-slot call, so the call must be retried with fewer.
        /// (Mono's System.Data.Odbc has no GetSchema at all, hence this connection that behaves like
        /// the Framework's: no SQL, GetSchema with three restrictions.)
        /// </summary>
        [Fact]
        public async System.Threading.Tasks.Task GetSchemaIsRetriedWithFewerRestrictions()
        {
            var connection = new ThreeRestrictionConnection();
            var diagnostics = new List<SchemaDiagnostic>();

            ObjectListResult result = await new GenericSchemaProvider(new SchemaSession(connection, string.Empty), SqlDialect.Unknown)
                .ListObjectsAsync("sales", null, 0, diagnostics, CancellationToken.None);

            Assert.Equal(new[] { "orders:Table", "order_totals:View" }, result.Objects.Select(o => o.Reference.Name + ":" + o.Type));
            // Only the three-slot call succeeded, with the schema in the second slot: "sales"
            // becomes {null, "sales", null}.
            Assert.Equal(new[] { null, "sales", null }, connection.AcceptedRestrictions);
        }

        private sealed class ThreeRestrictionConnection : DbConnection
        {
            public string[] AcceptedRestrictions;

            public override DataTable GetSchema(string collectionName, string[] restrictionValues)
            {
                // Four or more restrictions throw, forcing the provider to retry with fewer.
                if (restrictionValues.Length > 3)
                {
                    throw new ArgumentException("More restrictions were provided than the requested schema ('" + collectionName + "') supports.");
                }

                AcceptedRestrictions = restrictionValues;
                var table = new DataTable();
                table.Columns.Add("TABLE_SCHEM");
                table.Columns.Add("TABLE_NAME");
                table.Columns.Add("TABLE_TYPE");
                // One row per call, picked by collection name, so "Tables" yields orders/TABLE and
                // "Views" yields order_totals/VIEW.
                table.Rows.Add("sales", collectionName == "Views" ? "order_totals" : "orders", collectionName == "Views" ? "VIEW" : "TABLE");
                return table;
            }

            /// <summary>
            /// Commands can't be created, so the provider must find the objects through GetSchema
            /// alone.
            /// </summary>
            protected override DbCommand CreateDbCommand() { throw new NotSupportedException(); }
            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
            public override void ChangeDatabase(string databaseName) { }
            public override void Open() { }
            public override void Close() { }
            public override string ConnectionString { get; set; }
            public override string Database { get { return string.Empty; } }
            public override string DataSource { get { return string.Empty; } }
            public override string ServerVersion { get { return string.Empty; } }
            /// <summary>
            /// The state is always Open, so the provider never has to open this connection.
            /// </summary>
            public override ConnectionState State { get { return ConnectionState.Open; } }
        }
    }
}
