using System;
using Simple.ControlLibrary.DatabaseControl.Schema;

namespace Simple.ControlLibrary.DatabaseControl
{
    /// <summary>The outcome of <see cref="DatabaseSQL"/>'s connection test.</summary>
    public class ConnectionTestedEventArgs : EventArgs
    {
        public ConnectionTestedEventArgs(bool success, SqlDialect dialect, string message)
        {
            Success = success;
            Dialect = dialect;
            Message = message;
        }

        public bool Success { get; private set; }

        /// <summary>The dialect of the database reached; Unknown when it was not reached or is not known.</summary>
        public SqlDialect Dialect { get; private set; }

        public string Message { get; private set; }
    }
}
