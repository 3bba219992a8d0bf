// Stand-in for the connection types of Qlik's QVX SDK library (QvxLibrary.dll), holding only the
// members that MelmeRen calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace QlikView.Qvx.QvxLibrary
{
    public abstract class QvxConnection
    {
        /// <summary>
        /// The key=value pairs of the connection string.
        /// </summary>
        public Dictionary<string, string> MParameters { get; set; }

        public List<QvxTable> MTables { get; set; }

        public abstract void Init();

        /// <summary>
        /// Answers "SELECT * FROM t" or "SELECT f1, f2 FROM t" from the table t in the list.
        /// </summary>
        public virtual QvxDataTable ExtractQuery(string query, List<QvxTable> tables)
        {
            Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ArgumentException("Unsupported query: " + query);
            }
            string tableName = match.Groups[2].Value;
            tableName = Unquote(tableName.Substring(tableName.LastIndexOf('.') + 1));
            QvxTable table = tables.Find(t => t.TableName == tableName);
            if (table == null)
            {
                throw new QvxPleaseSendReplyException("Table " + tableName + " is not loaded");
            }
            QvxField[] fields = table.Fields;
            if (match.Groups[1].Value.Trim() != "*")
            {
                fields = match.Groups[1].Value.Split(',').Select(name => table.Fields.FirstOrDefault(f => f.FieldName == Unquote(name))
                    ?? throw new ArgumentException("Field " + Unquote(name) + " is not in table " + tableName)).ToArray();
            }
            return new QvxDataTable(table, fields);
        }

        private static string Unquote(string name)
        {
            return name.Trim().Trim('"', '\'', '`', '[', ']');
        }
    }

    /// <summary>
    /// The answer to a query: the table and the selected fields of each of its rows.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class QvxDataTable
    {
        private readonly QvxTable table;

        [JsonProperty("qFields")]
        public QvxField[] Fields { get; private set; }

        [JsonProperty("qName")]
        public string TableName { get { return table.TableName; } }

        [JsonProperty("qRows")]
        public IEnumerable<string[]> Rows { get { return table.GetRows().Select(row => Fields.Select(f => row[f]).ToArray()); } }

        public QvxDataTable(QvxTable table, QvxField[] fields)
        {
            this.table = table;
            Fields = fields;
        }
    }

    public class QvxPleaseSendReplyException : Exception
    {
        public QvxPleaseSendReplyException(string message) : base(message)
        {
        }
    }
}
