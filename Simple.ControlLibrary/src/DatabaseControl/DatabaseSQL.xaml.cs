/*
 * Tests the connection string typed by the user: it opens a connection, detects the SQL dialect,
 * shows the outcome in a message box, and then raises ConnectionTested with that same outcome.
 */
using System;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using Simple.ControlLibrary.DatabaseControl.Drivers;
using Simple.ControlLibrary.DatabaseControl.Schema;
using Simple.FileFunctions;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>
    /// Entry of an OLE DB or ODBC connection string, with a connection test that tells the host
    /// which dialect it reached (<see cref="ConnectionTested"/>).
    /// </summary>
    public partial class DatabaseSQL : UserControl
    {
        public DatabaseSQL()
        {
            InitializeComponent();
        }

        public event EventHandler<ConnectionTestedEventArgs> ConnectionTested;

        /// <summary>The connection string entered.</summary>
        public string DataSource
        {
            // A null text is read as an empty string.
            get { return txtConnection.Text ?? string.Empty; }
            set { txtConnection.Text = value; }
        }

        private void Test_Click(object sender, RoutedEventArgs e)
        {
            ConnectionTestedEventArgs result;
            try
            {
                using (DbConnection connection = TableFieldLoader.CreateConnection(DataSource))
                {
                    connection.Open();
                    // The dialect is detected on the open connection, before it is disposed.
                    SqlDialect dialect = TableFieldLoader.DetectDialect(connection);
                    result = new ConnectionTestedEventArgs(true, dialect, "Connected to " + SqlDialectRules.DisplayName(dialect) + ".");
                }
            }
            catch (Exception ex)
            {
                // An error from creating the connection, opening it or detecting the dialect is
                // reported as a failure with dialect Unknown.
                result = new ConnectionTestedEventArgs(false, SqlDialect.Unknown, ex.Message);
            }
            // The message box comes first; ConnectionTested handlers run only after MsgBox
            // returns.
            Dialogs.MsgBox(result.Message, "Test Connection", !result.Success);
            EventHandler<ConnectionTestedEventArgs> handler = ConnectionTested;
            if (handler != null) handler(this, result);
        }
    }
}
