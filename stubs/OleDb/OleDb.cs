// Stand-in for Microsoft's Jet OLE DB provider, which is Windows only (Mono's OleDbConnection throws
// "OleDb is not implemented"): the members src/Form1.cs uses, in the namespace it names, handing on to SQLite
// through Mono.Data.Sqlite. The project compiles it in only where it is not built on Windows; a type in source
// wins over the same name in System.Data.dll (warning CS0436). A missing database file is made from the schema
// of the same name with the extension .sql beside it; with no schema there, opening it fails as the provider's does.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		private string connectionString = "";
		internal SqliteConnection sqlite;

		public string ConnectionString
		{
			get { return connectionString; }
			set { connectionString = value; }
		}

		public ConnectionState State
		{
			get { return sqlite == null ? ConnectionState.Closed : ConnectionState.Open; }
		}

		public void Open()
		{
			DbConnectionStringBuilder settings = new DbConnectionStringBuilder();
			settings.ConnectionString = connectionString;
			// Native SQLite does not see Mono's path mapping: the Windows path is turned here.
			string path = settings["Data Source"].ToString().Replace('\\', Path.DirectorySeparatorChar);
			string schema = Path.ChangeExtension(path, ".sql");
			bool missing = !File.Exists(path);
			if(missing && !File.Exists(schema)) {
				throw new FileNotFoundException("Could not find file '" + path + "'.", path);
			}
			SqliteConnectionStringBuilder target = new SqliteConnectionStringBuilder();
			target.DataSource = path;
			SqliteConnection opened = new SqliteConnection(target.ToString());
			opened.Open();
			if(missing) {
				using(SqliteCommand create = new SqliteCommand(File.ReadAllText(schema), opened)) {
					create.ExecuteNonQuery();
				}
			}
			sqlite = opened;
		}

		public void Close()
		{
			if(sqlite != null) {
				sqlite.Close();
				sqlite = null;
			}
		}
	}

	public class OleDbCommand : IDisposable
	{
		private SqliteCommand command = new SqliteCommand();
		private OleDbConnection connection;
		private OleDbParameterCollection parameters;

		public OleDbCommand()
		{
			parameters = new OleDbParameterCollection(command);
		}

		public OleDbCommand(string commandText, OleDbConnection connection) : this()
		{
			command.CommandText = commandText;
			this.connection = connection;
		}

		public OleDbParameterCollection Parameters
		{
			get { return parameters; }
		}

		public object ExecuteScalar()
		{
			return Bound().ExecuteScalar();
		}

		public int ExecuteNonQuery()
		{
			return Bound().ExecuteNonQuery();
		}

		public void Dispose()
		{
			command.Dispose();
		}

		private SqliteCommand Bound()
		{
			command.Connection = connection == null ? null : connection.sqlite;
			return command;
		}
	}

	public class OleDbParameterCollection
	{
		private SqliteCommand command;

		internal OleDbParameterCollection(SqliteCommand command)
		{
			this.command = command;
		}

		// As with the provider, the name is not used: the '?' placeholders take the values in order.
		public void AddWithValue(string parameterName, object value)
		{
			SqliteParameter parameter = new SqliteParameter();
			parameter.Value = value;
			command.Parameters.Add(parameter);
		}
	}
}
