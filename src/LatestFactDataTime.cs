/*
 * Connects to an Oracle data source and reports on the newest time found in a given table column,
 * returning a status code as the exit code. Main checks the argument count, builds an instance
 * whose constructor parses the arguments, and then calls GetTimeMember, which queries the database
 * and stores its answer in the static factDataTime. Main then prints the usage text, a failure
 * message naming the table and column, or that answer. With an hours argument, the answer is True
 * or False for freshness; without it, the answer is an id looked up from the latest time member.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

using Oracle.ManagedDataAccess.Client;

using ElredorEPLibrary;

namespace QuavoVel
{
   class LatestFactDataTime
   {
      /// <summary>
      /// Only REQUEST_COMPLETED is positive, so a caller can test the sign of the exit code.
      /// </summary>
      private enum ReturnCode
      {
         ARGUMENT_MISSING = -9002,
         REQUEST_COMPLETED = 9000,
         CANNOT_DETERMINE = -9001
      }
      /// <summary>
      /// These are static so Main can still print them after the constructor throws partway
      /// through, in which case they may be empty.
      /// </summary>
      private static string factDataTime = string.Empty;
      private static string tableName = string.Empty;
      private static string timeColumn = string.Empty;
      /// <summary>
      /// -1 means no hours argument was given, which selects the member-id query. A value of 0 or
      /// more selects the freshness check.
      /// </summary>
      private readonly int hours = -1;
      private readonly string configurationPath = string.Empty;
      private readonly string dataSource = string.Empty;
      private readonly string login = string.Empty;

      static int Main(string[] args)
      {
         int result = (int)ReturnCode.CANNOT_DETERMINE;
         if (args.Length < 4)
         {
            result = (int)ReturnCode.ARGUMENT_MISSING;
         }
         else
         {
            try
            {
               var latestFactDataTime = new LatestFactDataTime(args);
               result = latestFactDataTime.GetTimeMember();
            }
            catch (Exception ex)
            {
               Console.WriteLine(ex.Message);
               result = (int)ReturnCode.CANNOT_DETERMINE;
            }
         }

         var tableAndColumn = "[" + tableName + ":" + timeColumn + "]";
         switch (result)
         {
            case (int)ReturnCode.ARGUMENT_MISSING:
               Console.WriteLine("Usage: [user] [data source] [ftf table name] [time column] [hours]");
               break;

            case (int)ReturnCode.CANNOT_DETERMINE:
               Console.WriteLine("Cannot determine latest fact data time for table:column " + tableAndColumn);
               break;

            default:
               Console.WriteLine(factDataTime);
               break;
         }
         return result;
      }

      LatestFactDataTime(string[] args)
      {
         login = args[0].Trim();
         dataSource = args[1].Trim();
         tableName = args[2].Trim().ToUpper();
         timeColumn = args[3].Trim().ToUpper();

         // With more than five arguments, hours stays -1. A non-numeric fifth argument throws, and
         // Main reports that as CANNOT_DETERMINE.
         if (args.Length == 5)
         {
            hours = Convert.ToInt32(args[4]);
         }

         // The configuration file is found beside the entry assembly, not in the working
         // directory.
         var assemblyDirectoryPath = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
         configurationPath = Path.Combine(assemblyDirectoryPath, "EPBatchFacility.xml");
      }

      /// <summary>
      /// Allows only upper-case letters, digits and _ $ # . @. The constructor upper-cases the
      /// names, and they are joined directly into SQL text.
      /// </summary>
      static bool IsIdentifier(string name)
      {
         return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Z0-9_$#.@]+$");
      }

      int GetTimeMember()
      {
         int result = (int)ReturnCode.CANNOT_DETERMINE;
         if (!IsIdentifier(tableName) || !IsIdentifier(timeColumn))
         {
            Console.WriteLine("Invalid table or column name.");
            return result;
         }
         var configurationManager = ConfigurationManager.Instance;
         // Initialize runs before PasswordForKey, and the login is passed as both arguments.
         configurationManager.Initialize(configurationPath);
         var password = configurationManager.PasswordForKey(login, login);
         var connectionString = string.Format("Data Source={0};User ID={1};Password={2}", dataSource, login, password);
         OracleConnection connection = new OracleConnection(connectionString);
         try
         {
            connection.Open();
            var command = connection.CreateCommand();
            // For example, with hours=6 and the latest value at 08:00 UTC, a check at 13:00 UTC
            // finds 13:00 <= 14:00 and gives "True", while a check at 15:00 gives "False".
            if (hours > -1)
            {
               command.CommandText = "SELECT MAX(" + timeColumn + ")" + "FROM " + tableName;
               var value = command.ExecuteScalar();
               if (value != null)
               {
                  DateTime current = DateTime.Now.ToUniversalTime();
                  // A value that cannot be converted throws into the catch below.
                  DateTime factDate = Convert.ToDateTime(value.ToString()).ToUniversalTime();
                  if (current <= factDate.AddHours(hours))
                  {
                     factDataTime = "True";
                  }
                  else
                  {
                     factDataTime = "False";
                  }
                  result = (int)ReturnCode.REQUEST_COMPLETED;
               }
            }
            else
            {
               // Finds the latest start date among time members keyed by the table's column. It
               // then returns the smallest id reached through bembrrel4 rows at descendent
               // distance 0 whose ancestor's a5 equals that date.
               command.CommandText = "SELECT MIN(c.id) FROM   bembrrel4 a,        bembr4 b,        bembr4 c WHERE  a.ancestor_member_tech_key = b.member_tech_key        AND a.descendent_distance_from_core = 0        AND c.member_tech_key = a.descendent_member_tech_key        AND b.a5 = (SELECT Max(B.startdate)                    FROM   " + tableName + " A,                           pf_sys_time_allmembs B                    WHERE  A." + timeColumn + " = B.memb_key)";
               var value = command.ExecuteScalar();
               // MIN gives a database null when the subquery matches no member.
               if (value != null && value != DBNull.Value)
               {
                  factDataTime = value.ToString();
                  result = (int)ReturnCode.REQUEST_COMPLETED;
               }
            }
         }
         catch (Exception ex)
         {
            Console.WriteLine(ex.Message);
            result = (int)ReturnCode.CANNOT_DETERMINE;
         }
         finally
         {
            // Runs on every path, including a failed Open.
            connection.Close();
         }
         return result;
      }
   }
}
