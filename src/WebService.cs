/*
 * Implements the data access layer by sending every command to a remote RetailService endpoint
 * chosen from a list of WebServiceInfo entries. Each call first runs StartConnect, which picks the
 * current endpoint, probes it and rotates through the list until one answers; the probe also
 * measures a time-zone offset. The CommandParameter or list is compressed with ObjectUtil and sent
 * with the compressed token. The copy returned by reference is decompressed and its values copied
 * into the caller's objects. DateTime columns in returned DataSets are shifted by the offset, and
 * SOAP faults with an Actor are rethrown as plain exceptions.
 */
using System;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using Retail.Util;
using System.Web.Services;
using Retail.DataAccess.DataService;

namespace Retail.DataAccess
{
    /// <summary>
    /// Access Webservice Class
    /// </summary>
    [ToolboxItem(false)]
    public class WebService : IAccessLayer
    {
        /// <summary>
        /// Proxy to the remote service. WebServiceSetting changes its Url and IsWebServiceAlive its
        /// Timeout as endpoints are switched.
        /// </summary>
        private RetailService m_RetailService;
        /// <summary>
        /// Position of the current endpoint in m_WebServiceInfoList. It is -1 until StartConnect
        /// first loads an entry, and that value is what tells StartConnect to do so.
        /// </summary>
        private int ServiceIndex { get; set; }
        public DatabaseInfo DatabaseInfo { get; set; }
        public string Token { get; set; }
        public Log4NetLogger Logger { get; set; }
        public bool IsShowMessageBox { get; set; }

        /// <summary>
        /// Endpoints tried in order during failover. The two-argument constructor stores the
        /// caller's list object itself, so changes on either side are seen by both.
        /// </summary>
        private List<WebServiceInfo> m_WebServiceInfoList;
        /// <summary>
        /// Entry currently in use; its token is what m_TokenByte holds.
        /// </summary>
        private WebServiceInfo m_WebServiceInfo;
        private byte[] m_DatabaseInfoByte;
        /// <summary>
        /// Compressed token sent as the first argument of every remote call. It is refreshed
        /// whenever WebServiceSetting selects an entry that has a URL.
        /// </summary>
        private byte[] m_TokenByte;

        public event ProgressChangeEventHandler OnProgressChanged;

        /// <summary>
        /// Class Access Layer Constructor
        /// </summary>
        public WebService()
        {
            try
            {
                m_RetailService = new RetailService();
                // Starts empty so ServiceAdd works on an instance built without a list;
                // StartConnect throws until at least one entry is present.
                m_WebServiceInfoList = new List<WebServiceInfo>();
                // Set default URL
                // For IIS Server
                // http://localhost/Retail.WebService/RetailService.asmx
                m_RetailService.Url = @"http://localhost/Retail.WebService/RetailService.asmx";

                // Init Service Index
                ServiceIndex = -1;
                // Init WebService TimeZone Offset
                m_WebServiceOffset = -1;
            }
            catch { throw; }
        }

        /// <summary>
        /// Class Access Layer Constructor
        /// </summary>
        /// <param name="databaseinfo">Database Setting</param>
        public WebService(DatabaseInfo databaseinfo, List<WebServiceInfo> webserviceinfolist)
            : this()
        {
            try
            {
                DatabaseInfo = databaseinfo;
                // Replaces the empty list with the caller's list object, so ServiceAdd,
                // ServiceRemove and ServiceClear change that same list.
                m_WebServiceInfoList = webserviceinfolist;
            }
            catch { throw; }
        }

        /// <summary>
        /// Add WebService Info
        /// </summary>
        /// <param name="webserviceinfo"></param>
        public void ServiceAdd(WebServiceInfo webserviceinfo)
        {
            try
            {
                // After the first connection, the list is read again only during failover. An
                // added entry is therefore reached only once the current endpoint stops answering.
                m_WebServiceInfoList.Add(webserviceinfo);
            }
            catch { throw; }
        }

        /// <summary>
        /// Remove WebService Info
        /// </summary>
        /// <param name="webserviceinfo"></param>
        public void ServiceRemove(WebServiceInfo webserviceinfo)
        {
            try
            {
                m_WebServiceInfoList.Remove(webserviceinfo);
            }
            catch { throw; }
        }

        /// <summary>
        /// Clear WebService Info
        /// </summary>
        public void ServiceClear()
        {
            try
            {
                // Clearing does not reset ServiceIndex or the proxy URL, so the endpoint already
                // selected stays in use while it answers. If a failover follows, it finds no entry
                // and WebServiceSetting throws.
                m_WebServiceInfoList.Clear();
            }
            catch { throw; }
        }

        /// <summary>
        /// Set WebService Setting
        /// </summary>
        private void WebServiceSetting()
        {
            try
            {
                // An empty list is reported as a NullReferenceException, which CheckConnection
                // turns into false and the other operations rethrow.
                if (m_WebServiceInfoList.Count.Equals(0))
                {
                    throw new NullReferenceException("WebService Infomation not exist!");
                }
                // The first selection, while ServiceIndex is still -1, uses entry 0.
                if (ServiceIndex < 0)
                {
                    ServiceIndex = 0;
                }
                m_WebServiceInfo = m_WebServiceInfoList[ServiceIndex];
                // An entry with a blank URL changes nothing else: the proxy keeps its previous URL
                // and token, so the next probe goes to that earlier address. A null ServiceURL
                // throws here.
                if (m_WebServiceInfo.ServiceURL.Trim().Equals(string.Empty))
                {
                    return;
                }
                // The Uri constructor throws UriFormatException for text that is not an absolute
                // URI, and AbsoluteUri passes on its normalized form.
                Uri uri = new Uri(m_WebServiceInfo.ServiceURL);
                m_RetailService.Url = uri.AbsoluteUri;
                Token = m_WebServiceInfo.Token;
                // The token is compressed again for each newly chosen entry, so every endpoint is
                // called with its own token.
                m_TokenByte = ObjectUtil.Instance.CompressObject(m_WebServiceInfo.Token);
            }
            catch { throw; }
        }

        /// <summary>
        /// Check WebService is alive or not
        /// </summary>
        /// <returns></returns>
        private bool IsWebServiceAlive()
        {
            try
            {
                // The probe runs with a 10-second limit before every operation, so each call makes
                // this extra round trip and refreshes m_WebServiceOffset. Suppose GetUTCDiff
                // returns 8 and the local clock is 9 hours ahead of UTC. The offset is then 8 - 9
                // = -1, and AdjustDateTimeValues moves each DateTime back one hour.
                m_RetailService.Timeout = 10000;
                // Check Backoffice TimeZone Offset
                double utcDiff = m_RetailService.GetUTCDiff();
                // Calculate TimeZone Offset against Backoffice Server
                m_WebServiceOffset = utcDiff - (DateTime.Now - DateTime.UtcNow).TotalHours;

                // timeout set to 30 Min.
                m_RetailService.Timeout = (30 * 60 * 1000);
                return true;
            }
            catch
            {
                // Any failure, timeout included, counts as not alive. It leaves the proxy timeout
                // at 10 seconds and m_WebServiceOffset unchanged.
                return false;
            }
        }

        /// <summary>
        /// Copy CommandParameter From database
        /// </summary>
        /// <param name="original"></param>
        /// <param name="target"></param>
        private void CopyParameter(CommandParameter original, CommandParameter target)
        {
            try
            {
                // The target keeps its identity; ObjectUtil fills it from the copy the service
                // returned.
                ObjectUtil.Instance.CopyObjectValue(original, target);
            }
            catch { throw; }
        }

        /// <summary>
        /// Copy CommandParameter From database
        /// </summary>
        /// <param name="original"></param>
        /// <param name="target"></param>
        private void CopyParameter(List<CommandParameter> original, List<CommandParameter> target)
        {
            try
            {
                // Entries are paired by position, so the returned list must be in the caller's
                // order and no longer than it. A null returned entry leaves the caller's entry as
                // it was.
                for (int p = 0; p < original.Count; p++)
                {
                    if (original[p] != null) this.CopyParameter(original[p], target[p]);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Adjust TimeZone for DataSet
        /// </summary>
        /// <param name="dataset"></param>
        private void AdjustDSTimeZone(DataSet dataset)
        {
            try
            {
                // An offset of exactly 0.0 leaves the data as is; for any other offset, dataset
                // must not be null.
                if (m_WebServiceOffset.Equals(0.0)) { return; }
                foreach (DataTable dt in dataset.Tables)
                {
                    // Get got all the DateTime data columns
                    List<DataColumn> dtColumnList = new List<DataColumn>();
                    // Only columns typed DateTime are shifted; columns of any other type are left
                    // alone.
                    foreach (DataColumn dc in dt.Columns)
                        if (dc.DataType == typeof(DateTime))
                            dtColumnList.Add(dc);

                    // If found any DateTime columns, then add/subtract values
                    if (dtColumnList.Count != 0)
                    {
                        // Loop all data rows and modify the DateTime data column values
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Depending on the RowState of the object found during the iteration, its handled differently
                            switch (dr.RowState)
                            {
                                // These two are the easy ones, just manipulate the value
                                case DataRowState.Unchanged:
                                    // Setting a value marks the row Modified. AcceptChanges
                                    // returns it to Unchanged, so GetChanges or an adapter update
                                    // does not treat the shift as an edit.
                                    AdjustDateTimeValues(dr, dtColumnList);
                                    dr.AcceptChanges();
                                    break;
                                // All changes so far are in the DB, so just 
                                // manipulate the values
                                case DataRowState.Added:
                                    // Added rows stay Added, now holding shifted values.
                                    AdjustDateTimeValues(dr, dtColumnList);
                                    break;
                                // Changes has not been made to the DB, 
                                // so just manipulate the values
                                case DataRowState.Modified:
                                    // Only the Current version changes; the Original version keeps
                                    // the unshifted time.
                                    AdjustDateTimeValues(dr, dtColumnList);
                                    break;
                                // Deleted rows actually behave quite odd when accessed, 
                                // so we have to reject the delete, then set the values, 
                                // accept the changes and finally delete it.
                                case DataRowState.Deleted:
                                    // A Deleted row's current values cannot be read or written. So
                                    // the row is restored, shifted, committed and deleted again,
                                    // ending Deleted with shifted original values.
                                    dr.RejectChanges();
                                    AdjustDateTimeValues(dr, dtColumnList);
                                    dr.AcceptChanges();
                                    dr.Delete();
                                    break;
                                default:
                                    // Detached is the only DataRowState not handled, and rows
                                    // taken from a table's Rows collection are never Detached.
                                    throw new ApplicationException("You must add a case statement " +
                                        "that handles the new version of the dataset.");
                            }
                        }
                    }
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Adjust DataRow TimeZone for DataRow(m_WebServiceOffset)
        /// </summary>
        /// <param name="datarow"></param>
        /// <param name="columnlist"></param>
        private void AdjustDateTimeValues(DataRow datarow, List<DataColumn> columnlist)
        {
            try
            {
                foreach (DataColumn dc in columnlist)
                {
                    // DBNull cells are skipped; every other cell in these columns is cast to
                    // DateTime.
                    if (!DBNull.Value.Equals(datarow[dc]))
                    {
                        DateTime datetime = (DateTime)datarow[dc];
                        // Fractional offsets shift minutes too: 5.5 adds five hours thirty
                        // minutes. A result outside the DateTime range throws
                        // ArgumentOutOfRangeException.
                        DateTime newdatetime = datetime.AddHours(m_WebServiceOffset);
                        // set new value
                        datarow[dc] = newdatetime;
                    }
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Start Connect.
        /// Set WebService setting if ServiceIndex < 0.
        /// GetApiToken every time.
        /// If CurrentService is alive, exit loop.
        /// If CurrentService is not alive, connect to next service
        /// until get one or all alive services.
        /// </summary>
        private void StartConnect()
        {
            try
            {
                // Only the first call picks an endpoint from the list; later calls reuse the
                // current one.
                if (ServiceIndex < 0) { WebServiceSetting(); }
                GetApiToken();
                // The current endpoint is kept as long as it answers the probe.
                if (IsWebServiceAlive()) { return; }
                // With three entries and index 1 failing, indexes 2 and then 0 are tried, and
                // arriving back at 1 throws. Each other entry is thus probed at most once per
                // call. With a single entry, the first failure goes straight to the exception.
                int startServiceIndex = ServiceIndex;
                do
                {
                    ServiceIndex++;
                    if (ServiceIndex == m_WebServiceInfoList.Count)
                    {
                        ServiceIndex = 0;
                    }
                    if (startServiceIndex == ServiceIndex)
                    {
                        // CheckConnection turns this into false; the other operations rethrow it.
                        throw new Exception("Backoffice Server Connection Fail!");
                    }
                    // Switches the proxy URL and token before the loop condition probes the new
                    // endpoint.
                    WebServiceSetting();
                } while (!IsWebServiceAlive());
            }
            catch { throw; }
        }

        /// <summary>
        /// Get API Server Token - If Null
        /// </summary>
        void GetApiToken()
        {
            // WebServiceSetting normally sets the compressed token already. This covers a first
            // selection that returned early on a blank URL, and uses that entry's token.
            if (m_TokenByte == null)
            {
                // Compress AccessToken
                m_TokenByte = ObjectUtil.Instance.CompressObject(m_WebServiceInfo.Token);
            }
        }

        #region Backoffice TimeZone

        /// <summary>
        /// Hours added to every DateTime read back from the service. It starts at -1 and each
        /// successful probe replaces it.
        /// </summary>
        private double m_WebServiceOffset;

        #endregion

        #region IAccessLayer Members

        #region Database Connect Access Start

        /// <summary>
        /// Open
        /// </summary>
        /// <returns></returns>
        public object Open() { return null; }

        /// <summary>
        /// Close
        /// </summary>
        /// <param name="obj"></param>
        public void Close(object obj) { }

        /// <summary>
        /// Clone IAccessLayer
        /// </summary>
        /// <returns></returns>
        public IAccessLayer Clone()
        {
            // The clone shares this instance's DatabaseInfo and endpoint list objects. It starts
            // with ServiceIndex -1 and no token, so it selects and probes an endpoint itself.
            try { return new WebService(DatabaseInfo, m_WebServiceInfoList); }
            catch { throw; }
        }

        /// <summary>
        /// Has no effect in this layer; databasename is ignored.
        /// </summary>
        public void ChangeDatabase(string databasename) { }

        /// <summary>
        /// CheckConnection
        /// </summary>
        /// <returns></returns>
        public bool CheckConnection()
        {
            try
            {
                // Runs the full selection and failover. Any exception, including an empty list or
                // no endpoint answering, yields false.
                StartConnect();
                return true;
            }
            catch { return false; }
        }

        #endregion Database Connect Access Start

        #region Execute Query

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// <param name="strQry"></param>
        /// <returns></returns>
        public object ExecuteScalar(String strQry)
        {
            try
            {
                StartConnect();
                // Sends the raw query text with the compressed token; no parameters are involved
                // and no time-zone shift is applied.
                return m_RetailService.ExecuteScalar(m_TokenByte, strQry);
            }
            catch (Exception error)
            {
                // HandleErrors throws its own exception for a SOAP fault with an Actor; otherwise
                // the original exception is rethrown unchanged.
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public object ExecuteScalar(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                // dataParam is passed by reference and read back afterwards as the service's copy
                // of the command, so output values return this way.
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                object returnValue = m_RetailService.ExecuteScalarA(m_TokenByte, ref dataParam);
                // Values are copied into the caller's param rather than replacing it, so the
                // object the caller passed in holds the results.
                this.CopyParameter(Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter, param);
                return returnValue;
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// SelectOneValue
        /// </summary>
        /// <param name="strQry"></param>
        /// <returns></returns>
        public String SelectOneValue(String strQry)
        {
            try
            {
                StartConnect();
                // Same remote call as ExecuteScalar(string), with the result turned into a string
                // by ConvertUtil.
                return ConvertUtil.Instance.ToString(m_RetailService.ExecuteScalar(m_TokenByte, strQry));
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        #endregion Execute Query

        #region SQL Procedure

        /// <summary>
        /// ExecProc
        /// </summary>
        /// <param name="param"></param>
        public void ExecProc(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // Runs the command for its output parameters and side effects; no result set comes
                // back here.
                m_RetailService.ExecProc(m_TokenByte, ref dataParam);
                CommandParameter newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter);
                this.CopyParameter(newCommandParam, param);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// ExecProc
        /// </summary>
        /// <param name="param"></param>
        public void ExecProc(ref List<CommandParameter> param)
        {
            try
            {
                // An empty list returns at once, without connecting or calling the service.
                if (param.Count == 0) { return; }
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // All commands travel in one compressed payload and come back in one reply.
                m_RetailService.ExecProcA(m_TokenByte, ref dataParam);
                List<CommandParameter> newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as List<CommandParameter>);
                this.CopyParameter(newCommandParam, param);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetProc
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataSet GetProc(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // Here the rows come back as a separate compressed result, apart from the returned
                // command.
                byte[] dataResult = m_RetailService.GetProc(m_TokenByte, ref dataParam);
                CommandParameter newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter);
                this.CopyParameter(newCommandParam, param);
                DataSet ds = (DataSet)Retail.Util.ObjectUtil.Instance.DeCompressObject(dataResult);
                // The DataSet is shifted after decompression, so callers see times adjusted by
                // m_WebServiceOffset.
                AdjustDSTimeZone(ds);
                return ds;
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetProc
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataSet GetProc(ref List<CommandParameter> param)
        {
            try
            {
                // An empty list yields null rather than an empty DataSet, without contacting the
                // service.
                if (param.Count == 0) { return null; }
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                byte[] dataResult = m_RetailService.GetProcA(m_TokenByte, ref dataParam);
                List<CommandParameter> newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as List<CommandParameter>);
                this.CopyParameter(newCommandParam, param);
                DataSet ds = (DataSet)Retail.Util.ObjectUtil.Instance.DeCompressObject(dataResult);
                AdjustDSTimeZone(ds);
                return ds;
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetDataSetProc
        /// </summary>
        /// <param name="param"></param>
        public void GetDataSetProc(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // No DataSet is returned separately: the results arrive inside the returned
                // command and reach param.DataSet through CopyParameter. That is why the shift
                // runs after the copy.
                m_RetailService.GetDataSetProc(m_TokenByte, ref dataParam);
                CommandParameter newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter);
                this.CopyParameter(newCommandParam, param);
                // param.DataSet must not be null here unless the offset is exactly 0.0.
                AdjustDSTimeZone(param.DataSet);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetDataSetProc
        /// </summary>
        /// <param name="param"></param>
        public void GetDataSetProc(ref List<CommandParameter> param)
        {
            try
            {
                if (param.Count == 0) { return; }
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                m_RetailService.GetDataSetProcA(m_TokenByte, ref dataParam);
                List<CommandParameter> newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as List<CommandParameter>);
                this.CopyParameter(newCommandParam, param);
                // Each non-null command's DataSet is shifted on its own.
                param.ForEach(p => { if (p != null) AdjustDSTimeZone(p.DataSet); });
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// ExecProc
        /// </summary>
        /// <param name="param"></param>
        public void ExecSqlParam(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // Same round trip as ExecProc, through the service's ExecSqlParam method.
                m_RetailService.ExecSqlParam(m_TokenByte, ref dataParam);
                CommandParameter newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter);
                this.CopyParameter(newCommandParam, param);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// ExecProc
        /// </summary>
        /// <param name="param"></param>
        public void ExecSqlParam(ref List<CommandParameter> param)
        {
            try
            {
                if (param.Count == 0) { return; }
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                m_RetailService.ExecSqlParamA(m_TokenByte, ref dataParam);
                List<CommandParameter> newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as List<CommandParameter>);
                this.CopyParameter(newCommandParam, param);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }
        #endregion SQL Procedure

        #region SQL TSQL

        /// <summary>
        /// GetSqlParam
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataSet GetSqlParam(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // Like GetProc: the DataSet comes back separately and is shifted before it is
                // returned.
                byte[] dataResult = m_RetailService.GetSqlParam(m_TokenByte, ref dataParam);
                CommandParameter newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter);
                this.CopyParameter(newCommandParam, param);
                DataSet ds = (DataSet)Retail.Util.ObjectUtil.Instance.DeCompressObject(dataResult);
                AdjustDSTimeZone(ds);
                return ds;
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetSqlParam
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public DataSet GetSqlParam(ref List<CommandParameter> param)
        {
            try
            {
                if (param.Count == 0) { return null; }
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                byte[] dataResult = m_RetailService.GetSqlParamA(m_TokenByte, ref dataParam);
                List<CommandParameter> newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as List<CommandParameter>);
                this.CopyParameter(newCommandParam, param);
                DataSet ds = (DataSet)Retail.Util.ObjectUtil.Instance.DeCompressObject(dataResult);
                AdjustDSTimeZone(ds);
                return ds;
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetDataSetProc
        /// </summary>
        /// <param name="param"></param>
        public void GetDataSetSql(ref CommandParameter param)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                // As in GetDataSetProc, the DataSet arrives inside the returned command and is
                // shifted after the copy.
                m_RetailService.GetDataSetSql(m_TokenByte, ref dataParam);
                CommandParameter newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as CommandParameter);
                this.CopyParameter(newCommandParam, param);
                AdjustDSTimeZone(param.DataSet);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        /// <summary>
        /// GetDataSetProc
        /// </summary>
        /// <param name="param"></param>
        public void GetDataSetSql(ref List<CommandParameter> param)
        {
            try
            {
                if (param.Count == 0) { return; }
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(param);
                m_RetailService.GetDataSetSqlA(m_TokenByte, ref dataParam);
                List<CommandParameter> newCommandParam = (Retail.Util.ObjectUtil.Instance.DeCompressObject(dataParam) as List<CommandParameter>);
                this.CopyParameter(newCommandParam, param);
                param.ForEach(p => { if (p != null) AdjustDSTimeZone(p.DataSet); });
            }
            catch (System.Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        #endregion SQL TSQL

        /// <summary>
        /// ExecCommand
        /// </summary>
        /// <param name="sqlCommand"></param>
        /// <returns></returns>
        public void ExecCommand(ref CommandParameter sqlCommand)
        {
            try
            {
                StartConnect();
                byte[] dataParam = ObjectUtil.Instance.CompressObject(sqlCommand);
                // The reply in dataParam is not read back, so sqlCommand keeps the values it had
                // before the call.
                m_RetailService.ExecCommand(m_TokenByte, ref dataParam);
            }
            catch (Exception error)
            {
                HandleErrors(error);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Handle Exception Error
        /// </summary>
        /// <param name="ex"></param>
        private void HandleErrors(Exception ex)
        {
            // Only a SoapException whose Actor has text is converted. The Actor becomes the
            // message of a new plain Exception, which replaces the original in the callers; every
            // other exception returns here unchanged.
            if (ex is SoapException)
            {
                SoapException se = ex as SoapException;
                if (se != null && !String.IsNullOrWhiteSpace(se.Actor))
                {
                    throw new Exception(se.Actor);
                }
            }
        }
    }
}
