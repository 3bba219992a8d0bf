// Stand-in for the table, field, row and log types of Qlik's QVX SDK library (QvxLibrary.dll),
// holding only the members that MelmeRen calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QlikView.Qvx.QvxLibrary
{
    public enum QvxFieldType { QVX_TEXT }

    public enum QvxNullRepresentation { QVX_NULL_FLAG_SUPPRESS_DATA }

    public enum FieldAttrType { ASCII }

    public enum QvxLogFacility { Application }

    public enum QvxLogSeverity { Error, Notice }

    /// <summary>
    /// A table as the host sees it: name, fields and the callback that gives its rows.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class QvxTable
    {
        [JsonProperty("qName")]
        public string TableName { get; set; }

        [JsonProperty("qFields")]
        public QvxField[] Fields { get; set; }

        public Func<IEnumerable<QvxDataRow>> GetRows { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class QvxField
    {
        [JsonProperty("qName")]
        public string FieldName { get; private set; }

        public QvxField(string fieldName, QvxFieldType type, QvxNullRepresentation nullRepresentation, FieldAttrType attributeType)
        {
            FieldName = fieldName;
        }
    }

    /// <summary>
    /// One row's values by field; a field never set reads as null.
    /// </summary>
    public class QvxDataRow
    {
        private readonly Dictionary<QvxField, string> values = new Dictionary<QvxField, string>();

        public string this[QvxField field]
        {
            get { string value; values.TryGetValue(field, out value); return value; }
            set { values[field] = value; }
        }
    }

    public static class QvxLog
    {
        public static void Log(QvxLogFacility facility, QvxLogSeverity severity, string message)
        {
            Console.Error.WriteLine(severity + ": " + message);
        }
    }
}
