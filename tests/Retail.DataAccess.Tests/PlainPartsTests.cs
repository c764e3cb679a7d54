/*
 * Checks the parts of the data access layer that work without a server. These are the connection
 * strings Mssql builds from a DatabaseInfo, and how CommandParameter turns its stored parameters
 * into SqlParameter arrays and into readable EXEC scripts. The array tests show an output value
 * from one command passing into a later command in the same list. The script tests compare two
 * output formats, built from one shared sample command, against exact expected text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Retail.DataAccess;
using Retail.Util;
using Xunit;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// Parts that need no server: connection strings and CommandParameter.
    /// </summary>
    public class PlainPartsTests
    {
        [Fact]
        public void ConnectStringSqlModeDecryptsUserAndPasswordAndAddsInstance()
        {
            // User and Password are stored encrypted, and GetConnectString has to decrypt them.
            DatabaseInfo info = new DatabaseInfo
            {
                ConnectMode = DatabaseInfo.Mode.SQL,
                Server = "srv",
                ServerInstance = " SQLEXPRESS ",
                Database = "POS",
                User = EncryptUtil.Instance.EncryptString("posuser"),
                Password = EncryptUtil.Instance.EncryptString("secret")
            };

            string conn = new Mssql(info).GetConnectString();

            // The instance " SQLEXPRESS " is trimmed and added after a backslash. SQL mode also
            // adds Trusted_Connection=False and ConnectRetryCount=5.
            Assert.Equal("Data Source=srv\\SQLEXPRESS;Initial Catalog=POS;user id=posuser;password=secret;Trusted_Connection=False;ConnectRetryCount=5;", conn);
            // Building the string leaves the DatabaseInfo's password encrypted.
            Assert.DoesNotContain("secret", info.Password);
        }

        [Fact]
        public void ConnectStringWindowsModeAndMissingDatabaseInfo()
        {
            DatabaseInfo info = new DatabaseInfo { ConnectMode = DatabaseInfo.Mode.Windows, Server = "srv", Database = "Other" };

            // The expected Windows-mode string names localhost and POS, not the srv and Other set
            // on info, and it carries no user or password.
            Assert.Equal("Data Source=localhost;Initial Catalog=POS;Trusted_Connection=True;", new Mssql(info).GetConnectString());
            // An Mssql made without a DatabaseInfo has nothing to read the settings from, so
            // GetConnectString throws.
            Assert.Throws<NullReferenceException>(() => new Mssql().GetConnectString());
        }

        [Fact]
        public void ParameterArrayTakesReferredValueUnderAlias()
        {
            CommandParameter first = new CommandParameter("usp_First");
            first.AddParameter("@NewID", null, ParameterDirection.Output, SqlDbType.Int);
            CommandParameter second = new CommandParameter("usp_Second");
            // Adds a reference to first's @NewID under the name @ParentID instead of a value of
            // its own.
            second.AddParameter(first["@NewID"], "@ParentID");
            List<CommandParameter> list = new List<CommandParameter> { first, second };

            // What the first command's execution leaves in its output parameter.
            System.Data.SqlClient.SqlParameter output = first.GetParameterArray(list)[0];
            output.Value = 42;
            // MoveValue copies the array's output value back into first's stored parameter.
            // Without it, second would still see null when it resolves the reference.
            first.MoveValue();

            // Passing the whole list lets second's reference be found in first, so @ParentID comes
            // out as an Input carrying 42.
            System.Data.SqlClient.SqlParameter referred = second.GetParameterArray(list)[0];
            Assert.Equal("@NewID", output.ParameterName);
            Assert.Equal(ParameterDirection.Output, output.Direction);
            Assert.Equal("@ParentID", referred.ParameterName);
            Assert.Equal(ParameterDirection.Input, referred.Direction);
            Assert.Equal(42, referred.Value);
            // GetParameterValue gives the stored value as a string, 42 as "42".
            Assert.Equal("42", first.GetParameterValue("@NewID"));
        }

        [Fact]
        public void ParameterArraySendsEmptyValuesAsNullOrDBNull()
        {
            CommandParameter cmd = new CommandParameter("UPDATE T SET Name = @Name, Qty = @Qty");
            cmd.AddParameter("@Name", "");
            cmd.AddParameter("@Qty", 3, ParameterDirection.Input, SqlDbType.Int);

            // A null list is enough when nothing refers to another command. With false, an empty
            // string is sent as null.
            System.Data.SqlClient.SqlParameter[] plain = cmd.GetParameterArray(null, false);
            Assert.Null(plain[0].Value);
            Assert.Equal(3, plain[1].Value);

            // With true, the same empty string is sent as DBNull.Value.
            Assert.Equal(DBNull.Value, cmd.GetParameterArray(null, true)[0].Value);
        }

        /// <summary>
        /// Builds a new list on every call, so a test that adds to it does not affect other tests.
        /// The sample holds a quote to escape, a DateTime with milliseconds, a null and an int.
        /// </summary>
        private static List<CommandParameter> SampleCommands()
        {
            CommandParameter cmd = new CommandParameter("usp_SaveCustomer");
            cmd.AddParameter("@Name", "O'Brien");
            cmd.AddParameter("@Joined", new DateTime(2024, 1, 2, 3, 4, 5, 6), ParameterDirection.Input, SqlDbType.DateTime);
            cmd.AddParameter("@Note", null);
            cmd.AddParameter("@Qty", 5, ParameterDirection.Input, SqlDbType.Int);
            return new List<CommandParameter> { cmd };
        }

        [Fact]
        public void GenerateTestSqlQueryQuotesStringsAndConvertsDates()
        {
            string nl = Environment.NewLine;
            // The first format indents by two spaces, doubles the quote in O'Brien, and writes
            // dates as CONVERT style 121 with milliseconds (.006). It prints null as NULL, leaves
            // ints bare and ends with a ";" line.
            Assert.Equal("EXEC usp_SaveCustomer" + nl +
                         "  @Name = 'O''Brien'," + nl +
                         "  @Joined = CONVERT(DATETIME, '2024-01-02 03:04:05.006', 121)," + nl +
                         "  @Note = NULL," + nl +
                         "  @Qty = 5" + nl +
                         ";" + nl, CommandParameter.GenerateTestSqlQuery(SampleCommands()));
        }

        [Fact]
        public void GenerateTestSqlQuery2WritesExecWithUnicodeStrings()
        {
            List<CommandParameter> commands = SampleCommands();
            // Adds a Time and a DBNull value to the sample to cover the second format's other
            // branches.
            commands[0].AddParameter("@At", new TimeSpan(10, 30, 0), ParameterDirection.Input, SqlDbType.Time);
            commands[0].AddParameter("@Left", DBNull.Value, ParameterDirection.Input, SqlDbType.DateTime);
            string nl = Environment.NewLine;
            // The second format indents by four spaces and prefixes strings with N. It drops the
            // milliseconds from the DateTime, quotes the TimeSpan as hh:mm:ss, writes DBNull as
            // NULL and ends with a blank line instead of ";".
            Assert.Equal("EXEC usp_SaveCustomer" + nl +
                         "    @Name = N'O''Brien'," + nl +
                         "    @Joined = '2024-01-02 03:04:05'," + nl +
                         "    @Note = NULL," + nl +
                         "    @Qty = 5," + nl +
                         "    @At = '10:30:00'," + nl +
                         "    @Left = NULL" + nl + nl, CommandParameter.GenerateTestSqlQuery2(commands));
        }
    }
}
