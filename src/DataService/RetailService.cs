using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Retail.DataAccess.DataService
{
    /// <summary>
    /// Client proxy of the back-office web service RetailService (RetailService.asmx), as a Web
    /// Reference makes it, with only the methods WebService calls.
    /// </summary>
    [WebServiceBinding(Name = "RetailServiceSoap", Namespace = "http://tempuri.org/")]
    [DesignerCategory("code")]
    public class RetailService : SoapHttpClientProtocol
    {
        private const string NS = "http://tempuri.org/";

        /// <summary>
        /// Time zone offset of the back office against UTC, in hours
        /// </summary>
        [SoapDocumentMethod(NS + "GetUTCDiff", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public double GetUTCDiff()
        {
            return (double)Invoke("GetUTCDiff", new object[0])[0];
        }

        /// <summary>
        /// ExecuteScalar of SQL text
        /// </summary>
        [SoapDocumentMethod(NS + "ExecuteScalar", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public object ExecuteScalar(byte[] token, string query)
        {
            return Invoke("ExecuteScalar", new object[] { token, query })[0];
        }

        /// <summary>
        /// ExecuteScalar of a stored procedure
        /// </summary>
        [SoapDocumentMethod(NS + "ExecuteScalarA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public object ExecuteScalarA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("ExecuteScalarA", new object[] { token, dataParam });
            dataParam = (byte[])results[1];
            return results[0];
        }

        /// <summary>
        /// Stored procedure
        /// </summary>
        [SoapDocumentMethod(NS + "ExecProc", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ExecProc(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("ExecProc", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Stored procedures of a list
        /// </summary>
        [SoapDocumentMethod(NS + "ExecProcA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ExecProcA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("ExecProcA", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Stored procedure result sets
        /// </summary>
        [SoapDocumentMethod(NS + "GetProc", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public byte[] GetProc(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetProc", new object[] { token, dataParam });
            dataParam = (byte[])results[1];
            return (byte[])results[0];
        }

        /// <summary>
        /// Stored procedures' result sets of a list
        /// </summary>
        [SoapDocumentMethod(NS + "GetProcA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public byte[] GetProcA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetProcA", new object[] { token, dataParam });
            dataParam = (byte[])results[1];
            return (byte[])results[0];
        }

        /// <summary>
        /// Stored procedure into the command's DataSet
        /// </summary>
        [SoapDocumentMethod(NS + "GetDataSetProc", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void GetDataSetProc(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetDataSetProc", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Stored procedures of a list, each into its DataSet
        /// </summary>
        [SoapDocumentMethod(NS + "GetDataSetProcA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void GetDataSetProcA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetDataSetProcA", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Parameterised SQL text
        /// </summary>
        [SoapDocumentMethod(NS + "ExecSqlParam", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ExecSqlParam(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("ExecSqlParam", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Parameterised SQL texts of a list
        /// </summary>
        [SoapDocumentMethod(NS + "ExecSqlParamA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ExecSqlParamA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("ExecSqlParamA", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Parameterised SQL text result sets
        /// </summary>
        [SoapDocumentMethod(NS + "GetSqlParam", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public byte[] GetSqlParam(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetSqlParam", new object[] { token, dataParam });
            dataParam = (byte[])results[1];
            return (byte[])results[0];
        }

        /// <summary>
        /// Parameterised SQL texts' result sets of a list
        /// </summary>
        [SoapDocumentMethod(NS + "GetSqlParamA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public byte[] GetSqlParamA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetSqlParamA", new object[] { token, dataParam });
            dataParam = (byte[])results[1];
            return (byte[])results[0];
        }

        /// <summary>
        /// Parameterised SQL text into the command's DataSet
        /// </summary>
        [SoapDocumentMethod(NS + "GetDataSetSql", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void GetDataSetSql(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetDataSetSql", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// Parameterised SQL texts of a list, each into its DataSet
        /// </summary>
        [SoapDocumentMethod(NS + "GetDataSetSqlA", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void GetDataSetSqlA(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("GetDataSetSqlA", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }

        /// <summary>
        /// SQL text whose empty values go as NULL
        /// </summary>
        [SoapDocumentMethod(NS + "ExecCommand", RequestNamespace = NS, ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ExecCommand(byte[] token, ref byte[] dataParam)
        {
            object[] results = Invoke("ExecCommand", new object[] { token, dataParam });
            dataParam = (byte[])results[0];
        }
    }
}
