using System;
using Retail.Util;

namespace Retail.DataAccess
{
    /// <summary>
    /// A plain settings holder. ConnectMode chooses between Windows and SQL login, and User and
    /// Password are kept as plain strings alongside the server, instance and database names.
    /// </summary>
    [Serializable]
    public class DatabaseInfo
    {
        /// <summary>
        /// DatabaseInfo Constructor
        /// </summary>
        public DatabaseInfo()
        {
        }

        /// <summary>
        /// Connectivity Mode Enum
        /// </summary>
        public enum Mode { Windows, SQL };

        /// <summary>
        /// Connectivity Mode
        /// </summary>
        public Mode ConnectMode { get; set; }

        /// <summary>
        /// Server Name
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// Server Instance
        /// </summary>
        public string ServerInstance { get; set; }

        /// <summary>
        /// Database Name
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Username
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; set; }
    }
}
