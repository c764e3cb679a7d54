using System;

namespace Retail.Util
{
    /// <summary>
    /// System helpers
    /// </summary>
    public class SystemUtil
    {
        #region Instance
        private static readonly SystemUtil m_Instance = new SystemUtil();

        /// <summary>
        /// Singleton
        /// </summary>
        public static SystemUtil Instance { get { return m_Instance; } }
        #endregion

        /// <summary>
        /// A new unique id on every read
        /// </summary>
        public string NewGuid
        {
            get { return Guid.NewGuid().ToString(); }
        }
    }
}
