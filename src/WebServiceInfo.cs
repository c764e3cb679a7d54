using System;

namespace Retail.DataAccess
{
    /// <summary>
    /// WebService reads ServiceURL and Token. ServiceURL must be an absolute URI or blank; blank
    /// makes WebService keep the previous URL and token bytes.
    /// </summary>
    [Serializable]
    public class WebServiceInfo
    {
        /// <summary>
        /// WebServiceInfo Costructor
        /// </summary>
        public WebServiceInfo()
        {
        }

        /// <summary>
        /// WebService URL
        /// </summary>
        public string ServiceURL { get; set; }

        /// <summary>
        /// WebService VirtureDirectory
        /// </summary>
        public string VirtureDirectory { get; set; }

        /// <summary>
        /// WebService Port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// WebService Name
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Service Authentication Token
        /// </summary>
        public string Token { get; set; }
    }
}
