/*
 * Builds a serializable description of a SQL command: its text plus an ordered list of SqlParam
 * entries. Each SqlParam keeps its value in its own Value property and empties the wrapped
 * SqlParameter. GetParameterArray writes the value back just before execution. When ReferID links
 * a parameter to one in another command, the value is taken from that command's SqlParameter
 * instead. Once a command has run, MoveValue copies results from the SqlParameter objects into
 * Value. Two static helpers render a list of commands as readable EXEC text.
 */
using Retail.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Serialization;

namespace Retail.DataAccess
{
    /// <summary>
    /// SqlCommand Parameter
    /// </summary>
    [Serializable]
    public class CommandParameter
    {
        /// <summary>
        /// CommandParameter Constructor
        /// </summary>
        public CommandParameter()
        {
            try
            {
                // Created here so every AddParameter overload can append straight away.
                SqlParamList = new List<SqlParam>();
                // Identifier supplied by SystemUtil; ToString returns it, so it is how a command
                // shows up in string form.
                UniqueID = SystemUtil.Instance.NewGuid;
            }
            catch { throw; }
        }

        /// <summary>
        /// CommandParameter Constructor
        /// </summary>
        /// <param name="commandtext">Procedure Name Or SQL Command</param>
        public CommandParameter(string commandtext)
            : this()
        {
            try
            {
                // The parameterless constructor has already run through the this() chain, so the
                // list and UniqueID exist before the text is set.
                CommandText = commandtext;
            }
            catch { throw; }
        }

        /// <summary>
        /// CommandParameter Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Procedure Name or SQL Command
        /// </summary>
        public string CommandText { get; set; }

        /// <summary>
        /// Command Unique Id
        /// </summary>
        public string UniqueID { get; set; }

        /// <summary>
        /// SqlParam List
        /// </summary>
        public List<SqlParam> SqlParamList { get; set; }

        /// <summary>
        /// DataSet
        /// </summary>
        public DataSet DataSet { get; set; }

        /// <summary>
        /// Add Parameter to Command
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public void AddParameter(string key, object value)
        {
            try
            {
                // Defaults to an input parameter, and the chain goes on to NVarChar and a null
                // size. AddParameter("@Id", 5) therefore yields an Input NVarChar parameter with
                // Size 0 holding the boxed 5.
                this.AddParameter(key, value, ParameterDirection.Input);
            }
            catch { throw; }
        }

        /// <summary>
        /// Add Parameter to Command
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="direction"></param>
        public void AddParameter(string key, object value, ParameterDirection direction)
        {
            try
            {
                this.AddParameter(key, value, direction, SqlDbType.NVarChar);
            }
            catch { throw; }
        }

        /// <summary>
        /// Add Parameter to Command
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="direction"></param>
        /// <param name="type"></param>
        public void AddParameter(string key, object value, ParameterDirection direction, SqlDbType type)
        {
            try
            {
                // A null size reaches the final overload, which stores it as Size 0.
                this.AddParameter(key, value, direction, type, null);
            }
            catch { throw; }
        }

        /// <summary>
        /// Add Parameter to Command
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="direction"></param>
        /// <param name="type"></param>
        /// <param name="size"></param>
        public void AddParameter(string key,
                                    object value,
                                    ParameterDirection direction,
                                    SqlDbType type,
                                    int? size)
        {
            try
            {
                // The SqlParameter only carries name, direction, type and size. The SqlParam
                // constructor moves Value out of it into SqlParam.Value and sets the parameter's
                // own Value to null.
                SqlParameter sqlparameter = new SqlParameter()
                {
                    ParameterName = key,
                    Direction = direction,
                    SqlDbType = type,
                    Size = size == null ? 0 : ConvertUtil.Instance.ToInt32(size),
                    Value = value,
                };
                // Parameters keep insertion order, which is the order GetParameterArray returns
                // them in. Duplicate keys are not rejected, and GetSqlParam then returns the first
                // match.
                SqlParamList.Add(new SqlParam(sqlparameter));
            }
            catch { throw; }
        }

        /// <summary>
        /// AddParameter
        /// </summary>
        /// <param name="param"></param>
        public void AddParameter(SqlParam param)
        {
            try
            {
                // Reusing the source key as the alias gives a parameter of the same name whose
                // value is taken from param when the array is built.
                this.AddParameter(param, param.Key);
            }
            catch { throw; }
        }

        /// <summary>
        /// AddParameter
        /// </summary>
        /// <param name="param"></param>
        /// <param name="aliasname"></param>
        public void AddParameter(SqlParam param, string aliasname)
        {
            try
            {
                // A linked copy is Input by default, whatever the source parameter's direction is.
                this.AddParameter(param, aliasname, ParameterDirection.Input);
            }
            catch { throw; }
        }

        /// <summary>
        /// AddParameter
        /// </summary>
        /// <param name="param"></param>
        /// <param name="aliasname"></param>
        /// <param name="direction"></param>
        public void AddParameter(SqlParam param, string aliasname, ParameterDirection direction)
        {
            try
            {
                // A copy of the original's SqlParameter, so each command keeps its own; the
                // value comes from the original through ReferID
                SqlParam newparam = new SqlParam((SqlParameter)((ICloneable)param.SqlParameter).Clone())
                {
                    // The initializer runs after the SqlParam constructor, so Key, Direction and
                    // ReferID override what was read from the clone. The new SqlParam still gets
                    // its own ID. Its Value is whatever the clone held, which is null unless
                    // GetParameterArray has since written into the source's SqlParameter.
                    // param.SqlParameter must be non-null for the clone.
                    Key = aliasname,
                    Direction = direction,
                    ReferID = param.ID,
                };
                // Add to SqlParamList
                SqlParamList.Add(newparam);
            }
            catch { throw; }
        }

        /// <summary>
        /// Get SQLParameter Array
        /// </summary>
        /// <returns></returns>
        public SqlParameter[] GetParameterArray(List<CommandParameter> commandparameterlist, bool passNullValues = false)
        {
            try
            {
                List<SqlParameter> returnParam = new List<SqlParameter>();
                // Each SqlParameter is refreshed from the SqlParam properties on every call, so
                // changes to Key, Direction, DBType or Size made after AddParameter take effect
                // here.
                SqlParamList.ForEach(p =>
                {
                    // A SqlParam restored by a serializer that honors [NonSerialized] arrives
                    // without its SqlParameter, so a new one is made.
                    if (p.SqlParameter == null) 
                        p.SqlParameter = new SqlParameter();
                    p.SqlParameter.ParameterName = p.Key;
                    p.SqlParameter.Direction = p.Direction;
                    p.SqlParameter.SqlDbType = p.DBType;
                    p.SqlParameter.Size = ConvertUtil.Instance.ToInt32(p.Size);
                    // Commandtext - Return Parameter reference Input Parameter
                    if (!string.IsNullOrEmpty(p.ReferID))
                    {
                        // Every command passed in is searched, and null entries are skipped. If
                        // several SqlParams carry the ID, the last one wins; if none does, the
                        // SqlParameter keeps its earlier value. The value read is the referenced
                        // SqlParameter.Value, not its Value property. It is null until that
                        // command's array has been built or the command has run.
                        commandparameterlist.ForEach(commandParameter =>
                        {
                            commandParameter?.SqlParamList.ForEach(sqlParam =>
                            {
                                if (sqlParam.ID.Equals(p.ReferID))
                                {
                                    // Returns '' if value is null
                                    // We need to create an explicit Null value
                                    if (!passNullValues)
                                    {
                                        // For example, a referenced value of "" becomes null here.
                                        // ADO.NET does not send a parameter whose Value is null,
                                        // so a stored procedure falls back to its default for it.
                                        p.SqlParameter.Value = ConvertUtil.Instance.ToString(sqlParam.SqlParameter.Value) == string.Empty ? null : sqlParam.SqlParameter.Value;
                                    }
                                    else
                                    {
                                        // With passNullValues, the same "" becomes DBNull.Value,
                                        // which is sent as an explicit SQL NULL.
                                        p.SqlParameter.Value = ConvertUtil.Instance.ToString(sqlParam.SqlParameter.Value) == string.Empty ? DBNull.Value : sqlParam.SqlParameter.Value;
                                    }
                                }
                            });
                        });
                    }
                    else
                    {
                        // Unlinked parameters use their own Value with the same rule, so a value
                        // whose string form is empty, such as "", never reaches the server as an
                        // empty string.
                        if (!passNullValues)
                        {
                            p.SqlParameter.Value = ConvertUtil.Instance.ToString(p.Value) == string.Empty ? null : p.Value;
                        }
                        else
                        {
                            p.SqlParameter.Value = ConvertUtil.Instance.ToString(p.Value) == string.Empty ? DBNull.Value : p.Value;
                        }
                    }
                    // The array holds the same SqlParameter objects the SqlParams keep. Output
                    // values written during execution are therefore seen later by MoveValue and by
                    // ReferID lookups.
                    returnParam.Add(p.SqlParameter);
                });
                return returnParam.ToArray();
            }
            catch { throw; }
        }

        /// <summary>
        /// Get SqlParameter Value
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public SqlParam GetSqlParam(string key)
        {
            try
            {
                // Exact, case-sensitive match on Key; returns null when nothing matches. A
                // SqlParam with a null Key ahead of the match makes the lookup throw.
                return SqlParamList.Find(p => p.Key.Equals(key));
            }
            catch { throw; }
        }

        /// <summary>
        /// Get SqlParameter Value
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string GetParameterValue(string key)
        {
            try
            {
                // Reads the stored Value rather than the SqlParameter's, so output results appear
                // here only after MoveValue. A missing key throws NullReferenceException because
                // Find returns null.
                return ConvertUtil.Instance.ToString(SqlParamList.Find(p => p.Key.Equals(key)).Value);
            }
            catch { throw; }
        }

        /// <summary>
        /// Copy Value to Sqlparam Object
        /// </summary>
        public void MoveValue()
        {
            try
            {
                // Copies each SqlParameter.Value, which holds output and return values once the
                // command has run, into Value. Every SqlParam must have a SqlParameter at this
                // point.
                SqlParamList.ForEach(p => p.Value = p.SqlParameter.Value);
            }
            catch { throw; }
        }

        /// <summary>
        /// Indexer
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public SqlParam this[string key]
        {
            get
            {
                try
                {
                    // Same lookup as GetSqlParam, so a missing key gives null rather than an
                    // exception.
                    return this.GetSqlParam(key);
                }
                catch { throw; }
            }
        }

        /// <summary>
        /// ToString, Return Unique Id
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.UniqueID;
        }

        /// <summary>
        /// Renders each command as an EXEC line followed by one "name = value" line per parameter.
        /// It uses SqlParam.Value, so a linked parameter whose value only appears in
        /// GetParameterArray can print as NULL.
        /// </summary>
        public static string GenerateTestSqlQuery(List<CommandParameter> commandParameters)
        {
            var allQueries = new StringBuilder();
            foreach (var commandParameter in commandParameters)
            {
                allQueries.AppendLine("EXEC " + commandParameter.CommandText);

                foreach (var sqlParam in commandParameter.SqlParamList)
                {
                    string valueStr = "NULL";
                    var value = sqlParam.Value;
                    if (value != null && value != DBNull.Value)
                    {
                        // Guids are quoted like strings, and embedded single quotes are doubled:
                        // O'Brien becomes 'O''Brien'.
                        var isString = value is string || value is Guid;
                        if (isString)
                        {
                            valueStr = "'" + value.ToString().Replace("'", "''") + "'";
                        }
                        else if (value is DateTime)
                        {
                            var dt = (DateTime)value;
                            // Style 121 matches the yyyy-MM-dd HH:mm:ss.fff text, so milliseconds
                            // are kept.
                            valueStr = "CONVERT(DATETIME, '" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "', 121)";
                        }
                        else
                        {
                            // All other types use their default string form, which for numbers
                            // depends on the current culture.
                            valueStr = value + "";
                        }
                    }

                    // A reference comparison with the list's last SqlParam decides whether a
                    // trailing comma is written. For @A = 1 and @B = 'x', the @A line ends with a
                    // comma and the @B line does not. An empty list skips the loop, so the Count -
                    // 1 index is never read.
                    bool isLast = sqlParam == commandParameter.SqlParamList[commandParameter.SqlParamList.Count - 1];
                    allQueries.AppendLine("  " + sqlParam.Key + " = " + valueStr + (isLast ? "" : ","));
                }

                // Each statement is closed by a line holding only a semicolon.
                allQueries.AppendLine(";");
            }
            return allQueries.ToString();
        }

        /// <summary>
        /// Chooses the format from DBType rather than the value's runtime type, separates commands
        /// with a blank line and writes no semicolon.
        /// </summary>
        public static string GenerateTestSqlQuery2(List<CommandParameter> commandParameters)
        {
            var sb = new StringBuilder();

            foreach (var param in commandParameters)
            {
                sb.AppendLine("EXEC " + param.CommandText);
                for (int i = 0, len = param.SqlParamList.Count; i < len; i++)
                {
                    var sqlParam = param.SqlParamList[i];
                    string val = "NULL";
                    if (sqlParam.Value != null && sqlParam.Value != DBNull.Value)
                    {
                        switch (sqlParam.DBType)
                        {
                            case System.Data.SqlDbType.Xml:
                                // Xml and NVarChar values get the N prefix for Unicode literals,
                                // with single quotes doubled.
                                val = "N'" + sqlParam.Value.ToString().Replace("'", "''") + "'";
                                break;
                            case System.Data.SqlDbType.DateTime:
                            case System.Data.SqlDbType.Date:
                            case System.Data.SqlDbType.Time:
                                // A TimeSpan under any of the three date types is quoted as it
                                // prints, for example '08:30:00'.
                                if (sqlParam.Value is TimeSpan)
                                {
                                    val = "'" + sqlParam.Value + "'";
                                    break;
                                }
                                var dt = (DateTime)sqlParam.Value;
                                // Other values are cast to DateTime and written to the second, so
                                // milliseconds are dropped, unlike GenerateTestSqlQuery.
                                val = "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                                break;
                            case System.Data.SqlDbType.NVarChar:
                                val = "N'" + sqlParam.Value.ToString().Replace("'", "''") + "'";
                                break;
                            default:
                                // Every other type is written through ToString with no quoting.
                                val = sqlParam.Value.ToString();
                                break;
                        }
                    }

                    sb.Append($"    {sqlParam.Key} = {val}");
                    // Comma placement uses the index, so only the last parameter line lacks one.
                    if (i < len - 1) sb.Append(',');
                    sb.AppendLine();
                }

                sb.AppendLine();
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Memory & Database Table Structure
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(DBNull))]
    public class SqlParam
    {
        /// <summary>
        /// Parameterless constructor for serializers such as XmlSerializer. It leaves SqlParameter
        /// as the empty instance from the field initializer and ID as null.
        /// </summary>
        public SqlParam()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sqlparameter"></param>
        public SqlParam(SqlParameter sqlparameter)
        {
            try
            {
                // Keeps the caller's SqlParameter object itself, so later GetParameterArray calls
                // update that instance.
                SqlParameter = sqlparameter;
                Key = sqlparameter.ParameterName;
                Direction = sqlparameter.Direction;
                DBType = sqlparameter.SqlDbType;
                Size = sqlparameter.Size;
                Value = sqlparameter.Value;
                // From here on the value lives in Value, so a clone made by AddParameter(SqlParam,
                // ...) starts without one.
                sqlparameter.Value = null;
                // Each SqlParam built this way gets its own ID, which ReferID on linked parameters
                // points to.
                ID = SystemUtil.Instance.NewGuid;
            }
            catch { throw; }
        }

        /// <summary>
        /// Serializers that honor [NonSerialized] leave this field out. The mirrored Key,
        /// Direction, DBType, Size and Value properties carry its data, and GetParameterArray
        /// rebuilds it.
        /// </summary>
        [NonSerialized]
        /// <summary>
        /// SqlParameter
        /// </summary>
        public SqlParameter SqlParameter = new SqlParameter();

        /// <summary>
        /// Key
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Direction
        /// </summary>
        public ParameterDirection Direction { get; set; }

        /// <summary>
        /// DBType
        /// </summary>
        public SqlDbType DBType { get; set; }

        /// <summary>
        /// Size
        /// </summary>
        public int? Size { get; set; }

        /// <summary>
        /// Value
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Unique ID
        /// </summary>
        public String ID { get; set; }

        /// <summary>
        /// Refer Key ID
        /// </summary>
        public String ReferID { get; set; }
    }
}
