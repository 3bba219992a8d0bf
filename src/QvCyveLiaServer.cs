/*
 * Serves the QVX connector's metadata and helper requests for Qlik. CreateConnection hands out a
 * new QvCyveLiaConnection, and HandleJsonRequest dispatches named JSON methods. Database, table
 * and field listings are built from the connection's stored tablesMetadata parameter through
 * GetQvxTableFromMParams. The other methods build an APIUtility from the first two user parameters
 * and serialise the blocking result into an Info message. Any exception inside the dispatch is
 * logged and returned as a Failed APIResponse rather than propagated, so the caller still receives
 * JSON.
 */
using CyveLia.AnalyticsAPI.Qlik.Models;
using Newtonsoft.Json;
using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;

namespace CyveLia.AnalyticsAPI.Qlik
{
   
    class QvCyveLiaServer : QlikView.Qvx.QvxLibrary.QvxServer
    {


        public override QvxConnection CreateConnection()
        {
            try
            {
                return new QvCyveLiaConnection();
            }
            catch (Exception ex)
            {
                // A construction failure is logged, and null is returned instead of an exception
                // reaching the caller.
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, ex.Message);
                return null;
            }
        }

        public override string CreateConnectionString()
        {
            try
            {
                // A fixed connect string; nothing about the connection or user changes the
                // provider named here.
                return "CUSTOM CONNECT TO \"Provider=MelmeRen.exe;\"";
            }
            catch (Exception ex)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, ex.Message);
                return null;
            }
        }

        //Standard function for gettign through all the metadata items as called by QVX toolkit
        public override string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection)
        {
            // Set in every switch branch or in the catch, so it always has a value by the time
            // ToJson is called.
            QvDataContractResponse response;
            try
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "HandleJsonRequest with method call: " + method);
                // Method names match exactly and case-sensitively; an unmatched name yields the
                // plain text "Unknown command", not a serialised APIResponse.
                switch (method)
                {
                    case "getDatabases":
                        response = GetDatabases();
                        break;
                    case "getTables":
                        // userParameters[0] and [1] arrive as database and owner but GetTables
                        // never reads them; a shorter array throws IndexOutOfRangeException, which
                        // the catch turns into a Failed response.
                        response = GetTables(connection, userParameters[0], userParameters[1]);
                        break;

                    case "getFields":
                        // userParameters[2] is the table name that GetFields looks up among the
                        // tables declared in tablesMetadata.
                        response = GetFields(connection, userParameters[0], userParameters[1], userParameters[2]);
                        break;

                    //user password properties    
                    case "validateCredentials":
                        // For every API method, parameters 0 and 1 are the user id and password
                        // given to APIUtility. .Result blocks until the task completes, and a
                        // faulted task throws an AggregateException, whose own message is what the
                        // catch returns.
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).ValidateCredentials().Result)};
                        break;

                    //Analytics API properties/db metadata calls
                    case "getPAComponents":
                        // Parameter 2 is passed through unchanged as the single argument of the
                        // component, details and configuration calls.
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetPAComponents(userParameters[2]).Result) };                           
                        break;

                    case "getPAComponentDetails":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetPAComponentDetails(userParameters[2]).Result) };                           
                        break;

                    case "getSPARComponents":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetSPARComponents(userParameters[2]).Result) };                       
                        break;

                    case "getVaultComponents":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetVaultComponents(userParameters[2]).Result) };
                        break;

                    case "getPAFrequencies":
                        // Frequency calls take only the credentials; any third parameter is
                        // ignored.
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetPAFrequencies().Result) };
                        break;

                    case "getSPARFrequencies":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetSPARFrequencies().Result) };
                        break;

                    case "getVaultFrequencies":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetVaultFrequencies().Result) };
                        break;

                    case "getVaultComponentDetails":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetVaultComponentDetails(userParameters[2]).Result) };
                        break;


                    case "getVaultConfigurations":
                        response = new Info { qMessage = JsonConvert.SerializeObject(new APIUtility(userParameters[0], userParameters[1]).GetVaultConfigurations(userParameters[2]).Result) };
                        break;

                    //Test metadata call without executing a running query, only getting metadata
                    case "getTablesMetada":
                        // Runs the full data request with userParameters[2] as the post body. It
                        // then keeps only each table's Definition under the same batch key, so the
                        // data rows are dropped before serialising.
                        Dictionary<string ,List<TableDefinition>> tablesMetadata = new Dictionary<string, List<TableDefinition>>();
                        APIUtility apiUtility = new APIUtility(userParameters[0], userParameters[1]);
                        APIResponse<Dictionary<string, List<Table>>> finalResult = apiUtility.GetData(userParameters[2]).Result;
                        var resultDictionary = finalResult.Response;
                        if (resultDictionary.Count > 0)
                        {

                            foreach (KeyValuePair<string, List<Table>> keyValuePair in resultDictionary)
                            {
                                List<TableDefinition> tablesMetadataList = new List<TableDefinition>();
                                keyValuePair.Value.ForEach(table =>
                                {
                                    tablesMetadataList.Add(table.Definition);
                                });

                                // Add would throw on a duplicate key, but each key comes from a
                                // dictionary, so keys are already unique.
                                tablesMetadata.Add(keyValuePair.Key, tablesMetadataList);
                            }


                        }
                        else
                        {
                            // An empty result dictionary becomes a null Response in the returned
                            // JSON, not an empty object.
                            tablesMetadata = null;
                        }


                        // Status and Error are copied from the data call, so a Failed data
                        // response is passed on together with the stripped metadata.
                        APIResponse<Dictionary<string, List<TableDefinition>>> apiResponseWithFixedTablesMetatdataFormat = new APIResponse<Dictionary<string, List<TableDefinition>>>()
                        {
                            Status = finalResult.Status,
                            Response = tablesMetadata,
                            Error = finalResult.Error
                        };
                        response = new Info { qMessage = JsonConvert.SerializeObject(apiResponseWithFixedTablesMetatdataFormat) };
                        break;
                    default:
                        response = new Info { qMessage = "Unknown command" };
                        break;
                }
            }
            catch (Exception exception)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, exception.ToString());
                // Only exception.Message goes back to the client; the full ToString, stack trace
                // included, goes to the log.
                response = new Info { qMessage = JsonConvert.SerializeObject(new APIResponse<Object>()
                { Status = ResponseStatus.Failed, Error = exception.Message }) };
            }
            return ToJson(response);
        }

        public QvDataContractResponse GetDatabases()
        {
            QvDataContractDatabaseListResponse response = new QvDataContractDatabaseListResponse();
            // Exactly one database is advertised, whatever the connection or parameters.
            response.qDatabases = new[]
            {
                new Database { qName = "CyveLia" }
            };
            return response;
        }

        //Delares the tables metadata to Qlikview
        public List<QvxTable> GetQvxTableFromMParams(QvxConnection connection)
        {
            // For each table in the JSON array stored in the connection's tablesMetadata
            // parameter, one text field is declared per column. Only names and fields are set; no
            // GetRows callback is attached, so these tables serve as metadata only.
            List<QvxTable> tables = new List<QvxTable>();

            string tablesMetadataJson;
            connection.MParameters.TryGetValue("tablesMetadata", out tablesMetadataJson);

            // A missing tablesMetadata parameter returns null rather than an empty list, and
            // GetTables passes that on unchanged as qTables.
            if (tablesMetadataJson != null)
            {
                // Expects a JSON array of TableDefinition objects; for example,
                // [{"name":"T","columns":[{"name":"A"},{"name":"B"}]}] declares table T with
                // fields A and B, in that order.
                var deserialisedTablesDefinition = JsonConvert.DeserializeObject<IList<TableDefinition>>(tablesMetadataJson);

                foreach (TableDefinition tableDefinition in deserialisedTablesDefinition)
                {

                    var columns = new List<QvxField>();


                    var qvxTable = new QvxTable
                    {
                        TableName = tableDefinition.Name
                    };

                    foreach (ColumnDefinition columnDefinition in tableDefinition.Columns)
                    {
                        // Every column is declared as ASCII text with nulls suppressed, whatever
                        // its dataType, matching the fields BisonToQlikConverter builds when the
                        // data is loaded.
                        columns.Add(new QvxField(columnDefinition.Name, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.ASCII));

                    }

                    qvxTable.Fields = columns.ToArray();
                    tables.Add(qvxTable);
                }
                return tables;
            }
            else 
                return null;
        }

        public QvDataContractResponse GetTables(QvxConnection connection, string database, string owner)
        {
            // The table list comes only from the connection parameters, with no API call made.
            List<QvxTable> qvxTabels = GetQvxTableFromMParams(connection);
            return new QvDataContractTableListResponse() { qTables = qvxTabels };
        }

        public QvDataContractResponse GetFields(QvxConnection connection, string database, string owner, string table)
        {
            List<QvxTable> qvxTables = GetQvxTableFromMParams(connection);
            // TableName is compared exactly and case-sensitively, and Find returns the first match
            // if names repeat; no match yields an empty field array instead of null.
            QvxTable qvxTable = qvxTables.Find(t => t.TableName == table);
            return new QvDataContractFieldListResponse() { qFields = qvxTable != null ? qvxTable.Fields : new QvxField[] { } };
        }
    }

}
