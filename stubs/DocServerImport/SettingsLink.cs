// Stand-in for a document server's import plug-in: the Import Settings window (Simple.Settings.Import)
// loads DocServerImport.dll from the program's folder and creates DocServerImport.SettingsLink. The
// document server here is a PostgreSQL database: each table of the user's schema is a document type
// and the table's columns are that type's fields.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using Npgsql;
using Simple.Settings.Import;

namespace DocServerImport
{
    public class SettingsLink : ISettingsLink
    {
        public List<DocField> FieldList { get; set; }
        public Dictionary<string, string> ServerSettings { get; set; }
        public List<DocType> DocTypes { get; set; }
        public int SelectedType { get; set; } = -1;
        /// <summary>The database server as <c>host</c> or <c>host:port</c>.</summary>
        public string ServerID { get; set; }
        public string DatabaseID { get; set; }
        public string UserID { get; set; }
        public SecureString Password { get; set; }

        /// <summary>Lists the document types (the tables of the user's schema, by name).</summary>
        public bool GetDocTypeList()
        {
            List<DocType> types = new List<DocType>();
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = new NpgsqlCommand(
                "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE' ORDER BY table_name", connection))
            using (NpgsqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    types.Add(new DocType(reader.GetString(0), types.Count));
                }
            }

            DocTypes = types;
            return types.Count > 0;
        }

        /// <summary>
        /// Lists the fields of the selected document type (its columns, in order) with their type,
        /// length and default; the server settings name the type, server and database.
        /// </summary>
        public bool GetFieldList()
        {
            if (DocTypes == null || SelectedType < 0 || SelectedType >= DocTypes.Count)
            {
                return false;
            }

            string typeName = DocTypes[SelectedType].TypeName;
            List<DocField> fields = new List<DocField>();
            using (NpgsqlConnection connection = Open())
            using (NpgsqlCommand command = new NpgsqlCommand(
                "SELECT column_name, data_type, character_maximum_length, column_default FROM information_schema.columns " +
                "WHERE table_schema = current_schema() AND table_name = @table ORDER BY ordinal_position", connection))
            {
                command.Parameters.AddWithValue("table", typeName);
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        fields.Add(new DocField(reader.GetString(0), reader.GetString(1),
                            reader.IsDBNull(2) ? 255 : reader.GetInt32(2), reader.IsDBNull(3) ? string.Empty : reader.GetString(3)));
                    }
                }
            }

            FieldList = fields;
            ServerSettings = new Dictionary<string, string> { { "DocType", typeName }, { "Server", ServerID }, { "Database", DatabaseID } };
            return fields.Count > 0;
        }

        private NpgsqlConnection Open()
        {
            string host = ServerID ?? string.Empty;
            int port = 5432;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && int.TryParse(host.Substring(colon + 1), out port))
            {
                host = host.Substring(0, colon);
            }
            else
            {
                port = 5432;
            }

            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
            {
                Host = host,
                Port = port,
                Database = DatabaseID,
                Username = UserID,
                Password = Password == null ? string.Empty : new NetworkCredential(string.Empty, Password).Password
            };
            NpgsqlConnection connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
