/*
 * Reads a ServiceSetting from the XML file named by the first argument. It builds Mssql when
 * ConnectMethod is Direct and WebService otherwise, then works only through IAccessLayer. It
 * checks the connection, inserts two rows tagged with a fresh batch name in one list call, and
 * reads them back with a parameterised select. Last, it runs a stored procedure whose output
 * parameter gives the batch's count. The progress handler is attached before the first command, so
 * the calls below can report to it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using Retail.DataAccess;

namespace Retail.Example
{
    /// <summary>
    /// A caller of Retail.DataAccess: loads a ServiceSetting, creates the access layer it names
    /// and uses it through IAccessLayer alone.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            ServiceSetting setting;
            // With no argument, args[0] throws IndexOutOfRangeException before any connection is
            // made.
            using (StreamReader reader = new StreamReader(args[0]))
            {
                setting = (ServiceSetting)new XmlSerializer(typeof(ServiceSetting)).Deserialize(reader);
            }

            IAccessLayer db = setting.ConnectMethod == ServiceSetting.Method.Direct
                ? (IAccessLayer)new Mssql(setting.DatabaseInfo)
                : new WebService(setting.DatabaseInfo, setting.WebServiceInfo);
            db.OnProgressChanged += (sender, e) => Console.WriteLine("  progress: {0} of {1} ({2:0}%)", e.Value, e.Total, e.Rate);

            Console.WriteLine("{0}: CheckConnection = {1}", setting.ConnectMethod, db.CheckConnection());

            // A batch name of this run, so that it reads back only its own rows.
            string batch = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Both inserts go in one list, so the list overload of ExecSqlParam runs them in a
            // single call.
            List<CommandParameter> inserts = new List<CommandParameter>();
            foreach (KeyValuePair<string, decimal> item in new Dictionary<string, decimal> { { "Coffee", 3.50m }, { "Bagel", 2.25m } })
            {
                CommandParameter insert = new CommandParameter("INSERT INTO ExampleItem (Batch, Name, Price) VALUES (@Batch, @Name, @Price)");
                insert.AddParameter("@Batch", batch);
                insert.AddParameter("@Name", item.Key);
                insert.AddParameter("@Price", item.Value, ParameterDirection.Input, SqlDbType.Decimal);
                inserts.Add(insert);
            }
            Console.WriteLine("ExecSqlParam: two rows of batch {0}", batch);
            db.ExecSqlParam(ref inserts);

            CommandParameter select = new CommandParameter("SELECT Name, Price FROM ExampleItem WHERE Batch = @Batch ORDER BY ItemID");
            select.AddParameter("@Batch", batch);
            Console.WriteLine("GetSqlParam:");
            // Tables[0] is the select's only result set; it holds just the two rows of this batch.
            foreach (DataRow row in db.GetSqlParam(ref select).Tables[0].Rows)
            {
                Console.WriteLine("  {0} {1}", row["Name"], row["Price"]);
            }

            CommandParameter count = new CommandParameter("usp_ExampleCount");
            count.AddParameter("@ItemBatch", batch);
            // The output parameter goes in with a null value. After ExecProc, the command passed
            // by ref carries the value the procedure set, and GetParameterValue reads it back.
            count.AddParameter("@ItemCount", null, ParameterDirection.Output, SqlDbType.Int);
            db.ExecProc(ref count);
            Console.WriteLine("ExecProc usp_ExampleCount: @ItemCount = {0}", count.GetParameterValue("@ItemCount"));
        }
    }
}
