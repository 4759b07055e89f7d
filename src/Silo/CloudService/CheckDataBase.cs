/*
 * Checks for and creates the Project.Orleans database on the given server, then loads its tables
 * from Schema.sql in the program folder. Checking and creating go through master, and the schema
 * goes through the new database. CreateDatabaseStructure suits only a server without that
 * database, since CREATE DATABASE fails on an existing name.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using Dapper;

namespace Silo.CloudService
{
    /// <summary>
    /// 数据库检查: creates Project.Orleans on the server and runs Schema.sql, shipped beside the program.
    /// </summary>
    public class CheckDataBase
    {
        private const string DatabaseName = "Project.Orleans";
        private string server;
        private string account;
        private string password;

        public CheckDataBase(string server, string account, string password)
        {
            this.server = server;
            this.account = account;
            this.password = password;
        }

        private SqlConnection Connect(string database)
        {
            // The connection is left closed; Dapper opens and closes it around each call.
            return new SqlConnection(new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = account, Password = password }.ConnectionString);
        }

        public bool CheckDatabaseExists()
        {
            using (var conn = Connect("master"))
            {
                return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM sys.databases WHERE name = @name", new { name = DatabaseName }) > 0;
            }
        }

        public void CreateDatabaseStructure()
        {
            using (var conn = Connect("master"))
            {
                // The name can't be passed as a parameter here, and the dot in it needs the
                // brackets.
                conn.Execute("CREATE DATABASE [" + DatabaseName + "]");
            }
            var schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Silo/CloudService/Schema.sql"));
            using (var conn = Connect(DatabaseName))
            {
                // GO ends a batch, as in the SQL Server tools.
                foreach (var batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    // Skips the blank pieces the split leaves, e.g. before a first GO or after a
                    // last one.
                    if (!string.IsNullOrWhiteSpace(batch))
                    {
                        conn.Execute(batch);
                    }
                }
            }
        }
    }
}
