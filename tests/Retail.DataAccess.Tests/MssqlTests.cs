using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Retail.DataAccess;
using Xunit;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// Tables and procedures (MariaDB's dialect) made once for MssqlTests.
    /// </summary>
    public class MssqlSchema
    {
        public MssqlSchema()
        {
            Mssql db = new Mssql(StandIns.Database());
            db.ExecuteScalar("DROP TABLE IF EXISTS MsCustomer; DROP TABLE IF EXISTS MsNote; " +
                "CREATE TABLE MsCustomer (CustomerID INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NULL, Joined DATETIME NULL, Balance DECIMAL(10,2) NULL, Active BIT NULL); " +
                "CREATE TABLE MsNote (NoteID INT AUTO_INCREMENT PRIMARY KEY, CustomerID INT, Note VARCHAR(100))");
            db.ExecuteScalar("CREATE OR REPLACE PROCEDURE ms_AddCustomer(IN CustName VARCHAR(50), OUT NewID INT) " +
                "BEGIN INSERT INTO MsCustomer (Name) VALUES (CustName); SET NewID = LAST_INSERT_ID(); SELECT NewID * 10; END");
            db.ExecuteScalar("CREATE OR REPLACE PROCEDURE ms_AddNote(IN ParentID INT, IN Note VARCHAR(100)) " +
                "BEGIN INSERT INTO MsNote (CustomerID, Note) VALUES (ParentID, Note); END");
            db.ExecuteScalar("CREATE OR REPLACE PROCEDURE ms_GetCustomer(IN ID INT) " +
                "BEGIN SELECT CustomerID, Name FROM MsCustomer WHERE CustomerID = ID; SELECT COUNT(*) AS Notes FROM MsNote WHERE CustomerID = ID; END");
        }
    }

    /// <summary>
    /// Mssql in SQL mode against the SQL Server stand-in.
    /// </summary>
    public class MssqlTests : IClassFixture<MssqlSchema>
    {
        private readonly Mssql m_Db = new Mssql(StandIns.Database());

        private int AddCustomer(string name)
        {
            CommandParameter cmd = new CommandParameter("ms_AddCustomer");
            cmd.AddParameter("@CustName", name);
            cmd.AddParameter("@NewID", null, ParameterDirection.Output, SqlDbType.Int);
            m_Db.ExecProc(ref cmd);
            return Convert.ToInt32(cmd["@NewID"].Value);
        }

        [Fact]
        public void CheckConnectionTrueOnlyForAWorkingLogin()
        {
            Assert.True(m_Db.CheckConnection());
            Assert.False(new Mssql(StandIns.Database("wrong")).CheckConnection());
            DatabaseInfo blank = StandIns.Database();
            blank.Server = " \\SQLEXPRESS";
            Assert.False(new Mssql(blank).CheckConnection());
        }

        [Fact]
        public void ExecuteScalarAndSelectOneValue()
        {
            Assert.Equal(42L, Convert.ToInt64(m_Db.ExecuteScalar("SELECT 6 * 7")));
            Assert.Equal("c", m_Db.SelectOneValue("SELECT 'a' UNION ALL SELECT 'b' UNION ALL SELECT 'c'"));
            Assert.Equal("", m_Db.SelectOneValue("SELECT Name FROM MsCustomer WHERE 1 = 0"));
        }

        [Fact]
        public void ExecProcMovesOutputValueAndExecuteScalarReturnsProcedureValue()
        {
            int id = AddCustomer("Kim");
            Assert.True(id > 0);
            Assert.Equal("Kim", m_Db.SelectOneValue("SELECT Name FROM MsCustomer WHERE CustomerID = " + id));

            CommandParameter cmd = new CommandParameter("ms_AddCustomer");
            cmd.AddParameter("@CustName", "Lee");
            cmd.AddParameter("@NewID", null, ParameterDirection.Output, SqlDbType.Int);
            object value = m_Db.ExecuteScalar(ref cmd);
            Assert.Equal(Convert.ToInt64(cmd.GetParameterValue("@NewID")) * 10, Convert.ToInt64(value));
        }

        [Fact]
        public void ExecProcListPassesFirstOutputToSecondCommand()
        {
            CommandParameter first = new CommandParameter("ms_AddCustomer");
            first.AddParameter("@CustName", "Park");
            first.AddParameter("@NewID", null, ParameterDirection.Output, SqlDbType.Int);
            CommandParameter second = new CommandParameter("ms_AddNote");
            second.AddParameter(first["@NewID"], "@ParentID");
            second.AddParameter("@Note", "first visit");
            List<CommandParameter> list = new List<CommandParameter> { first, second };

            m_Db.ExecProc(ref list);

            string id = first.GetParameterValue("@NewID");
            Assert.NotEqual("", id);
            Assert.Equal("first visit", m_Db.SelectOneValue("SELECT Note FROM MsNote WHERE CustomerID = " + id));
        }

        private static CommandParameter GetCustomer(int id)
        {
            CommandParameter cmd = new CommandParameter("ms_GetCustomer");
            cmd.AddParameter("@ID", id, ParameterDirection.Input, SqlDbType.Int);
            return cmd;
        }

        [Fact]
        public void GetProcNamesTablesAcrossBatchAndGetDataSetProcFillsEachCommand()
        {
            int kim = AddCustomer("Kim"), choi = AddCustomer("Choi");
            List<CommandParameter> list = new List<CommandParameter> { GetCustomer(kim), GetCustomer(choi) };

            DataSet ds = m_Db.GetProc(ref list);

            Assert.Equal(new[] { "0", "1", "2", "3" }, new[] { ds.Tables[0].TableName, ds.Tables[1].TableName, ds.Tables[2].TableName, ds.Tables[3].TableName });
            Assert.Equal("Kim", ds.Tables["0"].Rows[0]["Name"]);
            Assert.Equal("Choi", ds.Tables["2"].Rows[0]["Name"]);
            Assert.Equal(0L, Convert.ToInt64(ds.Tables["3"].Rows[0]["Notes"]));

            m_Db.GetDataSetProc(ref list);

            Assert.Equal(2, list[1].DataSet.Tables.Count);
            Assert.Equal(choi, list[1].DataSet.Tables[0].Rows[0]["CustomerID"]);
            Assert.Equal("Kim", list[0].DataSet.Tables[0].Rows[0]["Name"]);
        }

        private static CommandParameter Insert(string name, decimal balance)
        {
            CommandParameter cmd = new CommandParameter("INSERT INTO MsCustomer (Name, Joined, Balance, Active) VALUES (@Name, @Joined, @Balance, @Active)");
            cmd.AddParameter("@Name", name, ParameterDirection.Input, SqlDbType.VarChar, 50);
            cmd.AddParameter("@Joined", new DateTime(2024, 5, 6, 7, 8, 9), ParameterDirection.Input, SqlDbType.DateTime);
            cmd.AddParameter("@Balance", balance, ParameterDirection.Input, SqlDbType.Decimal);
            cmd.AddParameter("@Active", true, ParameterDirection.Input, SqlDbType.Bit);
            return cmd;
        }

        private static CommandParameter Select(string name)
        {
            CommandParameter cmd = new CommandParameter("SELECT Name, Joined, Balance, Active FROM MsCustomer WHERE Name = @Name");
            cmd.AddParameter("@Name", name);
            return cmd;
        }

        [Fact]
        public void SqlTextWithParametersSingleAndList()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            CommandParameter single = Insert("Han" + tag, 12.34m);
            m_Db.ExecSqlParam(ref single);
            List<CommandParameter> inserts = new List<CommandParameter> { Insert("Yoon" + tag, -5.5m), Insert("Jang" + tag, 0m) };
            m_Db.ExecSqlParam(ref inserts);

            CommandParameter select = Select("Han" + tag);
            DataRow row = m_Db.GetSqlParam(ref select).Tables[0].Rows[0];
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), row["Joined"]);
            Assert.Equal(12.34m, row["Balance"]);
            Assert.Equal(true, row["Active"]);

            List<CommandParameter> selects = new List<CommandParameter> { Select("Yoon" + tag), Select("Jang" + tag) };
            DataSet ds = m_Db.GetSqlParam(ref selects);
            Assert.Equal(-5.5m, ds.Tables["0"].Rows[0]["Balance"]);
            Assert.Equal("Jang" + tag, ds.Tables["1"].Rows[0]["Name"]);

            m_Db.GetDataSetSql(ref select);
            Assert.Equal("Han" + tag, select.DataSet.Tables[0].Rows[0]["Name"]);
            m_Db.GetDataSetSql(ref selects);
            Assert.Equal("Yoon" + tag, selects[0].DataSet.Tables[0].Rows[0]["Name"]);
            Assert.Equal("Jang" + tag, selects[1].DataSet.Tables[0].Rows[0]["Name"]);
        }

        [Fact]
        public void ExecCommandStoresEmptyValueAsNull()
        {
            int id = AddCustomer("Seo");
            CommandParameter cmd = new CommandParameter("UPDATE MsCustomer SET Name = @Name WHERE CustomerID = @ID");
            cmd.AddParameter("@Name", "");
            cmd.AddParameter("@ID", id, ParameterDirection.Input, SqlDbType.Int);

            m_Db.ExecCommand(ref cmd);

            Assert.Equal("1", m_Db.SelectOneValue("SELECT Name IS NULL FROM MsCustomer WHERE CustomerID = " + id));
        }

        [Fact]
        public void ProgressReportsEachCommandOfABatch()
        {
            List<decimal> rates = new List<decimal>();
            m_Db.OnProgressChanged += (sender, e) => rates.Add(e.Rate);
            List<CommandParameter> list = new List<CommandParameter> { Insert("Oh", 1m), Insert("Yu", 2m) };

            m_Db.ExecSqlParam(ref list);

            Assert.Equal(new[] { 50m, 100m }, rates);
        }

        [Fact]
        public void LoggerReceivesProcedureNameAndParameters()
        {
            log4net.Appender.MemoryAppender appender = new log4net.Appender.MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Retail.Util.Log4NetLogger).Assembly), appender);
            m_Db.Logger = new Retail.Util.Log4NetLogger("MssqlTests");

            AddCustomer("Logged");

            log4net.Core.LoggingEvent logged = Assert.Single(appender.GetEvents());
            Assert.Equal(log4net.Core.Level.Debug, logged.Level);
            Assert.Contains("StoredProcedure Name : ms_AddCustomer", logged.RenderedMessage);
            Assert.Contains("ParameterName : @CustName", logged.RenderedMessage);
            Assert.Contains("ParameterValue : Logged", logged.RenderedMessage);
        }

        [Fact]
        public void ChangeDatabaseOfCloneAndErrorsFromServer()
        {
            m_Db.ExecuteScalar("CREATE DATABASE IF NOT EXISTS POS_Second");
            IAccessLayer clone = m_Db.Clone();
            clone.ChangeDatabase("POS_Second");

            Assert.Equal("POS_Second", clone.SelectOneValue("SELECT DATABASE()"));
            SqlException error = Assert.Throws<SqlException>(() => clone.ExecuteScalar("SELECT * FROM MsCustomer"));
            Assert.Contains("MsCustomer' doesn't exist", error.Message);
        }
    }
}
