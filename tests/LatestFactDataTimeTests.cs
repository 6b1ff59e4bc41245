/*
 * Runs the LatestFactDataTime program in-process against throwaway SQLite files and checks its
 * exit code and printed text. MakeDatabase builds a file from SQL, then RunMain passes user, data
 * source, table, column and optional hours to the entry point and captures Console output. Exit
 * 9000 marks success, -9001 an undetermined time, -9002 too few arguments.
 */
using System;
using System.IO;
using System.Reflection;

using Microsoft.Data.Sqlite;

using Xunit;

namespace QuavoVel.Tests
{
   // All tests stay in this one class, so xunit runs them one at a time: Main writes to the shared
   // Console and keeps its names in static fields.
   public class LatestFactDataTimeTests
   {
      private static (int Result, string Output) RunMain(params string[] args)
      {
         var output = new StringWriter();
         // Each call installs a fresh writer, so output from an earlier run is not counted.
         Console.SetOut(output);
         // Wrapping args in an object array delivers it as Main's single string[] parameter; the
         // cast requires Main to return int.
         var result = (int)Assembly.Load("LatestFactDataTime").EntryPoint.Invoke(null, new object[] { args });
         // Trim drops the newline after the printed value, so "True" compares exactly.
         return (result, output.ToString().Trim());
      }

      private static string MakeDatabase(string sql)
      {
         var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
         using (var connection = new SqliteConnection("Data Source=" + path))
         {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            // One call runs every semicolon-separated statement in the SQL.
            command.ExecuteNonQuery();
         }
         return path;
      }

      [Fact]
      public void FreshnessCheckTellsWhetherTheNewestTimeIsWithinTheHours()
      {
         // The program reads the stored time as local time.
         var database = MakeDatabase("CREATE TABLE sales_ftf (load_time TEXT);" +
            "INSERT INTO sales_ftf VALUES (datetime('now', 'localtime', '-30 hours')), (datetime('now', 'localtime', '-2 hours'));");

         // With rows 30 and 2 hours old, a 3-hour window holds the newest row and prints True; a
         // 1-hour window does not.
         Assert.Equal((9000, "True"), RunMain("batch", database, "sales_ftf", "load_time", "3"));
         Assert.Equal((9000, "False"), RunMain("batch", database, "sales_ftf", "load_time", "1"));
      }

      [Fact]
      public void MemberLookupPrintsTheIdOfTheNewestFactRowsTimeMember()
      {
         var database = MakeDatabase(
            "CREATE TABLE sales_ftf (time_key INTEGER); INSERT INTO sales_ftf VALUES (1), (2); CREATE TABLE empty_ftf (time_key INTEGER);" +
            "CREATE TABLE pf_sys_time_allmembs (memb_key INTEGER, startdate TEXT);" +
            "INSERT INTO pf_sys_time_allmembs VALUES (1, '2026-01-01'), (2, '2026-02-01'), (3, '2026-03-01');" +
            "CREATE TABLE bembr4 (member_tech_key INTEGER, a5 TEXT, id TEXT);" +
            "INSERT INTO bembr4 VALUES (10, '2026-01-01', 'JAN'), (11, NULL, 'M202601'), (20, '2026-02-01', 'FEB'), (21, NULL, 'M202602'), (22, NULL, 'M202602B');" +
            "CREATE TABLE bembrrel4 (ancestor_member_tech_key INTEGER, descendent_member_tech_key INTEGER, descendent_distance_from_core INTEGER);" +
            "INSERT INTO bembrrel4 VALUES (10, 11, 0), (20, 21, 0), (20, 22, 1);");

         // Time key 2 maps to startdate 2026-02-01 and member 20, whose distance-0 descendant 21
         // has id M202602; member 22, at distance 1, is passed over.
         Assert.Equal((9000, "M202602"), RunMain("batch", database, "sales_ftf", "time_key"));
         Assert.Equal((-9001, "Cannot determine latest fact data time for table:column [EMPTY_FTF:TIME_KEY]"), RunMain("batch", database, "empty_ftf", "time_key"));
      }

      [Fact]
      public void FewerThanFourArgumentsPrintTheUsageLine()
      {
         // Three arguments fall short of four, so hours is the optional fifth.
         Assert.Equal((-9002, "Usage: [user] [data source] [ftf table name] [time column] [hours]"), RunMain("batch", "dw.db", "sales_ftf"));
      }

      [Theory]
      [InlineData("sales_ftf", "load_time", "six")]
      [InlineData("sales-ftf", "load_time", "6")]
      [InlineData("empty_ftf", "load_time", "6")]
      public void FailuresPrintCannotDetermineWithTheNormalizedNames(string table, string column, string hours)
      {
         var database = MakeDatabase("CREATE TABLE sales_ftf (load_time TEXT); INSERT INTO sales_ftf VALUES ('2026-01-01 08:00:00');" +
            "CREATE TABLE empty_ftf (load_time TEXT);");

         var (result, output) = RunMain("batch", database, table, column, hours);

         Assert.Equal(-9001, result);
         // EndsWith allows text printed before the message, which shows the names upper-cased.
         Assert.EndsWith("Cannot determine latest fact data time for table:column [" + table.ToUpper() + ":" + column.ToUpper() + "]", output);
      }
   }
}
