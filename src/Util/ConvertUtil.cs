using System;

namespace Retail.Util
{
    /// <summary>
    /// Conversions where null and DBNull count as empty
    /// </summary>
    public class ConvertUtil
    {
        #region Instance
        private static readonly ConvertUtil m_Instance = new ConvertUtil();

        /// <summary>
        /// Singleton
        /// </summary>
        public static ConvertUtil Instance { get { return m_Instance; } }
        #endregion

        /// <summary>
        /// To Int32; null and DBNull give 0
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public int ToInt32(object value)
        {
            try
            {
                if (value == null || value == DBNull.Value) return 0;
                return Convert.ToInt32(value);
            }
            catch { throw; }
        }

        /// <summary>
        /// To String; null and DBNull give ""
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string ToString(object value)
        {
            try
            {
                if (value == null || value == DBNull.Value) return string.Empty;
                return Convert.ToString(value);
            }
            catch { throw; }
        }
    }
}
