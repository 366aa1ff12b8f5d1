using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Simple.ControlLibrary.DatabaseControl.Schema
{
    /// <summary>
    /// An open connection that schema providers query, with the schema to fall back on when the
    /// catalog lists none.
    /// </summary>
    public sealed class SchemaSession
    {
        private static readonly Regex ParameterMarker = new Regex(@"@p(\d+)\b");

        public SchemaSession(DbConnection connection, string defaultSchema)
        {
            Connection = connection;
            DefaultSchema = defaultSchema ?? string.Empty;
        }

        public DbConnection Connection { get; private set; }

        public string DefaultSchema { get; private set; }

        /// <summary>
        /// Creates a command for sql whose markers @p0, @p1 ... stand for args[0], args[1] ....
        /// ODBC and OLE DB take only positional "?" markers, so there each marker becomes "?" and
        /// the values are bound in the order the markers appear; other providers bind by name.
        /// </summary>
        public DbCommand CreateCommand(string sql, IReadOnlyList<object> args)
        {
            DbCommand command = Connection.CreateCommand();
            bool positional = Connection is OdbcConnection || Connection is OleDbConnection;

            command.CommandText = ParameterMarker.Replace(sql, m =>
            {
                if (!positional)
                {
                    return m.Value;
                }

                AddParameter(command, "p" + command.Parameters.Count.ToString(CultureInfo.InvariantCulture),
                    args[int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)]);
                return "?";
            });

            if (!positional)
            {
                for (int i = 0; i < args.Count; i++)
                {
                    AddParameter(command, "@p" + i.ToString(CultureInfo.InvariantCulture), args[i]);
                }
            }

            return command;
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
