using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Simple.FileFunctions
{
	/// <summary>
	/// The ODBC data source names defined on this machine, for the machine and the current user,
	/// as the ODBC driver manager lists them (SQLDataSources).
	/// </summary>
	public class DSN
	{
		private const short SQL_HANDLE_ENV = 1;
		private const int SQL_ATTR_ODBC_VERSION = 200;
		private const int SQL_OV_ODBC3 = 3;
		private const short SQL_FETCH_NEXT = 1;
		private const short SQL_SUCCESS = 0;
		private const short SQL_SUCCESS_WITH_INFO = 1;

		/// <summary>Reads the data sources now.</summary>
		public DSN()
		{
			DSNs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

			IntPtr env;
			if (SQLAllocHandle(SQL_HANDLE_ENV, IntPtr.Zero, out env) != SQL_SUCCESS)
			{
				return;
			}

			try
			{
				SQLSetEnvAttr(env, SQL_ATTR_ODBC_VERSION, new IntPtr(SQL_OV_ODBC3), 0);

				StringBuilder name = new StringBuilder(256);
				StringBuilder driver = new StringBuilder(256);
				short nameLength, driverLength;

				while (true)
				{
					short rc = SQLDataSources(env, SQL_FETCH_NEXT, name, (short)name.Capacity, out nameLength, driver, (short)driver.Capacity, out driverLength);

					if (rc != SQL_SUCCESS && rc != SQL_SUCCESS_WITH_INFO)
					{
						break;
					}

					// A name defined for both the machine and the user is listed once.
					DSNs[name.ToString()] = driver.ToString();
				}
			}
			finally
			{
				SQLFreeHandle(SQL_HANDLE_ENV, env);
			}
		}

		/// <summary>Data source name to the description of its driver.</summary>
		public Dictionary<string, string> DSNs { get; private set; }

		[DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
		private static extern short SQLAllocHandle(short handleType, IntPtr inputHandle, out IntPtr outputHandle);

		[DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
		private static extern short SQLSetEnvAttr(IntPtr environment, int attribute, IntPtr value, int length);

		[DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
		private static extern short SQLDataSources(IntPtr environment, short direction, StringBuilder serverName, short serverNameMax,
			out short serverNameLength, StringBuilder description, short descriptionMax, out short descriptionLength);

		[DllImport("odbc32.dll", CharSet = CharSet.Ansi)]
		private static extern short SQLFreeHandle(short handleType, IntPtr handle);
	}
}
