/*
 * Shared xUnit tests that exercise every public call of IAccessLayer against the object a subclass
 * returns from Db, so each layer must give the same observable results. Each test builds its
 * commands with the StandIns helpers or by hand, runs them through the layer by ref, and then
 * reads output values back from the same CommandParameter objects or from the returned DataSets.
 * Several tests chain their steps: an id from AddCustomer or from an earlier command feeds a later
 * command or query. Checks go through ExecuteScalar with plain SQL text, so they rely on that call
 * working as well.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// Calls both access layers carry, run through each of them (MssqlTests, WebServiceTests).
    /// </summary>
    public abstract class AccessLayerTests
    {
        /// <summary>
        /// Each subclass supplies the layer; every test below goes through it alone.
        /// </summary>
        protected abstract IAccessLayer Db { get; }

        protected int AddCustomer(string name)
        {
            CommandParameter cmd = StandIns.AddCustomer(name);
            Db.ExecProc(ref cmd);
            // After ExecProc the layer has written the new id into the command's @NewID output
            // parameter, and Convert accepts whatever boxed numeric type it holds.
            return Convert.ToInt32(cmd["@NewID"].Value);
        }

        [Fact]
        public void ExecuteScalarOfSqlText()
        {
            Assert.Equal(42L, Convert.ToInt64(Db.ExecuteScalar("SELECT 6 * 7")));
            // A query with no rows must give an empty string from SelectOneValue, not null.
            Assert.Equal("", Db.SelectOneValue("SELECT Name FROM Customer WHERE 1 = 0"));
        }

        [Fact]
        public void ExecProcMovesOutputValueAndExecuteScalarReturnsProcedureValue()
        {
            int id = AddCustomer("Kim");
            Assert.True(id > 0);
            Assert.Equal("Kim", Db.ExecuteScalar("SELECT Name FROM Customer WHERE CustomerID = " + id));

            CommandParameter cmd = StandIns.AddCustomer("Lee");
            object value = Db.ExecuteScalar(ref cmd);
            // The procedure's scalar result must be ten times the id it also returns as output; if
            // @NewID comes back as 7, the value must be 70.
            Assert.Equal(Convert.ToInt64(cmd.GetParameterValue("@NewID")) * 10, Convert.ToInt64(value));
        }

        [Fact]
        public void ExecProcListPassesFirstOutputToSecondCommand()
        {
            CommandParameter first = StandIns.AddCustomer("Park");
            CommandParameter second = new CommandParameter("usp_AddNote");
            // The second command takes the first command's @NewID parameter itself as @ParentID,
            // so the id only reaches it if ExecProc copies the first item's output before running
            // the second; the null item between them must be skipped.
            second.AddParameter(first["@NewID"], "@ParentID");
            second.AddParameter("@Note", "first visit");
            List<CommandParameter> list = new List<CommandParameter> { first, null, second };

            Db.ExecProc(ref list);

            string id = first.GetParameterValue("@NewID");
            Assert.NotEqual("", id);
            Assert.Equal("first visit", Db.ExecuteScalar("SELECT Note FROM CustomerNote WHERE CustomerID = " + id));

            // A failing item rolls back the items of its batch that already ran.
            List<CommandParameter> failing = new List<CommandParameter> { StandIns.AddCustomer("RolledBack"), new CommandParameter("usp_NoSuchProcedure") };
            Assert.ThrowsAny<Exception>(() => Db.ExecProc(ref failing));
            // A count of 0 shows that the first item, which had already run, was undone when the
            // missing procedure failed.
            Assert.Equal(0L, Convert.ToInt64(Db.ExecuteScalar("SELECT COUNT(*) FROM Customer WHERE Name = 'RolledBack'")));
        }

        [Fact]
        public void GetProcNamesTablesAcrossBatchAndGetDataSetProcFillsEachCommand()
        {
            int kim = AddCustomer("Kim"), choi = AddCustomer("Choi");
            List<CommandParameter> list = new List<CommandParameter> { StandIns.GetCustomer(kim), null, StandIns.GetCustomer(choi) };

            DataSet ds = Db.GetProc(ref list);

            // Each GetCustomer gives two result sets, and table names count across the whole
            // batch: Kim's are "0" and "1", Choi's "2" and "3", and the null item adds none.
            Assert.Equal(new[] { "0", "1", "2", "3" }, new[] { ds.Tables[0].TableName, ds.Tables[1].TableName, ds.Tables[2].TableName, ds.Tables[3].TableName });
            Assert.Equal("Kim", ds.Tables["0"].Rows[0]["Name"]);
            Assert.Equal("Choi", ds.Tables["2"].Rows[0]["Name"]);
            Assert.Equal(0L, Convert.ToInt64(ds.Tables["3"].Rows[0]["Notes"]));

            Db.GetDataSetProc(ref list);

            Assert.Equal(2, list[2].DataSet.Tables.Count);
            Assert.Equal(choi, list[2].DataSet.Tables[0].Rows[0]["CustomerID"]);
            Assert.Equal("Kim", list[0].DataSet.Tables[0].Rows[0]["Name"]);
        }

        [Fact]
        public void SqlTextWithParametersSingleAndList()
        {
            // A random tag keeps these names unique, so rows left by earlier runs cannot match.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            CommandParameter single = StandIns.Insert("Han" + tag, 12.34m);
            Db.ExecSqlParam(ref single);
            List<CommandParameter> inserts = new List<CommandParameter> { StandIns.Insert("Yoon" + tag, -5.5m), null, StandIns.Insert("Jang" + tag, 0m) };
            Db.ExecSqlParam(ref inserts);

            CommandParameter select = StandIns.Select("Han" + tag);
            DataRow row = Db.GetSqlParam(ref select).Tables[0].Rows[0];
            // The row must keep the column types: a DateTime, the decimal 12.34 and a bool true.
            Assert.Equal(StandIns.Joined, row["Joined"]);
            Assert.Equal(12.34m, row["Balance"]);
            Assert.Equal(true, row["Active"]);

            List<CommandParameter> selects = new List<CommandParameter> { StandIns.Select("Yoon" + tag), StandIns.Select("Jang" + tag) };
            DataSet ds = Db.GetSqlParam(ref selects);
            Assert.Equal(-5.5m, ds.Tables["0"].Rows[0]["Balance"]);
            Assert.Equal("Jang" + tag, ds.Tables["1"].Rows[0]["Name"]);

            Db.GetDataSetSql(ref select);
            Assert.Equal("Han" + tag, select.DataSet.Tables[0].Rows[0]["Name"]);
            Db.GetDataSetSql(ref selects);
            Assert.Equal("Yoon" + tag, selects[0].DataSet.Tables[0].Rows[0]["Name"]);
            Assert.Equal("Jang" + tag, selects[1].DataSet.Tables[0].Rows[0]["Name"]);
        }

        [Fact]
        public void ExecCommandStoresEmptyValueAsNull()
        {
            int id = AddCustomer("Seo");
            CommandParameter cmd = new CommandParameter("UPDATE Customer SET Name = @Name WHERE CustomerID = @ID");
            cmd.AddParameter("@Name", "");
            cmd.AddParameter("@ID", id, ParameterDirection.Input, SqlDbType.Int);

            Db.ExecCommand(ref cmd);

            // The query yields 1 only if Name became NULL, which shows an empty string value is
            // sent as NULL.
            Assert.Equal(1L, Convert.ToInt64(Db.ExecuteScalar("SELECT Name IS NULL FROM Customer WHERE CustomerID = " + id)));
        }
    }
}
