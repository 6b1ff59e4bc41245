// Stand-in for the Oracle client (Oracle.ManagedDataAccess), whose server cannot run here: it runs
// the program's SQL on the SQLite file that the connection string's Data Source names.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
   public class OracleConnection
   {
      private readonly SqliteConnection connection;

      public OracleConnection(string connectionString)
      {
         // A SQLite file has no logins, so User ID and Password are not passed on. ReadWrite opens
         // only a file that exists, as an unknown database fails to open.
         var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
         var sqliteSettings = new SqliteConnectionStringBuilder { DataSource = (string)settings["Data Source"], Mode = SqliteOpenMode.ReadWrite };
         connection = new SqliteConnection(sqliteSettings.ToString());
      }

      public void Open()
      {
         connection.Open();
      }

      public SqliteCommand CreateCommand()
      {
         return connection.CreateCommand();
      }

      public void Close()
      {
         connection.Close();
      }
   }
}
