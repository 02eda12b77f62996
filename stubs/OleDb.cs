// Stand-in for OLE DB, which Mono lacks; compiled only off Windows (see check_sophos_sec.csproj).
// It hands the program's SQL on to Mono's ODBC with the PostgreSQL ODBC driver ("PostgreSQL Unicode"):
// ODBC binds "?" by position as OLE DB does, and its reader finds the lower-cased column names.
global using OleDbCommand = System.Data.Odbc.OdbcCommand;
global using OleDbDataReader = System.Data.Odbc.OdbcDataReader;

using System.Data.Common;
using System.Data.Odbc;

namespace System.Data.OleDb
{
	internal class OleDbConnection
	{
		private OdbcConnection connection;

		public string ConnectionString { get; set; }

		/// <summary>
		/// Turns the provider's connection string into an ODBC one: Initial Catalog is the database,
		/// the server is Data Source up to any "\" (an instance has no counterpart; empty means the
		/// local socket), and a trusted connection sends no password, the server knows the OS user.
		/// </summary>
		public void Open()
		{
			var provider = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
			// Mono's indexer throws for a key whose value is empty, as Data Source is without sql=.
			provider.TryGetValue("Data Source", out object source);
			provider.TryGetValue("Initial Catalog", out object catalog);
			var odbc = new OdbcConnectionStringBuilder { Driver = "PostgreSQL Unicode" };
			odbc["Servername"] = Convert.ToString(source).Split('\\')[0];
			odbc["Database"] = catalog;
			connection = new OdbcConnection(odbc.ConnectionString);
			connection.Open();
		}

		public OdbcCommand CreateCommand() => connection.CreateCommand();

		public void Close() => connection.Close();
	}
}
