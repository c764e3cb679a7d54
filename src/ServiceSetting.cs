using System;
using System.Collections.Generic;

namespace Retail.DataAccess
{
    /// <summary>
    /// Top-level connection settings. ConnectMethod selects direct database access or the web
    /// service, and ChangeDate is kept as a string, not as a parsed date.
    /// </summary>
    [Serializable]
    public class ServiceSetting
    {
        /// <summary>
        /// ServiceSetting Costructor
        /// </summary>
        public ServiceSetting()
        {
            try
            {
                // Both members are created up front, so a new instance never holds a null
                // DatabaseInfo or WebServiceInfo.
                DatabaseInfo = new DatabaseInfo();
                WebServiceInfo = new List<WebServiceInfo>();
            }
            catch { throw; }
        }

        /// <summary>
        /// Connection Method Enum
        /// </summary>
        public enum Method { Direct, WebService};

        /// <summary>
        /// Connection Method
        /// </summary>
        public Method ConnectMethod { get; set; }

        /// <summary>
        /// Database To Connect
        /// </summary>
        public DatabaseInfo DatabaseInfo { get; set; }

        /// <summary>
        /// WebService To Connect
        /// </summary>
        public List<WebServiceInfo> WebServiceInfo { get; set; }

        /// <summary>
        /// Last Changed Date Of Configuration Setting
        /// </summary>
        public string ChangeDate { get; set; }
    }
}
