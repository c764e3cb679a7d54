using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Retail.Util;
using Xunit;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// The stand-ins' settings (stubs/stubs.conf), which stubs/start.sh also reads.
    /// </summary>
    public static class StandIns
    {
        /// <summary>
        /// Loaded on first use of StandIns and shared for the rest of the run.
        /// </summary>
        private static readonly Dictionary<string, string> m_Settings = Load();

        private static Dictionary<string, string> Load()
        {
            // Walks up from the test binaries' folder until a folder holding stubs/stubs.conf is
            // found. If none is found, Parent reaches null above the root and the loop throws.
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "stubs.conf"))) dir = dir.Parent;
            Dictionary<string, string> settings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(dir.FullName, "stubs", "stubs.conf")))
            {
                int eq = line.IndexOf('=');
                // Skips comment lines and lines with no '=' or with '=' first. Everything after
                // the first '=' is the value, so values may hold '='. A repeated key keeps its
                // last value, and nothing is trimmed.
                if (!line.StartsWith("#") && eq > 0) settings[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return settings;
        }

        /// <summary>
        /// A key missing from the file throws KeyNotFoundException.
        /// </summary>
        public static string Get(string key) { return m_Settings[key]; }

        /// <summary>SQL mode login to the SQL Server stand-in, user and password encrypted.</summary>
        public static DatabaseInfo Database(string password = null)
        {
            // Server uses the "host,port" form. User and password are encrypted here because Mssql
            // decrypts them. Passing a password replaces the configured one, as the failed-login
            // test does with "wrong".
            return new DatabaseInfo
            {
                ConnectMode = DatabaseInfo.Mode.SQL,
                Server = Get("SQL_HOST") + "," + Get("SQL_PORT"),
                Database = Get("POS_DATABASE"),
                User = EncryptUtil.Instance.EncryptString(Get("POS_USER")),
                Password = EncryptUtil.Instance.EncryptString(password ?? Get("POS_PASSWORD"))
            };
        }
        /// <summary>The RetailService stand-in's address, on SERVICE_PORT unless another port is given.</summary>
        public static WebServiceInfo Service(string port = null, string token = null)
        {
            // The port can be overridden to point at a closed port or at the service on another
            // time zone, and the token can be overridden to test a refused call.
            return new WebServiceInfo
            {
                ServiceURL = string.Format("http://{0}:{1}/RetailService.asmx", Get("SERVICE_HOST"), port ?? Get("SERVICE_PORT")),
                Token = token ?? Get("SERVICE_TOKEN")
            };
        }

        public static CommandParameter AddCustomer(string name)
        {
            CommandParameter cmd = new CommandParameter("usp_AddCustomer");
            cmd.AddParameter("@CustName", name);
            // The procedure sets NewID to the inserted row's ID, and the value comes back through
            // this Int output.
            cmd.AddParameter("@NewID", null, ParameterDirection.Output, SqlDbType.Int);
            return cmd;
        }

        public static CommandParameter GetCustomer(int id)
        {
            CommandParameter cmd = new CommandParameter("usp_GetCustomer");
            cmd.AddParameter("@ID", id, ParameterDirection.Input, SqlDbType.Int);
            return cmd;
        }

        public static CommandParameter Insert(string name, decimal balance)
        {
            // Plain SQL text with typed parameters. Joined is always the fixed value below, so a
            // later read can compare it exactly.
            CommandParameter cmd = new CommandParameter("INSERT INTO Customer (Name, Joined, Balance, Active) VALUES (@Name, @Joined, @Balance, @Active)");
            cmd.AddParameter("@Name", name, ParameterDirection.Input, SqlDbType.VarChar, 50);
            cmd.AddParameter("@Joined", Joined, ParameterDirection.Input, SqlDbType.DateTime);
            cmd.AddParameter("@Balance", balance, ParameterDirection.Input, SqlDbType.Decimal);
            cmd.AddParameter("@Active", true, ParameterDirection.Input, SqlDbType.Bit);
            return cmd;
        }

        /// <summary>
        /// A fixed timestamp with no milliseconds, so the time-zone test can compare it exactly
        /// after a round trip.
        /// </summary>
        public static readonly DateTime Joined = new DateTime(2024, 5, 6, 7, 8, 9);

        public static CommandParameter Select(string name)
        {
            CommandParameter cmd = new CommandParameter("SELECT Name, Joined, Balance, Active FROM Customer WHERE Name = @Name");
            // Typed only by its value, unlike the parameters of Insert.
            cmd.AddParameter("@Name", name);
            return cmd;
        }
    }

    /// <summary>
    /// Tables and procedures (MariaDB's dialect) made once for the tests against the stand-ins.
    /// </summary>
    public class Schema
    {
        public Schema()
        {
            // The constructor runs once for the whole collection, before the first test of any
            // class in it.
            Mssql db = new Mssql(StandIns.Database());
            // Dropping first means every run starts with empty tables whose IDs begin at 1.
            db.ExecuteScalar("DROP TABLE IF EXISTS Customer; DROP TABLE IF EXISTS CustomerNote; " +
                "CREATE TABLE Customer (CustomerID INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NULL, Joined DATETIME NULL, Balance DECIMAL(10,2) NULL, Active BIT NULL); " +
                "CREATE TABLE CustomerNote (NoteID INT AUTO_INCREMENT PRIMARY KEY, CustomerID INT, Note VARCHAR(100))");
            // Besides filling the output, the procedure selects NewID * 10. The first customer
            // after creation gets ID 1, so its output is 1 and its result set holds 10.
            db.ExecuteScalar("CREATE OR REPLACE PROCEDURE usp_AddCustomer(IN CustName VARCHAR(50), OUT NewID INT) " +
                "BEGIN INSERT INTO Customer (Name) VALUES (CustName); SET NewID = LAST_INSERT_ID(); SELECT NewID * 10; END");
            db.ExecuteScalar("CREATE OR REPLACE PROCEDURE usp_AddNote(IN ParentID INT, IN Note VARCHAR(100)) " +
                "BEGIN INSERT INTO CustomerNote (CustomerID, Note) VALUES (ParentID, Note); END");
            // Returns two result sets: the customer row, then that customer's note count.
            db.ExecuteScalar("CREATE OR REPLACE PROCEDURE usp_GetCustomer(IN ID INT) " +
                "BEGIN SELECT CustomerID, Name FROM Customer WHERE CustomerID = ID; SELECT COUNT(*) AS Notes FROM CustomerNote WHERE CustomerID = ID; END");
        }
    }

    [CollectionDefinition("Stand-ins")]
    public class StandInsCollection : ICollectionFixture<Schema> { }
}
