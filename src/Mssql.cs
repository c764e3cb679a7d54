/*
 * Runs SQL Server queries and stored procedures for the data access layer. Each query or procedure
 * method opens its own SqlConnection through Open, builds one SqlCommand, executes it, and closes
 * the connection in a finally block. GetConnectString builds the connection string from
 * DatabaseInfo: fixed local values in Windows mode, and in SQL mode the configured server and
 * database with credentials decrypted through EncryptUtil. ExecProc and ExecSqlParam create a
 * TransactionScope before opening the connection, so the connection enlists and commits only when
 * Complete is reached; the Get, Select and ExecCommand methods open no scope of their own. Open
 * recreates a log buffer shared by all calls, and each executed item raises OnProgressChanged,
 * reported as 1 of 1 for single calls.
 */
using System;
using System.Transactions;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Web.Services.Protocols;

namespace Retail.DataAccess
{
    #region SQL Parmeter Support Class
    /// <summary>
    /// Support all the classes within this file, and you can use this class for various purposes within the DataAccess Layer.
    /// </summary>
    public class Mssql : IAccessLayer
    {
        /// <summary>
        /// Log buffer shared by every operation on this instance. Open replaces it with a new empty
        /// builder on each call, and WriteLog empties it after each write, so one entry usually
        /// holds a single command's name, parameters and text.
        /// </summary>
        StringBuilder m_MsgStringBuilder = null;
        /// <summary>
        /// Set to true only in Open, and only when Logger is non-null; nothing in this class sets
        /// it back. Open creates the buffer before setting it, so a true value also means the
        /// buffer exists.
        /// </summary>
        bool m_IsLogWrite = false;

        /// <summary>
        /// Raised after each executed item with a ProgressEventArgs. Single-item calls report total
        /// 1 and value 1, which gives Rate 100. List calls report the item's 1-based position in
        /// the list.
        /// </summary>
        public event ProgressChangeEventHandler OnProgressChanged = null;

        #region Properties
        /// <summary>
        /// Log Property
        /// </summary>
        public Retail.Util.Log4NetLogger Logger { get; set; }

        /// <summary>
        /// Connection Information Class
        /// </summary>
        public DatabaseInfo DatabaseInfo { get; set; }

        public bool IsShowMessageBox { get; set; }
        #endregion

        #region Base
        /// <summary>
        /// With this constructor DatabaseInfo starts null, so it must be assigned before any call
        /// that reaches GetConnectString, which throws when it is missing.
        /// </summary>
        public Mssql() { }

        /// <summary>
        /// 기본 생성자
        /// </summary>
        /// <param name="databaseinfo">DB 정보</param>
        public Mssql(DatabaseInfo databaseinfo)
        {
            try
            {
                // Only keeps the reference; no connection is opened until an operation calls Open.
                DatabaseInfo = databaseinfo;
            }
            catch
            {
                throw;
            }
            finally
            {

            }
        }

        #endregion

        #region Connection String
        /// <summary>
        /// DB Binding 정보에 기반한 Connection 정보를 반환함
        /// </summary>
        /// <returns>DB Connection String</returns>
        public string GetConnectString()
        {
            // Every connection path passes through here, so a missing DatabaseInfo surfaces as
            // this exception from Open, from CheckConnection's SQL branch, or from any query
            // method.
            if (this.DatabaseInfo == null)
            {
                throw new NullReferenceException("Database Infomation not exist!");
            }

            string strInstance = string.Empty;

            // A non-blank instance name is trimmed and appended after a backslash. For example,
            // Server "SRV" with ServerInstance " INST " gives Data Source "SRV\INST"; a null or
            // blank instance leaves the server name alone.
            if (DatabaseInfo.ServerInstance != null && DatabaseInfo.ServerInstance.Trim() != string.Empty)
            {
                strInstance = string.Format("\\{0}", DatabaseInfo.ServerInstance.Trim());
            }

            string strConn = string.Empty;

            switch (this.DatabaseInfo.ConnectMode)
            {
                // Windows mode uses a fixed local server and catalog with integrated security.
                // Server, ServerInstance, Database, User and Password are all ignored here, so
                // ChangeDatabase has no effect in this mode.
                case DatabaseInfo.Mode.Windows:
                    strConn = "Data Source=localhost;" +
                              "Initial Catalog=POS;" +
                              "Trusted_Connection=True;";
                    break;
                case DatabaseInfo.Mode.SQL:
                    // SQL mode concatenates the server, the instance suffix and the database, and
                    // inserts User and Password only after decrypting them through EncryptUtil.
                    // ConnectRetryCount asks SqlClient to retry a broken idle connection up to
                    // five times.
                    strConn = "Data Source=" + DatabaseInfo.Server + strInstance +
                      ";Initial Catalog=" + DatabaseInfo.Database +
                      ";user id=" + Retail.Util.EncryptUtil.Instance.DecryptString(DatabaseInfo.User) +
                      ";password=" + Retail.Util.EncryptUtil.Instance.DecryptString(DatabaseInfo.Password) +
                      ";Trusted_Connection=False;" +
                      "ConnectRetryCount=5;";
                    break;
                // Any other mode leaves the string empty, so the later SqlConnection.Open fails
                // because no connection string has been set.
                default:
                    break;
            }

            return strConn;
        }

        /// <summary>
        /// DB와 연결 되었는지 여부 반환
        /// </summary>
        /// <returns>연결 유무(return true : connected)</returns>
        public bool CheckConnection()
        {
            bool rtnValue = false;
            try
            {
                // Reading ConnectMode throws NullReferenceException when DatabaseInfo is null, and
                // the outer catch rethrows it. Only connection failures are turned into false.
                DatabaseInfo.Mode eMode = this.DatabaseInfo.ConnectMode;

                switch (eMode)
                {
                    case DatabaseInfo.Mode.Windows:
                        try
                        {
                            // Windows mode proves the connection with a real round trip through
                            // ExecuteScalar. That call opens and closes its own connection, writes
                            // to the log and raises OnProgressChanged; any exception counts as not
                            // connected.
                            ExecuteScalar("SELECT 1");
                            rtnValue = true;
                        }
                        catch
                        {
                            rtnValue = false;
                        }
                        break;

                    case DatabaseInfo.Mode.SQL:

                        // Only the host part before a backslash is checked. "SRV\INST" gives "SRV"
                        // and goes on to a real open, while "\INST" or a blank name gives an empty
                        // host and returns false without trying. Modes other than Windows and SQL
                        // fall through and return false.
                        if (string.IsNullOrEmpty(this.DatabaseInfo.Server.Split('\\')[0].Trim()))
                        {
                            rtnValue = false;
                        }
                        else
                        {
                            rtnValue = CheckDirectSQLConnect();
                        }
                        break;
                }
            }
            catch
            {
                throw;
            }
            finally
            {

            }

            return rtnValue;
        }

        /// <summary>
        /// Used only for SQL mode. Unlike the Windows branch it runs no query; it only opens a
        /// connection.
        /// </summary>
        private bool CheckDirectSQLConnect()
        {
            bool returnFlag = false;
            try
            {
                // The connection is opened and disposed at once. Reaching the next line means Open
                // succeeded; any exception, such as a bad host or login, is reported as false
                // rather than thrown.
                using (SqlConnection connectionCheck = new SqlConnection(GetConnectString()))
                {
                    connectionCheck.Open();
                }
                returnFlag = true;
            }
            catch
            {
                returnFlag = false;
            }
            finally
            {

            }

            return returnFlag;
        }

        private void WriteLog()
        {
            try
            {
                // The flag is set only in Open, after the buffer is created, so this guard also
                // keeps a null buffer from being used before the first Open.
                if (!m_IsLogWrite)
                    return;

                // The buffer is wrapped in blank lines and written at DEBUG level, then cleared so
                // the next entry starts empty. Callers append their lines first and call this
                // afterwards.
                Logger.AppendLog(string.Format("\n{0}\n", m_MsgStringBuilder), Retail.Util.Log4NetLogger.LogType.DEBUG);
                m_MsgStringBuilder.Remove(0, m_MsgStringBuilder.Length);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region Open, Close, ChangeDatabase
        /// <summary>
        /// DB Open
        /// </summary>
        /// <returns></returns>
        public object Open()
        {
            try
            {
                // Each call makes a new connection. The caller owns it and must pass it to Close,
                // which every method here does in a finally block.
                SqlConnection connection = new SqlConnection(GetConnectString());

                // Replacing the buffer discards any text not yet written, so the log always
                // follows the most recent Open.
                m_MsgStringBuilder = new StringBuilder();

                if (Logger != null)
                    m_IsLogWrite = true;

                // When an ambient TransactionScope exists, as in ExecProc and ExecSqlParam,
                // opening the connection enlists it in that transaction, because the connection
                // string does not turn enlistment off.
                connection.Open();
                return connection;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// DB Close
        /// </summary>
        /// <param name="connection"></param>
        public void Close(object connection)
        {
            try
            {
                // Null, or any object that is not a SqlConnection, is ignored. Exceptions from
                // Close or Dispose are swallowed, so a call from a finally block never replaces
                // the exception already in flight.
                var sqlConnection = connection as SqlConnection;

                if (sqlConnection != null)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch
            {
            }
        }

        public void ChangeDatabase(string databasename)
        {
            try
            {
                // Only the stored name changes. It takes effect on the next Open because every
                // operation builds a fresh connection string; a connection that is already open
                // keeps its database.
                this.DatabaseInfo.Database = databasename;
            }
            catch
            {
                throw;
            }

        }

        public IAccessLayer Clone()
        {
            try
            {
                // The new instance is built from this DatabaseInfo only. Logger, IsShowMessageBox
                // and event handlers are not carried over, so logging and progress reporting must
                // be set up again on the clone.
                return new Mssql(this.DatabaseInfo);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region Command, Transaction Common

        /// <summary>
        /// Create Command
        /// </summary>
        /// <param name="timeout">time out</param>
        /// <param name="connection">connection object</param>
        /// <param name="type">command type</param>
        /// <returns>SQL Command with timeout and commandType</returns>
        private SqlCommand CreateCommand(int timeout, SqlConnection connection, CommandType type)
        {
            try
            {
                // The argument is overwritten, so every command gets a 7200-second timeout
                // whatever the caller passes. The 180, 600 and 3000 values in the callers change
                // nothing.
                timeout = 7200;

                return new SqlCommand()
                {
                    Connection = connection,
                    CommandTimeout = timeout,
                    CommandType = type
                };
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Create Command with Transaction
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="connection"></param>
        /// <param name="type"></param>
        /// <param name="tran"></param>
        /// <returns></returns>
        private SqlCommand CreateCommand(int timeout, SqlConnection connection, CommandType type, SqlTransaction tran)
        {
            try
            {
                // The same 7200 replaces the argument here before delegating. The transaction is
                // attached after the base command is built.
                timeout = 7200;

                SqlCommand cmd = CreateCommand(timeout, connection, type);
                cmd.Transaction = tran;
                return cmd;
            }
            catch
            {
                throw;
            }
        }

        private void SetTransactionManagerField(string fieldName, object value)
        {
            typeof(System.Transactions.TransactionManager)
                .GetField(fieldName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .SetValue(null, value);
        }

        /// <summary>
        /// Required runs the work in one transaction (the caller's ambient one, if any), so
        /// Complete commits every command together and a failure rolls them all back.
        /// </summary>
        private TransactionScope CreateTransactionScope()
        {
            try
            {
                TransactionOptions op = new TransactionOptions();

                // ReadUncommitted lets reads inside the scope see rows that other sessions have
                // not yet committed, and those reads take fewer shared locks.
                op.IsolationLevel = System.Transactions.IsolationLevel.ReadUncommitted;
                // TimeSpan.MaxValue requests no timeout for the scope's transaction.
                op.Timeout = TimeSpan.MaxValue;

                return new TransactionScope(TransactionScopeOption.Required, op);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region SQL Command

        /// <summary>
        /// ExecuteScalar Query
        /// </summary>
        /// <param name="strQry"></param>
        /// <returns></returns>
        public object ExecuteScalar(string strQry)
        {
            SqlConnection conn = null;

            try
            {
                // Open creates the log buffer and enables logging, so the log check below depends
                // on this call coming first.
                conn = (SqlConnection)Open();

                if (m_IsLogWrite)
                {
                    m_MsgStringBuilder.AppendLine("ExcuteScalar Excute");
                    m_MsgStringBuilder.AppendLine(string.Format("Query ==> {0}", strQry));
                    WriteLog();
                }

                // ExecuteScalar returns the first column of the first row, or null when the query
                // returns no rows.
                using (SqlCommand comm = CreateCommand(3000, conn, CommandType.Text))
                {
                    comm.CommandText = strQry;
                    object returnValue = comm.ExecuteScalar();

                    if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));
                    return returnValue;
                }

            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                // The connection is closed on both success and failure. The returned value has
                // already been read, so closing here does not affect it.
                Close(conn);
            }
        }
        /// <summary>
        /// ExecuteScalar Procedure
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public object ExecuteScalar(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                // Open runs outside the main try, so a failed open is rethrown with nothing to
                // close.
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            // The command is created before the null check so that the finally block can always
            // clear its parameters.
            SqlCommand comm = CreateCommand(180, conn, CommandType.StoredProcedure);

            try
            {
                object returnValue = null;

                #region Null Exception
                // A null parameter returns null without executing anything; the finally block
                // still clears the command and closes the connection.
                if (param == null)
                    return returnValue;
                #endregion

                comm.CommandText = param.CommandText.Trim();
                // Single-item methods pass no list and false to GetParameterArray. The list
                // overloads pass the whole list, and ExecCommand passes true.
                comm.Parameters.AddRange(param.GetParameterArray(null, false));

                if (m_IsLogWrite)
                {
                    m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                    AppendParametersToLog(comm);
                    m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                    WriteLog();
                }

                returnValue = comm.ExecuteScalar();

                if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));

                // MoveValue runs only after a successful execution, never when the procedure
                // throws.
                param.MoveValue();

                return returnValue;
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                // Clearing detaches the parameters from this command, so the same SqlParameter
                // objects can later be added to another command's collection.
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// SelectOneValue
        /// </summary>
        /// <param name="strQry"></param>
        /// <returns></returns>
        public string SelectOneValue(string strQry)
        {
            SqlConnection conn = null;

            try
            {
                try
                {
                    conn = (SqlConnection)Open();
                }
                catch
                {
                    throw;
                }

                if (m_IsLogWrite)
                {
                    m_MsgStringBuilder.AppendLine("Select One Value Excute");
                    m_MsgStringBuilder.AppendLine(string.Format("Query ==> {0}", strQry));
                    WriteLog();
                }

                using (SqlCommand comm = CreateCommand(3000, conn, CommandType.Text))
                {
                    comm.CommandText = strQry;
                    // Every row is read and each one overwrites the result, so the last row's
                    // first column wins. Rows "A", "B", "C" give "C"; no rows give ""; a database
                    // null gives "" through DBNull.ToString.
                    SqlDataReader dr = comm.ExecuteReader();

                    string returnValue = "";

                    while (dr.Read())
                    {
                        returnValue = dr[0].ToString();
                    }

                    if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));

                    return returnValue;
                }

            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                // Closing the connection also ends the reader that ran on it.
                Close(conn);
            }
        }

        /// <summary>
        /// ExecProc
        /// </summary>
        /// <param name="param"></param>
        public void ExecProc(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                // The scope is created before Open so that the new connection enlists in it.
                // Opening first would leave the command outside the transaction.
                using (TransactionScope scope = CreateTransactionScope())
                {
                    #region 1. SQL Connection
                    try
                    {
                        conn = (SqlConnection)Open();
                    }
                    catch
                    {
                        throw;
                    }
                    #endregion

                    #region Null Exception
                    // Returning here disposes the scope without Complete, which rolls back nothing
                    // since nothing ran; the outer finally still closes the connection.
                    if (param == null)
                        return;
                    #endregion

                    #region 2. Create Command
                    SqlCommand comm = CreateCommand(180, conn, CommandType.StoredProcedure);
                    #endregion

                    #region 3. Execute Command
                    try
                    {
                        comm.CommandText = param.CommandText.Trim();
                        comm.Parameters.AddRange(param.GetParameterArray(null, false));

                        if (m_IsLogWrite)
                        {
                            m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                            AppendParametersToLog(comm);
                            m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                            WriteLog();
                        }

                        // ExecuteNonQuery discards any rows the procedure returns; only the
                        // affected-row count and parameter values come back.
                        comm.ExecuteNonQuery();

                        if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));

                        param.MoveValue();

                    }
                    catch
                    {
                        WriteLog();
                        throw;
                    }
                    finally
                    {
                        comm.Parameters.Clear();
                    }
                    #endregion

                    #region 4. Transaction Commit
                    // Complete is reached only when both the command and MoveValue succeed, and
                    // disposing the scope then commits. Any exception before this point disposes
                    // the scope uncommitted, and the work is rolled back.
                    scope.Complete();
                    #endregion
                }

            }
            catch
            {
                throw;
            }
            finally
            {
                // Close runs after the scope is disposed, because the using block ends inside the
                // outer try.
                Close(conn);
            }
        }

        /// <summary>
        /// ExecProc
        /// </summary>
        /// <param name="paramA"></param>
        public void ExecProc(ref List<CommandParameter> paramA)
        {
            SqlConnection conn = null;

            try
            {
                using (TransactionScope scope = CreateTransactionScope())
                {
                    #region 1. SQL Connection
                    try
                    {
                        conn = (SqlConnection)Open();
                    }
                    catch
                    {
                        throw;
                    }
                    #endregion

                    #region 2. Create Command
                    // One command object is reused for every item, with its text and parameters
                    // replaced per item.
                    SqlCommand comm = CreateCommand(600, conn, CommandType.StoredProcedure);
                    #endregion

                    #region 3. Execute Command
                    try
                    {
                        // A null list throws NullReferenceException when it is enumerated. Null
                        // entries are skipped but still count in paramA.Count, so for entries [a,
                        // null, b] progress reports 1 of 3 and then 3 of 3.
                        foreach (CommandParameter param in paramA)
                        {
                            if (param != null)
                            {
                                comm.CommandText = param.CommandText.Trim();
                                // Each item receives the whole list, and its parameters go into a
                                // collection that the previous iteration cleared.
                                comm.Parameters.AddRange(param.GetParameterArray(paramA, false));

                                if (m_IsLogWrite)
                                {
                                    m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                                    AppendParametersToLog(comm);
                                    m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                                    WriteLog();
                                }

                                comm.ExecuteNonQuery();

                                // Value is the 1-based position, so the last item reports 100
                                // percent, for example 2 of 3 is about 66.7 percent.
                                // IndexOf finds the first equal item, so duplicates repeat an
                                // earlier position.
                                if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(paramA.Count, paramA.IndexOf(param) + 1));

                                // Clearing before the next item keeps the previous procedure's
                                // parameters out of the next call.
                                comm.Parameters.Clear();

                                // Here MoveValue runs per item, right after its procedure. An
                                // item's values are therefore moved even if a later item fails and
                                // the transaction rolls back.
                                param.MoveValue();
                            }
                        }
                    }
                    catch
                    {
                        // An error stops the batch; the scope is left without Complete, so the
                        // items already run are rolled back.
                        WriteLog();
                        throw;
                    }
                    finally
                    {
                        // This clear covers the failure path, where the in-loop clear was skipped.
                        comm.Parameters.Clear();
                    }
                    #endregion

                    #region 4. Transaction Commit
                    // With an empty list nothing runs and the empty scope completes.
                    scope.Complete();
                    #endregion
                }

            }
            catch
            {
                throw;
            }
            finally
            {
                Close(conn);
            }
        }

        /// <summary>
        /// GetProc
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataSet GetProc(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.StoredProcedure);

            try
            {
                // The result uses binary remoting format and invariant culture, the same settings
                // as every DataSet built in this class.
                DataSet returnDataSet = new DataSet();
                returnDataSet.RemotingFormat = SerializationFormat.Binary;
                returnDataSet.Locale = CultureInfo.InvariantCulture;

                #region Null Exception
                // A null parameter returns the empty DataSet rather than null.
                if (param == null)
                    return returnDataSet;
                #endregion

                // This method opens no TransactionScope of its own; the connection enlists only in
                // one the caller already has.
                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    comm.CommandText = param.CommandText.Trim();
                    comm.Parameters.AddRange(param.GetParameterArray(null, false));
                    adp.SelectCommand = comm;

                    if (m_IsLogWrite)
                    {
                        m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                        AppendParametersToLog(comm);
                        m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                        WriteLog();
                    }

                    // Fill adds one table per result set, named Table, Table1 and so on by the
                    // adapter's default mapping. The connection is already open, so the adapter
                    // does not open or close it.
                    adp.Fill(returnDataSet);

                    if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));

                    param.MoveValue();
                }

                return returnDataSet;
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// GetProc
        /// </summary>
        /// <param name="paramA"></param>
        /// <returns></returns>
        public DataSet GetProc(ref List<CommandParameter> paramA)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.StoredProcedure);

            try
            {
                // Running table counter shared by all items, so names continue across items
                // instead of restarting at 0.
                int i = 0;


                DataSet returnDataSet = new DataSet();
                returnDataSet.RemotingFormat = SerializationFormat.Binary;
                returnDataSet.Locale = System.Globalization.CultureInfo.InvariantCulture;

                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    // Items run one after another on the same command with no scope of their own.
                    // If one fails, earlier items have already executed, and the tables gathered
                    // so far are dropped along with the exception.
                    foreach (CommandParameter param in paramA)
                    {
                        if (param != null)
                        {
                            comm.CommandText = param.CommandText.Trim();
                            comm.Parameters.AddRange(param.GetParameterArray(paramA, false));

                            adp.SelectCommand = comm;

                            // Each item fills a temporary DataSet first. The adapter would name
                            // tables Table, Table1 again for every item, and those names would
                            // clash in the combined result.
                            using (DataSet dsTemp = new DataSet())
                            {
                                if (m_IsLogWrite)
                                {
                                    m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                                    AppendParametersToLog(comm);
                                    m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                                    WriteLog();
                                }

                                adp.Fill(dsTemp);

                                if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(paramA.Count, paramA.IndexOf(param) + 1));

                                // Tables[0] is taken repeatedly until the temporary set is empty,
                                // which keeps the result-set order. A table must leave its DataSet
                                // before it can join another. Example: the first item returns two
                                // result sets and the second item one, giving tables "0", "1" and
                                // "2".
                                while (dsTemp.Tables.Count != 0)
                                {
                                    DataTable dt = dsTemp.Tables[0];
                                    dt.TableName = i.ToString();
                                    i++;

                                    dsTemp.Tables.Remove(dt);
                                    returnDataSet.Tables.Add(dt);
                                }
                            }

                            // Clearing after each item lets the next item start with an empty
                            // parameter collection.
                            comm.Parameters.Clear();
                        }
                    }
                }

                // Output values are moved only after every item succeeds, unlike ExecProc which
                // moves them per item; null entries are skipped here too.
                paramA.ForEach(p => { if (p != null) p.MoveValue(); });

                return returnDataSet;
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// GetDataSetProc
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public void GetDataSetProc(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.StoredProcedure);

            try
            {
                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    #region Null Exception
                    // Returning inside the try still runs the finally block, so the parameters are
                    // cleared and the connection is closed.
                    if (param == null)
                        return;
                    #endregion

                    comm.CommandText = param.CommandText.Trim();
                    comm.Parameters.AddRange(param.GetParameterArray(null, false));
                    adp.SelectCommand = comm;

                    if (m_IsLogWrite)
                    {
                        m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                        AppendParametersToLog(comm);
                        m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                        WriteLog();
                    }

                    // A new DataSet replaces whatever param.DataSet held before. It is attached
                    // before Fill, so a failed Fill leaves an empty or partly filled set on the
                    // parameter.
                    param.DataSet = new DataSet();
                    param.DataSet.RemotingFormat = SerializationFormat.Binary;
                    param.DataSet.Locale = CultureInfo.InvariantCulture;

                    adp.Fill(param.DataSet);

                    if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));

                    param.MoveValue();
                }
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// GetDataSetProc
        /// </summary>
        /// <param name="paramA"></param>
        /// <returns></returns>
        public void GetDataSetProc(ref List<CommandParameter> paramA)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.StoredProcedure);

            try
            {
                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    // Each non-null item gets its own DataSet in param.DataSet, so results are not
                    // merged into one set.
                    foreach (CommandParameter param in paramA)
                    {
                        if (param != null)
                        {
                            comm.CommandText = param.CommandText.Trim();
                            comm.Parameters.AddRange(param.GetParameterArray(paramA, false));

                            adp.SelectCommand = comm;

                            if (m_IsLogWrite)
                            {
                                m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                                AppendParametersToLog(comm);
                                m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                                WriteLog();
                            }

                            param.DataSet = new DataSet();
                            param.DataSet.RemotingFormat = SerializationFormat.Binary;
                            param.DataSet.Locale = CultureInfo.InvariantCulture;

                            adp.Fill(param.DataSet);

                            if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(paramA.Count, paramA.IndexOf(param) + 1));

                            comm.Parameters.Clear();
                        }
                    }
                }

                // As in GetProc, MoveValue runs for all items only after the loop. A failure
                // leaves every item unmoved, although earlier items keep their filled DataSet.
                paramA.ForEach(p => { if (p != null) p.MoveValue(); });
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }
        #endregion

        #region SQL Parameter

        /// <summary>
        /// ExecSqlParam
        /// </summary>
        /// <param name="param"></param>
        public void ExecSqlParam(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                // Same transaction pattern as ExecProc, but CommandText is run as a text batch
                // rather than as a procedure name.
                using (TransactionScope scope = CreateTransactionScope())
                {
                    #region 1. SQL Connection
                    try
                    {
                        conn = (SqlConnection)Open();
                    }
                    catch
                    {
                        throw;
                    }
                    #endregion

                    #region 2. Create Command
                    // CommandType.Text runs CommandText as a SQL batch whose named placeholders
                    // are bound from the added parameters.
                    SqlCommand comm = CreateCommand(180, conn, CommandType.Text);
                    #endregion

                    #region 3. Execute Command
                    try
                    {
                        #region Null Exception
                        // A null parameter returns inside the try. The inner finally clears the
                        // parameters, the scope is disposed without Complete, and the outer
                        // finally closes the connection.
                        if (param == null)
                            return;
                        #endregion

                        comm.CommandText = param.CommandText.Trim();
                        comm.Parameters.AddRange(param.GetParameterArray(null, false));

                        if (m_IsLogWrite)
                        {
                            m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                            AppendParametersToLog(comm);
                            m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                            WriteLog();
                        }

                        comm.ExecuteNonQuery();

                        if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));

                        param.MoveValue();
                    }
                    catch
                    {
                        WriteLog();
                        throw;
                    }
                    finally
                    {
                        comm.Parameters.Clear();
                    }
                    #endregion

                    #region 4. Transaction Commit
                    scope.Complete();
                    #endregion
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                Close(conn);
            }
        }

        /// <summary>
        /// ExecSqlParam
        /// </summary>
        /// <param name="paramA"></param>
        public void ExecSqlParam(ref List<CommandParameter> paramA)
        {
            SqlConnection conn = null;

            try
            {
                using (TransactionScope scope = CreateTransactionScope())
                {
                    #region 1. SQL Connection
                    try
                    {
                        conn = (SqlConnection)Open();
                    }
                    catch
                    {
                        throw;
                    }
                    #endregion

                    #region 2. Create Command
                    SqlCommand comm = CreateCommand(180, conn, CommandType.Text);
                    #endregion

                    #region 3. Execute Command
                    try
                    {
                        // Null entries are skipped but still counted in paramA.Count, as in
                        // ExecProc's list form.
                        foreach (CommandParameter param in paramA)
                        {
                            if (param != null)
                            {
                                comm.CommandText = param.CommandText.Trim();
                                comm.Parameters.AddRange(param.GetParameterArray(paramA, false));

                                if (m_IsLogWrite)
                                {
                                    m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                                    AppendParametersToLog(comm);
                                    m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                                    WriteLog();
                                }

                                comm.ExecuteNonQuery();

                                if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(paramA.Count, paramA.IndexOf(param) + 1));

                                comm.Parameters.Clear();
                            }
                        }

                        // Unlike ExecProc's list form, MoveValue runs for all items after the last
                        // statement and before Complete. A failure anywhere leaves every item
                        // unmoved and the whole batch rolled back.
                        paramA.ForEach(p => { if (p != null) p.MoveValue(); });

                    }
                    catch
                    {
                        WriteLog();
                        throw;
                    }
                    finally
                    {
                        comm.Parameters.Clear();
                    }
                    #endregion

                    #region 4. Transaction Commit
                    scope.Complete();
                    #endregion
                }

            }
            catch
            {
                throw;
            }
            finally
            {
                Close(conn);
            }
        }

        /// <summary>
        /// GetSqlParam
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataSet GetSqlParam(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.Text);

            try
            {
                DataSet returnDataSet = new DataSet();
                returnDataSet.RemotingFormat = SerializationFormat.Binary;
                returnDataSet.Locale = CultureInfo.InvariantCulture;

                #region Null Exception
                // A null parameter returns an empty DataSet without executing anything.
                if (param == null)
                    return returnDataSet;
                #endregion

                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    comm.CommandText = param.CommandText.Trim();
                    comm.Parameters.AddRange(param.GetParameterArray(null, false));

                    adp.SelectCommand = comm;

                    if (m_IsLogWrite)
                    {
                        m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                        AppendParametersToLog(comm);
                        m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                        WriteLog();
                    }

                    adp.Fill(returnDataSet);

                    if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));
                }

                // MoveValue runs after the adapter is disposed, and only when Fill succeeded.
                param.MoveValue();

                return returnDataSet;
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// GetSqlParam
        /// </summary>
        /// <param name="paramA"></param>
        /// <returns></returns>
        public DataSet GetSqlParam(ref List<CommandParameter> paramA)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.Text);

            try
            {
                // Table names run 0, 1, 2 across all items, as in GetProc's list form.
                int i = 0;


                DataSet returnDataSet = new DataSet();
                returnDataSet.RemotingFormat = SerializationFormat.Binary;
                returnDataSet.Locale = System.Globalization.CultureInfo.InvariantCulture;

                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    foreach (CommandParameter param in paramA)
                    {
                        if (param != null)
                        {
                            comm.CommandText = param.CommandText.Trim();
                            comm.Parameters.AddRange(param.GetParameterArray(paramA, false));

                            adp.SelectCommand = comm;

                            using (DataSet dsTemp = new DataSet())
                            {
                                if (m_IsLogWrite)
                                {
                                    m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                                    AppendParametersToLog(comm);
                                    m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                                    WriteLog();
                                }

                                adp.Fill(dsTemp);

                                if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(paramA.Count, paramA.IndexOf(param) + 1));

                                // Tables move one at a time from the temporary set, each renamed
                                // to the running counter before it joins the result.
                                while (dsTemp.Tables.Count != 0)
                                {
                                    DataTable dt = dsTemp.Tables[0];
                                    dt.TableName = i.ToString();
                                    i++;

                                    dsTemp.Tables.Remove(dt);
                                    returnDataSet.Tables.Add(dt);
                                }
                            }

                            comm.Parameters.Clear();
                        }
                    }
                }

                paramA.ForEach(p => { if (p != null) p.MoveValue(); });

                return returnDataSet;
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// GetDataSetSql
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public void GetDataSetSql(ref CommandParameter param)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            #region Null Exception
            // Checked after Open and before the try, so the connection is closed here.
            if (param == null)
            {
                Close(conn);
                return;
            }
            #endregion

            // The command is created only after the null check, so a null parameter never builds
            // one.
            SqlCommand comm = CreateCommand(180, conn, CommandType.Text);

            try
            {
                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    comm.CommandText = param.CommandText.Trim();
                    comm.Parameters.AddRange(param.GetParameterArray(null, false));

                    adp.SelectCommand = comm;

                    if (m_IsLogWrite)
                    {
                        m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                        AppendParametersToLog(comm);
                        m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                        WriteLog();
                    }

                    // Each call replaces param.DataSet with a fresh set before filling it, so
                    // earlier results on the parameter are discarded.
                    param.DataSet = new DataSet();
                    param.DataSet.RemotingFormat = SerializationFormat.Binary;
                    param.DataSet.Locale = CultureInfo.InvariantCulture;

                    adp.Fill(param.DataSet);

                    if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));
                }

                param.MoveValue();
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// GetDataSetSql
        /// </summary>
        /// <param name="paramA"></param>
        /// <returns></returns>
        public void GetDataSetSql(ref List<CommandParameter> paramA)
        {
            SqlConnection conn = null;

            try
            {
                conn = (SqlConnection)Open();
            }
            catch
            {
                throw;
            }

            SqlCommand comm = CreateCommand(180, conn, CommandType.Text);

            try
            {
                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    foreach (CommandParameter param in paramA)
                    {
                        if (param != null)
                        {
                            comm.CommandText = param.CommandText.Trim();
                            comm.Parameters.AddRange(param.GetParameterArray(paramA, false));

                            adp.SelectCommand = comm;

                            if (m_IsLogWrite)
                            {
                                m_MsgStringBuilder.AppendLine(string.Format("StoredProcedure Name : {0}", comm.CommandText));
                                AppendParametersToLog(comm);
                                m_MsgStringBuilder.AppendLine("StoredProcedure Excuting..........");
                                WriteLog();
                            }

                            // Every non-null item receives its own new DataSet; the results stay
                            // on the items and are not combined.
                            param.DataSet = new DataSet();
                            param.DataSet.RemotingFormat = SerializationFormat.Binary;
                            param.DataSet.Locale = CultureInfo.InvariantCulture;

                            adp.Fill(param.DataSet);

                            if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(paramA.Count, paramA.IndexOf(param) + 1));

                            comm.Parameters.Clear();
                        }
                    }
                }

                // MoveValue waits until every item has filled, so a failure part-way leaves all
                // items unmoved.
                paramA.ForEach(p => { if (p != null) p.MoveValue(); });
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                comm.Parameters.Clear();
                Close(conn);
            }
        }

        /// <summary>
        /// ExecCommand
        /// </summary>
        /// <param name="sqlCommand"></param>
        public void ExecCommand(ref CommandParameter sqlCommand)
        {
            SqlConnection conn = null;

            try
            {
                #region 1. SQL Connection
                try
                {
                    conn = (SqlConnection)Open();
                }
                catch
                {
                    throw;
                }
                #endregion

                // A null sqlCommand throws NullReferenceException when CommandText is read; the
                // catch writes the log and the finally closes the connection.
                using (SqlCommand comm = CreateCommand(180, conn, CommandType.Text))
                {
                    comm.CommandText = sqlCommand.CommandText.Trim();
                    // Only this method passes true as GetParameterArray's second argument; the
                    // rest of the class passes false.
                    comm.Parameters.AddRange(sqlCommand.GetParameterArray(null, true));

                    if (m_IsLogWrite)
                    {
                        m_MsgStringBuilder.AppendLine("ExecCommand Excute");
                        AppendParametersToLog(comm);
                        m_MsgStringBuilder.AppendLine(string.Format("Command Text ==> {0}", sqlCommand.CommandText));
                        WriteLog();
                    }

                    // No TransactionScope is opened here, and MoveValue is not called afterwards,
                    // unlike the parameter methods.
                    comm.ExecuteNonQuery();
                }

                // Progress is raised after the command is disposed but before the connection
                // closes.
                if (OnProgressChanged != null) OnProgressChanged(this, new ProgressEventArgs(1, 1));
            }
            catch
            {
                WriteLog();
                throw;
            }
            finally
            {
                Close(conn);
            }
        }
        /// <summary>
        /// Appends to the shared buffer without writing it; callers then call WriteLog. Every
        /// caller checks m_IsLogWrite first, which guarantees Open has created the buffer.
        /// </summary>
        private void AppendParametersToLog(SqlCommand cmd)
        {
            // A null command writes nothing.
            if(cmd != null)
            {
                // Each parameter adds a numbered block; two parameters give blocks 0 and 1, each
                // with name, value and direction. A null Value prints "Null", while DBNull.Value
                // prints an empty string because its ToString returns "".
                for (int i = 0; i < cmd.Parameters.Count; i++)
                {
                    m_MsgStringBuilder.AppendLine(string.Format("---------------{0}-------------------", i.ToString()));
                    m_MsgStringBuilder.AppendLine(string.Format("ParameterName : {0}", cmd.Parameters[i].ParameterName));
                    m_MsgStringBuilder.AppendLine(string.Format("ParameterValue : {0}", cmd.Parameters[i].Value == null ? "Null" : cmd.Parameters[i].Value.ToString()));
                    // Enum.GetName gives the direction's name, such as Input or Output.
                    m_MsgStringBuilder.AppendLine(string.Format("ParameterDirection : {0}", Enum.GetName(typeof(ParameterDirection), cmd.Parameters[i].Direction)));
                    m_MsgStringBuilder.AppendLine("--------------------------------------");
                }
            }
        }
        #endregion
    }
    #endregion
}
