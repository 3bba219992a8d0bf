using QlikView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using CyveLia.AnalyticsAPI.Qlik.Models;

namespace CyveLia.AnalyticsAPI.Qlik
{
    /// <summary>
    /// Loads result tables lazily on first query, either from stored result locations or by running
    /// the calculation.
    /// </summary>
    class QvCyveLiaConnection : QlikView.Qvx.QvxLibrary.QvxConnection
    {
        public override void Init()
        {
            //Intialise with empty MTables
            MTables = new List<QlikView.Qvx.QvxLibrary.QvxTable>();
        }
        /// <summary>
        /// Tries the tables already loaded first and calls the API only when the queried table is
        /// absent and nothing is loaded yet.
        /// </summary>
        public override QvxDataTable ExtractQuery(string query, List<QvxTable> qvxTables)
        {
            //Log
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Executing query: " + query);
            
            try
            {
                return base.ExtractQuery(query, qvxTables);
            }
            catch (QvxPleaseSendReplyException ex)
            {
                 QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, ex.Message + ". The queried table is not available. Going to make API call to load data.");
            }

        

            //Lazy load query, query has been converted to a valid JSON string
            if (MTables.Count == 0)
            {
                string postBody;
                MParameters.TryGetValue("postBody", out postBody);

                //Passing userId of CyveLia DataAnalytics/Vault account
                string userId;
                MParameters.TryGetValue("userid", out userId);


                //Passing password of CyveLia DataAnalytics/Vault account
                string password;
                MParameters.TryGetValue("password", out password);

                //'Replacing single qoutes with double qoutes.
                postBody = postBody.Replace("'", "\"");

                //Calling the API Utility class which will do all the API calls to CyveLia Analytics API
                APIUtility apiUtility = new APIUtility(userId, password);


                //Deseriealing the result locations JSON string
                string resultLocationsJson;
                MParameters.TryGetValue("resultLocations", out resultLocationsJson);
                resultLocationsJson = resultLocationsJson.Replace("'", "\"");
                List<string> resultLocations = JsonConvert.DeserializeObject<List<string>>(resultLocationsJson);

                List<Table> listBisonTables = new List<Table>();
                // With no stored location there is nothing to fetch, so the calculation is run.
                bool resultLocsMissing = resultLocations.Count == 0;
                // Each location is fetched in turn and tables from all of them are combined.
                foreach (string resultLocation in resultLocations)
                {
                    //Bison tables by masheup of Resultlocations results
                    List<Table> retBisonTables = apiUtility.GetTablesFromResultLocation(resultLocation).Result;

                    //If there is only batch that is not available from PA or VAULT calculator, we need to recompute the all
                    if (retBisonTables == null)
                    {
                        resultLocsMissing = true;
                        break;
                    }
                    else
                    {
                        listBisonTables.AddRange(retBisonTables);
                    }
                }

             

                if (!resultLocsMissing)
                {
                    //Go through all the results for valid batches then conver them to QvxTables and add them to MTAbles
                    foreach (Table bisonTable in listBisonTables)
                    {
                        QvxTable qvxTable = BisonToQlikConverter.Convert(bisonTable);
                        MTables.Add(qvxTable);
                    }

                }
                else
                {
                    //PA AND VAULT CALCULATORS

                    APIResponse<Dictionary<string, List<Table>>> apiResponse = apiUtility.GetData(postBody).Result;

                    //Retreiving response from the call
                    Dictionary<string, List<Table>> dataTables = apiResponse.Response;


                    //Go through all the results for each batch then conver them to QvxTables and add them to MTAbles
                    if (dataTables.Count > 0)
                    {
                        foreach (KeyValuePair<string, List<Table>> keyValuePair in dataTables)
                        {
                            foreach (Table table in keyValuePair.Value)
                            {
                                QvxTable qvxTable = BisonToQlikConverter.Convert(table);
                                MTables.Add(qvxTable);
                            }
                        }

                    }
                }
               
               
            }
            else
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, "There are tables already loaded to MTables but the queried table doesnt exist.");
            }

            // Retried after loading so the newly added MTables can answer the query.
            return base.ExtractQuery(query, qvxTables);
        }
    }
}
