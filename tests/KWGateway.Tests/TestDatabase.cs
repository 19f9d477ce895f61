using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// The tests share one database, and ServiceHandler's tests the device server's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyWordsGateway.Tests
{
    /// <summary>
    /// The test run's database: a new file made from KeyWords.sql.
    /// </summary>
    static class TestDatabase
    {
        static TestDatabase()
        {
            Environment.SetEnvironmentVariable("KWDATABASE", Path.Combine(Path.GetTempPath(), "KWGateway.Tests." + Guid.NewGuid() + ".db"));
            SqlDataBaseInterface.Instance.RunSql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyWords.sql")));
        }

        /// <summary>
        /// Empties the tables and adds the students ann (id 1, password pw1) and bob (id 2, pw2).
        /// </summary>
        public static void Reset()
        {
            SqlDataBaseInterface db = SqlDataBaseInterface.Instance;
            db.RunSql("delete from Student; delete from StudentLesson;");
            foreach (string[] student in new[] { new[] { "Ann", "ann", "pw1" }, new[] { "Bob", "bob", "pw2" } })
            {
                db.InsertSqlRecord("Student", new[] { "SqlString", "firstName", student[0], "SqlString", "username", student[1],
                    "SqlString", "password", student[2], "End" });
            }
        }

        /// <summary>
        /// The query's rows, each as its fields joined by ",", joined by ";".
        /// </summary>
        public static string Rows(string query)
        {
            string[] fields = new string[13000];
            int rows = 0, columns = 0;
            SqlDataBaseInterface.Instance.GetSqlQuery(query, fields, ref rows, ref columns);
            List<string> result = new List<string>();
            for (int row = 0; row < rows; row++)
            {
                result.Add(string.Join(",", fields, row * columns, columns));
            }
            return string.Join(";", result);
        }
    }
}
