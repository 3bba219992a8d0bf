using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyveLia.AnalyticsAPI.Qlik
{
    /// <summary>
    /// Turns one service result table into a QvxTable whose rows are already built in memory.
    /// </summary>
    public static class BisonToQlikConverter
    {
        //This function converts Bison format to QVX object as supported by QVX
        public static QvxTable Convert(Table table)
        {
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Converting Bison table to QvxTable. Name:" + table.Definition.Name);
            var myQvxTable = new QvxTable
            {
                //Specify table name
                TableName = table.Definition.Name
            };

            var qvxFields = new List<QvxField>();
            var rows = new List<QvxDataRow>();

            //This loop adds all the column definitions
            for (int columnCount = 0; columnCount < table.Definition.Columns.Count; columnCount++)
            {
                var fieldName = table.Definition.Columns[columnCount].Name;
                qvxFields.Add(new QvxField(fieldName, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII));
            }

            QvxDataRow myRow = null;

            try
            {
                //Loop within Datarows to fill each row with its column values
                foreach (IDictionary<string, object> dataRow in table.DataRows)
                {
                    myRow = new QvxDataRow();
                    int columnPosition = 0;
                    // Columns are looked up by the string keys "0", "1", ... for each column of
                    // the definition; other keys in the row are not read.
                    for (; columnPosition < qvxFields.Count; columnPosition++)
                    {
                        // A missing key leaves value null, which stores a null for that column
                        // rather than failing.
                        object value; dataRow.TryGetValue(columnPosition + "", out value);

                        if (value == null)
                        {
                            myRow[qvxFields[columnPosition]] = null;
                        }
                        else
                        {
                            myRow[qvxFields[columnPosition]] = value.ToString();
                        }
                    }

                    //Add the filled row to the Rows
                    rows.Add(myRow);
                }

            }
            catch (Exception exception)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, exception.Message);
            }

            //Tells QvxTable about the columns (called field in Qlikview)
            myQvxTable.Fields = qvxFields.ToArray();

            //Give Qlikview the actual lazy processing call back.
            myQvxTable.GetRows = delegate { return rows; };

            return myQvxTable;
        }
    }
}
