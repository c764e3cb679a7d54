using System;
using System.Collections.Generic;
using System.IO;
using Retail.Util;

namespace Retail.DataAccess.Tests
{
    /// <summary>
    /// The stand-ins' settings (stubs/stubs.conf), which stubs/start.sh also reads.
    /// </summary>
    public static class StandIns
    {
        private static readonly Dictionary<string, string> m_Settings = Load();

        private static Dictionary<string, string> Load()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "stubs.conf"))) dir = dir.Parent;
            Dictionary<string, string> settings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(Path.Combine(dir.FullName, "stubs", "stubs.conf")))
            {
                int eq = line.IndexOf('=');
                if (!line.StartsWith("#") && eq > 0) settings[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return settings;
        }

        public static string Get(string key) { return m_Settings[key]; }

        /// <summary>SQL mode login to the SQL Server stand-in, user and password encrypted.</summary>
        public static DatabaseInfo Database(string password = null)
        {
            return new DatabaseInfo
            {
                ConnectMode = DatabaseInfo.Mode.SQL,
                Server = Get("SQL_HOST") + "," + Get("SQL_PORT"),
                Database = Get("POS_DATABASE"),
                User = EncryptUtil.Instance.EncryptString(Get("POS_USER")),
                Password = EncryptUtil.Instance.EncryptString(password ?? Get("POS_PASSWORD"))
            };
        }
    }
}
