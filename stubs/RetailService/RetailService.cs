// RetailService web service stand-in for the tests and the example of Retail.DataAccess (the
// back office's ASMX service cannot be had here). Each method decompresses the CommandParameter
// it is sent, runs it with this library's own Mssql against the SQL Server stand-in and sends it
// back compressed, with the DataSet where the method returns one. Settings (environment, from
// stubs/stubs.conf): SQL_HOST, SQL_PORT, POS_DATABASE, POS_USER, POS_PASSWORD and SERVICE_TOKEN.
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Services.Protocols;
using Retail.DataAccess;
using Retail.Util;

namespace Retail.WebService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class RetailService : System.Web.Services.WebService
    {
        #region Setting
        private static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set");
        }

        private static Mssql Database()
        {
            return new Mssql(new DatabaseInfo
            {
                ConnectMode = DatabaseInfo.Mode.SQL,
                Server = Setting("SQL_HOST") + "," + Setting("SQL_PORT"),
                Database = Setting("POS_DATABASE"),
                User = EncryptUtil.Instance.EncryptString(Setting("POS_USER")),
                Password = EncryptUtil.Instance.EncryptString(Setting("POS_PASSWORD"))
            });
        }
        #endregion

        #region Common
        /// <summary>
        /// Any failure goes to the caller with its message as the actor, which the client's
        /// HandleErrors turns into its Exception.
        /// </summary>
        private static SoapException Fault(Exception error)
        {
            return new SoapException(error.Message, SoapException.ServerFaultCode, error.Message);
        }

        private static void CheckToken(byte[] token)
        {
            if (!Setting("SERVICE_TOKEN").Equals(ObjectUtil.Instance.DeCompressObject(token) as string))
                throw new UnauthorizedAccessException("Invalid token");
        }

        /// <summary>
        /// Runs a call on the decompressed parameter and hands the parameter back compressed.
        /// </summary>
        private static object Call<T>(byte[] token, ref byte[] dataParam, Func<Mssql, T, object> call)
        {
            try
            {
                CheckToken(token);
                T param = (T)ObjectUtil.Instance.DeCompressObject(dataParam);
                object result = call(Database(), param);
                dataParam = ObjectUtil.Instance.CompressObject(param);
                return result;
            }
            catch (Exception error) { throw Fault(error); }
        }

        private static byte[] Compress(object result)
        {
            return ObjectUtil.Instance.CompressObject(result);
        }
        #endregion

        [WebMethod]
        public double GetUTCDiff()
        {
            return TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
        }

        [WebMethod]
        public object ExecuteScalar(byte[] token, string query)
        {
            try
            {
                CheckToken(token);
                object value = Database().ExecuteScalar(query);
                return value == DBNull.Value ? null : value;
            }
            catch (Exception error) { throw Fault(error); }
        }

        [WebMethod]
        public object ExecuteScalarA(byte[] token, ref byte[] dataParam)
        {
            object value = Call<CommandParameter>(token, ref dataParam, (db, p) => db.ExecuteScalar(ref p));
            return value == DBNull.Value ? null : value;
        }

        [WebMethod]
        public void ExecProc(byte[] token, ref byte[] dataParam) { Call<CommandParameter>(token, ref dataParam, (db, p) => { db.ExecProc(ref p); return null; }); }

        [WebMethod]
        public void ExecProcA(byte[] token, ref byte[] dataParam) { Call<List<CommandParameter>>(token, ref dataParam, (db, p) => { db.ExecProc(ref p); return null; }); }

        [WebMethod]
        public byte[] GetProc(byte[] token, ref byte[] dataParam) { return Compress(Call<CommandParameter>(token, ref dataParam, (db, p) => db.GetProc(ref p))); }

        [WebMethod]
        public byte[] GetProcA(byte[] token, ref byte[] dataParam) { return Compress(Call<List<CommandParameter>>(token, ref dataParam, (db, p) => db.GetProc(ref p))); }

        [WebMethod]
        public void GetDataSetProc(byte[] token, ref byte[] dataParam) { Call<CommandParameter>(token, ref dataParam, (db, p) => { db.GetDataSetProc(ref p); return null; }); }

        [WebMethod]
        public void GetDataSetProcA(byte[] token, ref byte[] dataParam) { Call<List<CommandParameter>>(token, ref dataParam, (db, p) => { db.GetDataSetProc(ref p); return null; }); }

        [WebMethod]
        public void ExecSqlParam(byte[] token, ref byte[] dataParam) { Call<CommandParameter>(token, ref dataParam, (db, p) => { db.ExecSqlParam(ref p); return null; }); }

        [WebMethod]
        public void ExecSqlParamA(byte[] token, ref byte[] dataParam) { Call<List<CommandParameter>>(token, ref dataParam, (db, p) => { db.ExecSqlParam(ref p); return null; }); }

        [WebMethod]
        public byte[] GetSqlParam(byte[] token, ref byte[] dataParam) { return Compress(Call<CommandParameter>(token, ref dataParam, (db, p) => db.GetSqlParam(ref p))); }

        [WebMethod]
        public byte[] GetSqlParamA(byte[] token, ref byte[] dataParam) { return Compress(Call<List<CommandParameter>>(token, ref dataParam, (db, p) => db.GetSqlParam(ref p))); }

        [WebMethod]
        public void GetDataSetSql(byte[] token, ref byte[] dataParam) { Call<CommandParameter>(token, ref dataParam, (db, p) => { db.GetDataSetSql(ref p); return null; }); }

        [WebMethod]
        public void GetDataSetSqlA(byte[] token, ref byte[] dataParam) { Call<List<CommandParameter>>(token, ref dataParam, (db, p) => { db.GetDataSetSql(ref p); return null; }); }

        [WebMethod]
        public void ExecCommand(byte[] token, ref byte[] dataParam) { Call<CommandParameter>(token, ref dataParam, (db, p) => { db.ExecCommand(ref p); return null; }); }
    }
}
