using System.Collections.Generic;
using System.Data.SqlClient;
using Retail.DataAccess;
using Xunit;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// Mssql in SQL mode against the SQL Server stand-in.
    /// </summary>
    [Collection("Stand-ins")]
    public class MssqlTests : AccessLayerTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own Mssql and its own
        /// event handlers and logger.
        /// </summary>
        private readonly Mssql m_Db = new Mssql(StandIns.Database());

        /// <summary>
        /// Gives the base class's tests this Mssql as the layer to exercise.
        /// </summary>
        protected override IAccessLayer Db { get { return m_Db; } }

        [Fact]
        public void CheckConnectionTrueOnlyForAWorkingLogin()
        {
            Assert.True(m_Db.CheckConnection());
            // Same server and user but the password "wrong", so only the login can make it fail.
            Assert.False(new Mssql(StandIns.Database("wrong")).CheckConnection());
            DatabaseInfo blank = StandIns.Database();
            // A blank host in front of the instance name leaves no server to reach.
            blank.Server = " \\SQLEXPRESS";
            Assert.False(new Mssql(blank).CheckConnection());
            // A DatabaseInfo with only the mode set has no server or database to connect to.
            Assert.False(new Mssql(new DatabaseInfo { ConnectMode = DatabaseInfo.Mode.Windows }).CheckConnection());
        }

        [Fact]
        public void SelectOneValueGivesLastRowOrEmpty()
        {
            // Three rows come back, and the value returned is from the last one, "c".
            Assert.Equal("c", m_Db.SelectOneValue("SELECT 'a' UNION ALL SELECT 'b' UNION ALL SELECT 'c'"));
            // No rows gives an empty string, not null.
            Assert.Equal("", m_Db.SelectOneValue("SELECT Name FROM Customer WHERE 1 = 0"));
        }

        [Fact]
        public void ProgressReportsEachCommandOfABatch()
        {
            List<decimal> rates = new List<decimal>();
            // Each completed command raises one event, and its Rate is the percentage of the batch
            // done so far.
            m_Db.OnProgressChanged += (sender, e) => rates.Add(e.Rate);
            List<CommandParameter> list = new List<CommandParameter> { StandIns.Insert("Oh", 1m), StandIns.Insert("Yu", 2m) };

            m_Db.ExecSqlParam(ref list);

            // Two commands give 1 of 2 = 50 and 2 of 2 = 100.
            Assert.Equal(new[] { 50m, 100m }, rates);
            // A total of zero gives a rate of 0 instead of dividing by zero.
            Assert.Equal(0m, new ProgressEventArgs(0, 0).Rate);
        }

        [Fact]
        public void LoggerReceivesProcedureNameAndParameters()
        {
            log4net.Appender.MemoryAppender appender = new log4net.Appender.MemoryAppender();
            // Sends log4net output for the repository of Log4NetLogger's assembly to the in-memory
            // appender, so the test can read the events back.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(Retail.Util.Log4NetLogger).Assembly), appender);
            m_Db.Logger = new Retail.Util.Log4NetLogger("MssqlTests");

            AddCustomer("Logged");

            // A single procedure call gives exactly one event, at Debug level, and it holds the
            // procedure name and each parameter's name and value.
            log4net.Core.LoggingEvent logged = Assert.Single(appender.GetEvents());
            Assert.Equal(log4net.Core.Level.Debug, logged.Level);
            Assert.Contains("StoredProcedure Name : usp_AddCustomer", logged.RenderedMessage);
            Assert.Contains("ParameterName : @CustName", logged.RenderedMessage);
            Assert.Contains("ParameterValue : Logged", logged.RenderedMessage);
        }

        [Fact]
        public void ChangeDatabaseOfCloneAndErrorsFromServer()
        {
            // IF NOT EXISTS lets the test run again on a server where the second database is
            // already there.
            m_Db.ExecuteScalar("CREATE DATABASE IF NOT EXISTS POS_Second");
            IAccessLayer clone = m_Db.Clone();
            // Only the clone is switched to the other database.
            clone.ChangeDatabase("POS_Second");

            Assert.Equal("POS_Second", clone.SelectOneValue("SELECT DATABASE()"));
            // POS_Second has no Customer table, so the server's error comes back as a SqlException
            // that keeps the server's message.
            SqlException error = Assert.Throws<SqlException>(() => clone.ExecuteScalar("SELECT * FROM Customer"));
            Assert.Contains("Customer' doesn't exist", error.Message);
        }
    }
}
