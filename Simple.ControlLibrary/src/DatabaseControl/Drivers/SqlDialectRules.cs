using System;
using System.Data.Common;
using Simple.ControlLibrary.DatabaseControl.Schema;

namespace Simple.ControlLibrary.DatabaseControl.Drivers
{
    /// <summary>
    /// Per-dialect defaults: which dialect a connection string names, and how that dialect quotes
    /// names and date literals.
    /// </summary>
    public static class SqlDialectRules
    {
        /// <summary>
        /// Words of an ODBC driver or OLE DB provider name, and the dialect each one means. The
        /// first match wins.
        /// </summary>
        private static readonly Tuple<string, SqlDialect>[] DriverWords =
        {
            Tuple.Create("SQLITE", SqlDialect.Sqlite),
            Tuple.Create("POSTGRE", SqlDialect.PostgreSql),
            Tuple.Create("PSQL", SqlDialect.PostgreSql),
            Tuple.Create("MYSQL", SqlDialect.MySql),
            Tuple.Create("MARIADB", SqlDialect.MySql),
            Tuple.Create("SQL SERVER", SqlDialect.SqlServer),
            Tuple.Create("SQLNCLI", SqlDialect.SqlServer),
            Tuple.Create("SQLOLEDB", SqlDialect.SqlServer),
            Tuple.Create("MSOLEDBSQL", SqlDialect.SqlServer),
            Tuple.Create("ACCESS", SqlDialect.Access),
            Tuple.Create("JET", SqlDialect.Access),
            Tuple.Create("ACE.OLEDB", SqlDialect.Access)
        };

        /// <summary>
        /// Reads the dialect from the Driver (ODBC) or Provider (OLE DB) part of a connection
        /// string. A DSN, a string without either part, or one that does not parse gives Unknown.
        /// </summary>
        public static SqlDialect DetectFromConnectionString(string connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return SqlDialect.Unknown;
            }

            string driver;
            try
            {
                // ODBC rules keep "Driver={SQL Server}" braces apart from the separators.
                var builder = new DbConnectionStringBuilder(true) { ConnectionString = connectionString };
                driver = ValueOf(builder, "Driver") + " " + ValueOf(builder, "Provider");
            }
            catch (ArgumentException)
            {
                return SqlDialect.Unknown;
            }

            foreach (Tuple<string, SqlDialect> word in DriverWords)
            {
                if (driver.IndexOf(word.Item1, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return word.Item2;
                }
            }

            return SqlDialect.Unknown;
        }

        private static string ValueOf(DbConnectionStringBuilder builder, string key)
        {
            object value;
            return builder.TryGetValue(key, out value) ? Convert.ToString(value) : string.Empty;
        }

        /// <summary>
        /// Whether the dialect is known well enough to change a job's settings from it.
        /// </summary>
        public static bool IsActionable(SqlDialect dialect)
        {
            return dialect != SqlDialect.Unknown;
        }

        /// <summary>
        /// SQL Server and Access quote names in brackets, MySQL/MariaDB in backticks, PostgreSQL and
        /// SQLite in double quotes (the SQL standard).
        /// </summary>
        public static SqlQuoteStyle QuoteStyleFor(SqlDialect dialect)
        {
            switch (dialect)
            {
                case SqlDialect.SqlServer:
                case SqlDialect.Access:
                    return SqlQuoteStyle.Brackets;
                case SqlDialect.MySql:
                    return SqlQuoteStyle.Backticks;
                case SqlDialect.PostgreSql:
                case SqlDialect.Sqlite:
                    return SqlQuoteStyle.QuotedIdentifier;
                default:
                    return SqlQuoteStyle.None;
            }
        }

        /// <summary>The dialect's name as the user knows it.</summary>
        public static string DisplayName(SqlDialect dialect)
        {
            switch (dialect)
            {
                case SqlDialect.SqlServer: return "SQL Server";
                case SqlDialect.Access: return "Microsoft Access";
                case SqlDialect.Sqlite: return "SQLite";
                case SqlDialect.PostgreSql: return "PostgreSQL";
                case SqlDialect.MySql: return "MySQL/MariaDB";
                default: return "an unknown database";
            }
        }

        /// <summary>
        /// The character around date literals: Access writes #2024-01-31#, the others '2024-01-31'.
        /// </summary>
        public static string DateCharFor(SqlDialect dialect)
        {
            return dialect == SqlDialect.Access ? "#" : "'";
        }
    }
}
