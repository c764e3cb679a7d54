using log4net;

namespace Retail.Util
{
    /// <summary>
    /// Thin wrapper over a log4net logger
    /// </summary>
    public class Log4NetLogger
    {
        /// <summary>
        /// Log levels
        /// </summary>
        public enum LogType { DEBUG, INFO, WARN, ERROR, FATAL };

        private readonly ILog m_Log;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">log4net logger name</param>
        public Log4NetLogger(string name)
        {
            try
            {
                m_Log = LogManager.GetLogger(typeof(Log4NetLogger).Assembly, name);
            }
            catch { throw; }
        }

        /// <summary>
        /// Write a message at the given level
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        public void AppendLog(string message, LogType type)
        {
            try
            {
                switch (type)
                {
                    case LogType.DEBUG: m_Log.Debug(message); break;
                    case LogType.INFO: m_Log.Info(message); break;
                    case LogType.WARN: m_Log.Warn(message); break;
                    case LogType.ERROR: m_Log.Error(message); break;
                    case LogType.FATAL: m_Log.Fatal(message); break;
                }
            }
            catch { throw; }
        }
    }
}
