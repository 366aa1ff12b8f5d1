/*
 * Answers schema-browser questions (which schemas exist, which tables, views and synonyms a schema
 * holds, and which columns an object has) by building an ordered list of fallback strategies and
 * handing it to RunChainAsync from the base class. Each strategy is a named lambda that uses one
 * of four sources: an INFORMATION_SCHEMA or sys catalog query built with CatalogQuery, an ADO.NET
 * GetSchema collection, an OLE DB schema rowset, or a SchemaOnly read of the object. The dialect
 * given to the constructor decides which strategies are added. Synchronous metadata calls are
 * wrapped in Task.Run. Each public method passes the caller's diagnostics list and a typed empty
 * fallback through to the chain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Simple.FileFunctions;

namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// Schema provider whose strategy sets are chosen entirely by the dialect; all database access
    /// goes through the session held by the base class.
    /// </summary>
    public sealed class GenericSchemaProvider : SchemaProviderBase
    {
        /// <summary>
        /// Fixed at construction; every strategy list below is assembled from this value, so
        /// changing it after construction is not possible.
        /// </summary>
        private readonly SqlDialect _dialect;

        public GenericSchemaProvider(SchemaSession session, SqlDialect dialect)
            : base(session)
        {
            _dialect = dialect;
        }

        /// <summary>
        /// The strategy lambdas read Dialect rather than the field, but both return the same value.
        /// </summary>
        public override SqlDialect Dialect { get { return _dialect; } }

        public override Task<IReadOnlyList<string>> ListSchemasAsync(List<SchemaDiagnostic> diagnostics, CancellationToken cancellationToken)
        {
            // Access and SQLite return an empty list at once, without touching the connection, so
            // no chain runs and no diagnostics are added.
            if (_dialect == SqlDialect.Access || _dialect == SqlDialect.Sqlite)
            {
                return Task.FromResult<IReadOnlyList<string>>(new List<string>());
            }

            // A source that returns zero schema names counts as failed, so the chain moves on to
            // the next source instead of stopping on an empty answer.
            Func<IReadOnlyList<string>, bool> usable = r => r != null && r.Count > 0;

            // Tried in this order: the catalog query, GetSchema("Tables"), and finally the
            // session's default schema alone; an empty DefaultSchema gives an empty list, which
            // fails the usable test.
            var strategies = new List<SchemaStrategy<IReadOnlyList<string>>>
            {
                new SchemaStrategy<IReadOnlyList<string>>(
                    "INFORMATION_SCHEMA.TABLES.TABLE_SCHEMA",
                    ct =>
                    {
                        var query = new CatalogQuery(
                            "SELECT DISTINCT TABLE_SCHEMA FROM INFORMATION_SCHEMA.TABLES WHERE 1=1");
                        // WHERE 1=1 lets every appended clause start with AND; the NOT IN list
                        // hides the dialect's system schemas.
                        query.AppendNotIn("TABLE_SCHEMA", SystemSchemasFor(Dialect));

                        return RunNameListQueryAsync(query, ct);
                    },
                    usable),
                new SchemaStrategy<IReadOnlyList<string>>(
                    "GetSchema(Tables).TABLE_SCHEMA",
                    ct => Task.Run(delegate { return SchemaNamesFromGetSchema(); }, ct),
                    usable),
                new SchemaStrategy<IReadOnlyList<string>>(
                    "Default schema",
                    ct => Task.FromResult<IReadOnlyList<string>>(
                        Session.DefaultSchema.Length > 0 ? new List<string> { Session.DefaultSchema } : new List<string>()),
                    usable)
            };

            // The empty list is the fallback passed to the chain for when every source fails the
            // usable test.
            return RunChainAsync<IReadOnlyList<string>>(
                "ListSchemas", strategies, new List<string>(), diagnostics, cancellationToken);
        }

        /// <summary>
        /// GetSchema is synchronous, which is why the strategy above runs this on the thread pool.
        /// </summary>
        private IReadOnlyList<string> SchemaNamesFromGetSchema()
        {
            using (DataTable tables = Session.Connection.GetSchema("Tables"))
            {
                if (tables == null)
                {
                    return new List<string>();
                }

                // Example: rows giving "dbo", "DBO", "" and a system schema come out as a single
                // "dbo"; the blank name and the system schema are dropped, and case-insensitive
                // Distinct keeps the first spelling seen.
                return tables.Rows.Cast<DataRow>()
                    .Select(ReadSchemaName)
                    .Where(s => s.Length > 0 && !IsSystemSchema(s, Dialect))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public override Task<ObjectListResult> ListObjectsAsync(
            string schema, string nameFilter, int limit, List<SchemaDiagnostic> diagnostics, CancellationToken cancellationToken)
        {
            // A whitespace-only filter counts as no filter.
            bool filtered = !string.IsNullOrWhiteSpace(nameFilter);
            // With a name filter, an empty result is a valid answer ("nothing matches"), so the
            // first working source ends the chain; without a filter, an empty list means the
            // source failed and the next one is tried.
            Func<ObjectListResult, bool> usable = r => r != null && (filtered || r.Objects.Count > 0);

            var strategies = new List<SchemaStrategy<ObjectListResult>>();

            // On SQL Server this synonym-aware query goes first; the plain INFORMATION_SCHEMA
            // query below is also added, as a second attempt.
            if (_dialect == SqlDialect.SqlServer)
            {
                strategies.Add(new SchemaStrategy<ObjectListResult>(
                    "INFORMATION_SCHEMA.TABLES + sys.synonyms",
                    ct => RunObjectListQueryAsync(BuildSqlServerObjectQuery(schema, nameFilter), "INFORMATION_SCHEMA.TABLES + sys.synonyms", limit, ct),
                    usable));
            }

            // True for every dialect except Access, so SQLite and others get the catalog query
            // too.
            if (HasInformationSchema)
            {
                strategies.Add(new SchemaStrategy<ObjectListResult>(
                    "INFORMATION_SCHEMA.TABLES",
                    ct => RunObjectListQueryAsync(BuildInformationSchemaQuery(schema, nameFilter), "INFORMATION_SCHEMA.TABLES", limit, ct),
                    usable));
            }

            // These two sources are added for every dialect; the OLE DB one throws on connections
            // that are not OLE DB.
            strategies.AddRange(new List<SchemaStrategy<ObjectListResult>>
            {
                new SchemaStrategy<ObjectListResult>(
                    "GetSchema(Tables) + GetSchema(Views)",
                    ct => Task.Run(delegate { return ListViaGetSchema(schema, nameFilter, limit); }, ct),
                    usable),
                new SchemaStrategy<ObjectListResult>(
                    "OleDbSchemaGuid.Tables",
                    ct => Task.Run(delegate { return ListViaOleDbSchemaRowset(schema, nameFilter, limit); }, ct),
                    usable)
            });

            // ObjectListResult.Empty is the fallback passed to the chain.
            return RunChainAsync<ObjectListResult>(
                "ListObjects", strategies, ObjectListResult.Empty, diagnostics, cancellationToken);
        }

        private bool HasInformationSchema
        {
            get
            {
                // Only Access is treated as having no INFORMATION_SCHEMA; this gates both object
                // listing and the column lookup by name candidate.
                return _dialect != SqlDialect.Access;
            }
        }

        private CatalogQuery BuildInformationSchemaQuery(string schema, string nameFilter)
        {
            var query = new CatalogQuery(
                "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE 1=1");
            // The filter is matched against the upper-cased table name, so the search is
            // case-insensitive on the database side.
            query.AppendNameFilter(" AND UPPER(TABLE_NAME) LIKE {0}", nameFilter);
            query.AppendIfPresent(" AND TABLE_SCHEMA = {0}", schema);

            // System schemas are excluded only when no schema is named, so a caller can still
            // browse a system schema by naming it.
            if (string.IsNullOrWhiteSpace(schema))
            {
                query.AppendNotIn("TABLE_SCHEMA", SystemSchemasFor(Dialect));
            }

            return query.Append(" ORDER BY TABLE_SCHEMA, TABLE_NAME");
        }

        /// <summary>
        /// SQL Server's INFORMATION_SCHEMA.TABLES does not list synonyms, so they
        /// are unioned in from sys.synonyms and reported with table type SYNONYM.
        /// </summary>
        private CatalogQuery BuildSqlServerObjectQuery(string schema, string nameFilter)
        {
            // COLLATE DATABASE_DEFAULT and the VARCHAR(20) casts give both halves of the UNION ALL
            // one collation and one type, so the outer WHERE and ORDER BY work on a single set of
            // columns.
            var query = new CatalogQuery(
                "SELECT TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE FROM (" +
                "SELECT TABLE_SCHEMA COLLATE DATABASE_DEFAULT AS TABLE_SCHEMA, TABLE_NAME COLLATE DATABASE_DEFAULT AS TABLE_NAME, CAST(TABLE_TYPE AS VARCHAR(20)) AS TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES " +
                "UNION ALL " +
                "SELECT SCHEMA_NAME(schema_id) COLLATE DATABASE_DEFAULT, name COLLATE DATABASE_DEFAULT, CAST('SYNONYM' AS VARCHAR(20)) FROM sys.synonyms) o WHERE 1=1");
            query.AppendNameFilter(" AND UPPER(TABLE_NAME) LIKE {0}", nameFilter);
            query.AppendIfPresent(" AND TABLE_SCHEMA = {0}", schema);

            // Same rule as the INFORMATION_SCHEMA query: system schemas are hidden unless one is
            // named.
            if (string.IsNullOrWhiteSpace(schema))
            {
                query.AppendNotIn("TABLE_SCHEMA", SystemSchemasFor(Dialect));
            }

            return query.Append(" ORDER BY TABLE_SCHEMA, TABLE_NAME");
        }

        private ObjectListResult ListViaGetSchema(string schema, string nameFilter, int limit)
        {
            var collected = new List<DbObjectInfo>();

            // Unlike Views, a failure here is not caught, so it escapes and fails this whole
            // strategy.
            CollectGetSchema(collected, "Tables", DbObjectType.Table, schema);
            try
            {
                CollectGetSchema(collected, "Views", DbObjectType.View, schema);
            }
            catch (Exception ex)
            {
                // Not every provider supports GetSchema("Views").
                Diag.Verbose("GetSchema(Views) unavailable: " + ex.Message);
            }

            // Filtering by name and the limit are applied after collection, because the GetSchema
            // restrictions carry only the schema.
            return FilterAndCap(collected, schema, nameFilter, limit, "GetSchema(Tables) + GetSchema(Views)");
        }

        private void CollectGetSchema(List<DbObjectInfo> target, string collection, DbObjectType defaultType, string schema)
        {
            // The schema goes in the second restriction slot; the other slots are null and so
            // place no restriction.
            var restrictions = new string[]
            {
                null, string.IsNullOrWhiteSpace(schema) ? null : schema, null, null
            };

            bool restrictedFallbackUsed;
            using (DataTable table = GetSchemaWithRestrictions(collection, restrictions, out restrictedFallbackUsed))
            {
                if (table == null)
                {
                    return;
                }

                foreach (DataRow row in table.Rows)
                {
                    string name = GetCell(row, "TABLE_NAME");
                    if (name.Length == 0)
                    {
                        continue;
                    }

                    string tableType = GetCell(row, "TABLE_TYPE");
                    // Example: a row from the Views collection with no TABLE_TYPE becomes View; a
                    // type that ParseObjectType does not recognise (Object) is also replaced by
                    // the collection's type.
                    DbObjectType objectType = tableType.Length > 0 ? ParseObjectType(tableType) : defaultType;
                    // Fall back to the collection's own type when the provider's type is not recognised.
                    if (objectType == DbObjectType.Object)
                    {
                        objectType = defaultType;
                    }

                    // The system check uses the provider's raw TABLE_TYPE text, not the parsed
                    // type.
                    if (IsSystemObject(tableType, name))
                    {
                        continue;
                    }

                    // The schema comes from whichever of the two schema columns the provider
                    // filled.
                    target.Add(new DbObjectInfo(new DbObjectRef(ReadSchemaName(row), name), objectType));
                }
            }
        }

        /// <summary>
        /// Reads a row's schema name from whichever column the provider populated.
        /// </summary>
        private static string ReadSchemaName(DataRow row)
        {
            string name = GetCell(row, "TABLE_SCHEMA");
            // An empty string is returned when neither column has a value.
            return name.Length > 0 ? name : GetCell(row, "TABLE_SCHEM");
        }

        private ObjectListResult ListViaOleDbSchemaRowset(string schema, string nameFilter, int limit)
        {
            // A connection that is not OLE DB throws, so this strategy fails and the chain records
            // it.
            var connection = Session.Connection as System.Data.OleDb.OleDbConnection;
            if (connection == null)
            {
                throw new NotSupportedException("The OLEDB schema rowsets require an OLEDB connection.");
            }

            var collected = new List<DbObjectInfo>();
            // Each table type is asked for separately, and each call catches its own errors, so a
            // type the provider rejects loses only its own rows. PASS-THROUGH and LINK objects are
            // reported as tables.
            CollectOleDbRowset(connection, collected, "TABLE", DbObjectType.Table, schema);
            CollectOleDbRowset(connection, collected, "VIEW", DbObjectType.View, schema);
            CollectOleDbRowset(connection, collected, "PASS-THROUGH", DbObjectType.Table, schema);
            CollectOleDbRowset(connection, collected, "LINK", DbObjectType.Table, schema);
            CollectOleDbRowset(connection, collected, "SYNONYM", DbObjectType.Synonym, schema);

            return FilterAndCap(collected, schema, nameFilter, limit, "OleDbSchemaGuid.Tables");
        }

        private void CollectOleDbRowset(
            System.Data.OleDb.OleDbConnection connection, List<DbObjectInfo> target, string tableType, DbObjectType objectType, string schema)
        {
            try
            {
                // The fourth restriction slot filters the rowset to the requested table type.
                object[] restrictions = new object[]
                {
                    null, string.IsNullOrWhiteSpace(schema) ? null : schema, null, tableType
                };

                using (DataTable table = connection.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables, restrictions))
                {
                    if (table == null)
                    {
                        return;
                    }

                    foreach (DataRow row in table.Rows)
                    {
                        string name = GetCell(row, "TABLE_NAME");
                        // The system check is given the requested type, so only name prefixes can
                        // exclude rows for the types asked for here.
                        if (name.Length == 0 || IsSystemObject(tableType, name))
                        {
                            continue;
                        }

                        target.Add(new DbObjectInfo(new DbObjectRef(ReadSchemaName(row), name), objectType));
                    }
                }
            }
            catch (Exception ex)
            {
                // A rowset the provider cannot supply is only logged; the objects already
                // collected are kept.
                Diag.Verbose("OLEDB rowset '" + tableType + "' unavailable: " + ex.Message);
            }
        }

        private ObjectListResult FilterAndCap(
            List<DbObjectInfo> objects, string schema, string nameFilter, int limit, string strategyName)
        {
            // Both the GetSchema and the OLE DB paths end here; schema and name filtering and the
            // limit are applied by the base helper, with deduplication off.
            return FilterAndCapObjects(objects, schema, nameFilter, limit, strategyName, dedupe: false);
        }

        /// <summary>
        /// OLEDB reports system objects (MSysObjects, MSysACEs...) under TABLE_TYPE
        /// values like "SYSTEM TABLE"; filter those, MSys-prefixed names and the
        /// "~TMPCLP" temporary objects out.
        /// </summary>
        private static bool IsSystemObject(string tableType, string name)
        {
            // Example: type "SYSTEM TABLE" is excluded by its type; "MSysObjects" or "msysACEs"
            // with type "TABLE" are excluded by their name prefix, regardless of case.
            if (!string.IsNullOrEmpty(tableType)
                && tableType.IndexOf("SYSTEM", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)
                   || name.StartsWith("~TMPCLP", StringComparison.OrdinalIgnoreCase);
        }

        public override Task<IReadOnlyList<DbColumnInfo>> GetColumnsAsync(
            DbObjectRef reference, List<SchemaDiagnostic> diagnostics, CancellationToken cancellationToken)
        {
            // A null reference or an empty name returns an empty list without running a chain.
            if (reference == null || reference.Name.Length == 0)
            {
                return Task.FromResult<IReadOnlyList<DbColumnInfo>>(new List<DbColumnInfo>());
            }

            Func<IReadOnlyList<DbColumnInfo>, bool> usable = r => r != null && r.Count > 0;
            var strategies = new List<SchemaStrategy<IReadOnlyList<DbColumnInfo>>>();

            // INFORMATION_SCHEMA.COLUMNS is skipped for dialects without INFORMATION_SCHEMA.
            IEnumerable<string> candidates = HasInformationSchema
                ? (IEnumerable<string>)NameCandidatesFor(reference.Name, Dialect)
                : new string[0];

            // One INFORMATION_SCHEMA attempt is added for each name candidate; for Access the list
            // is empty and no attempts are added.
            foreach (string candidate in candidates)
            {
                // Declared inside the loop, so each lambda keeps its own candidate.
                DbObjectRef attempt = new DbObjectRef(reference.Schema, candidate);
                string name = "INFORMATION_SCHEMA.COLUMNS (" + candidate + ")";
                strategies.Add(new SchemaStrategy<IReadOnlyList<DbColumnInfo>>(
                    name,
                    ct => QueryInformationSchemaColumnsAsync(attempt, ct),
                    usable));
            }

            // sys.synonyms is SQL Server-only.
            if (_dialect == SqlDialect.SqlServer)
            {
                // The synonym lookup uses the name exactly as given, not the candidates.
                strategies.Add(new SchemaStrategy<IReadOnlyList<DbColumnInfo>>(
                    "sys.synonyms -> INFORMATION_SCHEMA.COLUMNS",
                    ct => QuerySqlServerSynonymColumnsAsync(reference, ct),
                    usable));
            }

            // GetSchema(Columns) is tried for every dialect, including Access.
            strategies.Add(new SchemaStrategy<IReadOnlyList<DbColumnInfo>>(
                "GetSchema(Columns)",
                ct => GetColumnsViaGetSchemaAsync(reference, ct),
                usable));

            // Sample the object with SchemaOnly -- the generic last resort when the
            // catalogs turn up nothing.
            foreach (string candidate in NameCandidatesFor(reference.Name, Dialect))
            {
                // SchemaOnly attempts are added for every dialect, so Access relies on these and
                // on GetSchema.
                DbObjectRef attempt = new DbObjectRef(reference.Schema, candidate);
                string name = "SELECT * (SchemaOnly, " + candidate + ")";
                strategies.Add(new SchemaStrategy<IReadOnlyList<DbColumnInfo>>(
                    name,
                    ct => GetColumnsViaSchemaOnlyAsync(attempt, ct),
                    usable));
            }

            // Order of the chain: catalog query per candidate, then SQL Server synonyms, then
            // GetSchema(Columns), then SchemaOnly per candidate; the empty list is the fallback.
            return RunChainAsync<IReadOnlyList<DbColumnInfo>>(
                "GetColumns", strategies, new List<DbColumnInfo>(), diagnostics, cancellationToken);
        }

        private async Task<IReadOnlyList<DbColumnInfo>> QueryInformationSchemaColumnsAsync(
            DbObjectRef reference, CancellationToken ct)
        {
            var query = new CatalogQuery(
                "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, ORDINAL_POSITION " +
                "FROM INFORMATION_SCHEMA.COLUMNS WHERE 1=1");
            // The table name must match exactly (as a parameter), unlike the LIKE filter used for
            // listing.
            query.AppendWithParam(" AND TABLE_NAME = {0}", reference.Name);
            query.AppendIfPresent(" AND TABLE_SCHEMA = {0}", reference.Schema);

            // Without a schema the match covers every non-system schema, so two same-named tables
            // in different schemas both contribute rows, interleaved by ORDINAL_POSITION.
            if (string.IsNullOrWhiteSpace(reference.Schema))
            {
                query.AppendNotIn("TABLE_SCHEMA", SystemSchemasFor(Dialect));
            }

            query.Append(" ORDER BY ORDINAL_POSITION");

            return await ReadInformationSchemaColumnsAsync(query, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Column rows are returned in the same five-column order as the INFORMATION_SCHEMA query,
        /// so both share one reader.
        /// </summary>
        private async Task<IReadOnlyList<DbColumnInfo>> QuerySqlServerSynonymColumnsAsync(DbObjectRef reference, CancellationToken ct)
        {
            // sys.synonyms.base_object_name may be partially qualified. Only synonyms
            // whose target lies in the current database are resolved here; a target on
            // a linked server or in another database returns nothing, so the caller
            // falls through to the next strategy in the chain.
            var query = new CatalogQuery(
                "SELECT c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.IS_NULLABLE, c.ORDINAL_POSITION " +
                "FROM sys.synonyms s " +
                "JOIN INFORMATION_SCHEMA.COLUMNS c " +
                "ON c.TABLE_NAME COLLATE DATABASE_DEFAULT = PARSENAME(s.base_object_name, 1) COLLATE DATABASE_DEFAULT " +
                "AND c.TABLE_SCHEMA COLLATE DATABASE_DEFAULT = COALESCE(PARSENAME(s.base_object_name, 2), SCHEMA_NAME()) COLLATE DATABASE_DEFAULT " +
                "WHERE PARSENAME(s.base_object_name, 4) IS NULL " +
                "AND (PARSENAME(s.base_object_name, 3) IS NULL OR PARSENAME(s.base_object_name, 3) = DB_NAME())");
            // Example: base_object_name "[Sales].[Orders]" resolves to table Orders in schema
            // Sales; "Orders" alone uses SCHEMA_NAME(); "OtherDb.dbo.T" matches only when the
            // current database is OtherDb.
            query.AppendWithParam(" AND s.name = {0}", reference.Name);
            // With no schema, synonyms of this name in any schema match.
            query.AppendIfPresent(" AND SCHEMA_NAME(s.schema_id) = {0}", reference.Schema);
            // Sorting by the target's ordinal keeps the columns in table order.
            query.Append(" ORDER BY c.ORDINAL_POSITION");

            return await ReadInformationSchemaColumnsAsync(query, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects columns at ordinals 0 name, 1 data type, 2 maximum length, 3 IS_NULLABLE, 4
        /// ordinal position.
        /// </summary>
        private async Task<IReadOnlyList<DbColumnInfo>> ReadInformationSchemaColumnsAsync(CatalogQuery query, CancellationToken ct)
        {
            // The command is disposed once every row has been read.
            using (DbCommand cmd = Session.CreateCommand(query.Sql, query.Args))
            {
                return await ReadRowsAsync<DbColumnInfo>(cmd, r =>
                {
                    string name = ReadString(r, 0);
                    if (name.Length == 0)
                    {
                        // A row with a blank column name yields null instead of a column.
                        return null;
                    }

                    // IS_NULLABLE "YES" becomes true through the "Y" prefix test; a null ordinal
                    // becomes 0, and the maximum length stays null when the catalog gives none, as
                    // it does for non-character types.
                    return new DbColumnInfo(
                        name,
                        ReadString(r, 1),
                        ReadNullableInt(r, 4) ?? 0,
                        ReadString(r, 3).StartsWith("Y", StringComparison.OrdinalIgnoreCase),
                        ReadNullableInt(r, 2));
                }, 0, null, ct).ConfigureAwait(false);
            }
        }
    }
}
