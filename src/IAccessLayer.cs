using System.Collections.Generic;
using System.Data;

namespace Retail.DataAccess
{
    /// <summary>
    /// Handler of OnProgressChanged, raised after each executed command.
    /// </summary>
    /// <param name="sender">Access layer that ran the command</param>
    /// <param name="e">Total and position of the command</param>
    public delegate void ProgressChangeEventHandler(object sender, ProgressEventArgs e);

    /// <summary>
    /// Access layer shared by Mssql (direct SQL Server) and WebService (back-office web service).
    /// </summary>
    public interface IAccessLayer
    {
        #region Properties
        /// <summary>
        /// Connection Information Class
        /// </summary>
        DatabaseInfo DatabaseInfo { get; set; }

        /// <summary>
        /// Log Property
        /// </summary>
        Retail.Util.Log4NetLogger Logger { get; set; }

        /// <summary>
        /// Flag for callers
        /// </summary>
        bool IsShowMessageBox { get; set; }

        /// <summary>
        /// Raised after each executed command
        /// </summary>
        event ProgressChangeEventHandler OnProgressChanged;
        #endregion

        #region Connection
        object Open();
        void Close(object connection);
        void ChangeDatabase(string databasename);
        IAccessLayer Clone();
        bool CheckConnection();
        #endregion

        #region Commands
        object ExecuteScalar(string strQry);
        object ExecuteScalar(ref CommandParameter param);
        string SelectOneValue(string strQry);
        void ExecProc(ref CommandParameter param);
        void ExecProc(ref List<CommandParameter> paramA);
        DataSet GetProc(ref CommandParameter param);
        DataSet GetProc(ref List<CommandParameter> paramA);
        void GetDataSetProc(ref CommandParameter param);
        void GetDataSetProc(ref List<CommandParameter> paramA);
        void ExecSqlParam(ref CommandParameter param);
        void ExecSqlParam(ref List<CommandParameter> paramA);
        DataSet GetSqlParam(ref CommandParameter param);
        DataSet GetSqlParam(ref List<CommandParameter> paramA);
        void GetDataSetSql(ref CommandParameter param);
        void GetDataSetSql(ref List<CommandParameter> paramA);
        void ExecCommand(ref CommandParameter sqlCommand);
        #endregion
    }
}
