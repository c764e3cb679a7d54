using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace Retail.Util
{
    /// <summary>
    /// Object helpers: compressed binary serialization for the web service calls, and copying of
    /// property values.
    /// </summary>
    public class ObjectUtil
    {
        #region Instance
        private static readonly ObjectUtil m_Instance = new ObjectUtil();

        /// <summary>
        /// Singleton
        /// </summary>
        public static ObjectUtil Instance { get { return m_Instance; } }
        #endregion

        /// <summary>
        /// Serialize (BinaryFormatter) and GZip an object
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public byte[] CompressObject(object obj)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                    {
                        new BinaryFormatter().Serialize(zip, obj);
                    }
                    return ms.ToArray();
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Object back from CompressObject's bytes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object DeCompressObject(byte[] data)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                {
                    return new BinaryFormatter().Deserialize(zip);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Copy every public read/write property of original onto target
        /// </summary>
        /// <param name="original"></param>
        /// <param name="target"></param>
        public void CopyObjectValue(object original, object target)
        {
            try
            {
                foreach (PropertyInfo property in original.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    {
                        property.SetValue(target, property.GetValue(original, null), null);
                    }
                }
            }
            catch { throw; }
        }
    }
}
