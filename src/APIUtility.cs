/*
 * Wraps a shared HttpClient that sends Basic credentials and JSON Accept headers to a configured
 * base URL, and turns each REST call into an APIResponse marked Success or Failed.
 * ValidateCredentials and the lookup methods each send one GET and return the deserialized JSON or
 * the raw error body. GetData runs a calculation in three steps: CreateCalculation posts the body,
 * GetCalculationStatus polls the returned location until the status leaves Executing or Queued,
 * and GetTablesFromResultLocation fetches each successful unit's tables. Failures are written to
 * QvxLog along with the x-datadirect-request-key response header, when present, so server-side
 * requests can be traced.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CyveLia.AnalyticsAPI.Qlik.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QlikView.Qvx.QvxLibrary;

namespace CyveLia.AnalyticsAPI.Qlik
{
    /// <summary>
    /// Each instance owns its own HttpClient, whose default headers are set once in the constructor
    /// and then used by every method, so credentials cannot change after construction.
    /// </summary>
    public class APIUtility
    {
        /// <summary>
        /// Static field initializers run in textual order, so BaseUrl must stay above the URLs
        /// built from it; if it were moved below them, they would be built from a null prefix and
        /// hold only their relative paths.
        /// </summary>
        private static string BaseUrl = ConfigurationManager.AppSettings["apiBaseUrl"] ?? "https://api.cyvelia.com/";

        private static string CreateCalcUrl = BaseUrl + "analytics/engines/v2/calculations";
        private static string CurrenciesUrl = BaseUrl + "analytics/lookups/v2/engines/pa/currencies";
        /// <summary>
        /// Header keys are lowercased before they are compared with this name, so the name must
        /// stay all lowercase or no header would ever match.
        /// </summary>
        private static string XDataDirectRequestKeyName = "x-datadirect-request-key";

        private HttpClient client = new HttpClient();

        public APIUtility(string username, string password)
        {
            // The Basic value is the Base64 of the UTF-8 bytes of "username:password"; for
            // example, "a:b" becomes "YTpi".
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Base64Encode($"{username}:{password}"));
            // All request URLs below are already absolute, but BaseAddress lets a relative
            // location header from the create call resolve against the same host when it is
            // polled.
            client.BaseAddress = new Uri(BaseUrl);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Only HTTP 200 counts as valid credentials; any other status, 401 included, returns
        /// Failed with the response body as Error, and network exceptions from GetAsync propagate
        /// to the caller.
        /// </summary>
        public async Task<APIResponse<bool>> ValidateCredentials()
        {
            var result = await client.GetAsync(CurrenciesUrl);
            if (result.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<bool>
                {
                    Status = ResponseStatus.Success,
                    Response = true
                };
            }

            var statusCode = (int)result.StatusCode;
            // When the header is absent, FirstOrDefault yields a default pair whose Value is null,
            // so the ?. gives null and the log shows an empty key instead of throwing.
            var xDataDirectRequestKey = result.Headers.FirstOrDefault(h => h.Key.ToLowerInvariant() == XDataDirectRequestKeyName).Value?.First();
            QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in validating credentials. Status Code:{statusCode} Result:{await result.Content.ReadAsStringAsync()}. X-DataDirect-Request-Key: {xDataDirectRequestKey}");

            return new APIResponse<bool>
            {
                Status = ResponseStatus.Failed,
                Error = await result.Content.ReadAsStringAsync(),
                Response = false
            };
        }

        /// <summary>
        /// Returns a map from each successful unit's result URL to its tables. A failed create or
        /// status call returns Failed with an empty map, while failed units return Failed together
        /// with the tables of the units that succeeded.
        /// </summary>
        public async Task<APIResponse<Dictionary<string, List<Table>>>> GetData(string calculationPostBody)
        {
            string status = "";
            string locationHeader = "";
            Dictionary<string, List<Table>> tables = new Dictionary<string, List<Table>>();

            var createCalcResult = await CreateCalculation(calculationPostBody);

            // Only 202 Accepted is taken as a created calculation; any other code, even another
            // 2xx, goes to the failure branch.
            if (createCalcResult.StatusCode == System.Net.HttpStatusCode.Accepted)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, $"Calculation created successfully");
                // The first location value is the URL that the polling loop below requests on each
                // pass.
                createCalcResult.Headers.TryGetValues("location", out var location);
                locationHeader = location.FirstOrDefault();
            }
            else
            {
                var xDataDirectRequestKey = createCalcResult.Headers.FirstOrDefault(h => h.Key.ToLowerInvariant() == XDataDirectRequestKeyName).Value?.First();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in creating calculation. Status:{(int)createCalcResult.StatusCode}, X-DataDirect-Request-Key: {xDataDirectRequestKey}, Reason: {await createCalcResult.Content.ReadAsStringAsync()}");
                return new APIResponse<Dictionary<string, List<Table>>>
                {
                    Status = ResponseStatus.Failed,
                    Error = $"Error creating calculation. Key: {xDataDirectRequestKey} Reason:" + await createCalcResult.Content.ReadAsStringAsync(),
                    Response = tables
                };
            }

            // Per-unit failures are collected here, not returned at once, so every unit in the
            // completed batch is still visited and its tables are kept.
            bool hasErrorCalculations = false;
            string calculationErrorMsg = "";
            // The loop keeps polling while no status has been read yet or the service reports
            // Executing or Queued. An unsuccessful status response stops polling as a failure.
            while (string.IsNullOrWhiteSpace(status) || status == "Executing" || status == "Queued")
            {
                var statusResponse = await GetCalculationStatus(locationHeader);
                if (statusResponse.IsSuccessStatusCode)
                {
                    // Deserializing to dynamic yields a JObject, so batchCalculation.status is a
                    // JValue that compares with the string literals below by its text.
                    dynamic batchCalculation = JsonConvert.DeserializeObject<dynamic>(await statusResponse.Content.ReadAsStringAsync());
                    if (batchCalculation.status == "Executing" || batchCalculation.status == "Queued")
                    {
                        status = batchCalculation.status;
                        QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Calculation status: Executing");
                        try
                        {
                            // The wait comes from the first cache-control value: the text after
                            // the first '=' is read as whole seconds, so "max-age=5" sleeps 5000
                            // ms. A value with no '=' or a non-integer part throws and falls into
                            // the catch, which waits 2000 ms.
                            if (statusResponse.Headers.Contains("cache-control"))
                            {
                                int maxAge = int.Parse(statusResponse.Headers.GetValues("cache-control").First().Split('=')[1]);
                                // Thread.Sleep blocks the thread that is running this async method
                                // for the whole wait; it does not yield to the caller.
                                System.Threading.Thread.Sleep(maxAge * 1000);
                            }
                            else {
                                System.Threading.Thread.Sleep(2000);
                            }
                        }
                        catch {
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                    else if (batchCalculation.status == "Completed")
                    {
                        // Setting status to Completed ends the while loop after this pass, so
                        // result tables are fetched only once.
                        status = batchCalculation.status;
                        QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, "Calculation status: Completed");
                        // The status object's top-level properties are walked. Only those whose
                        // name exactly matches a CalculationEngines member (Enum.IsDefined is
                        // case-sensitive) are read as maps of unit id to unit status, so
                        // properties such as status itself are skipped.
                        foreach (var item in batchCalculation)
                        {
                            JProperty property = (JProperty)item;
                            if (Enum.IsDefined(typeof(Models.CalculationEngines), property.Name))
                            {
                                IDictionary<string, CalculationUnitStatus> calculationDict = JsonConvert.DeserializeObject<IDictionary<string, CalculationUnitStatus>>(property.Value.ToString());
                                foreach (KeyValuePair<string, CalculationUnitStatus> calculation in calculationDict)
                                {
                                    if (calculation.Value.Status == "Success")
                                    {
                                        // The logged id is the result URL's last path segment in
                                        // upper case, the same suffix that
                                        // GetTablesFromResultLocation adds to table names.
                                        QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, $"Getting tables from result location for {calculation.Value.Result.Split('/').Last().ToUpper()}");
                                        var resultTables = await GetTablesFromResultLocation(calculation.Value.Result);
                                        // A null result means the result fetch failed; that unit
                                        // is simply left out and does not set
                                        // hasErrorCalculations. Two units with the same Result URL
                                        // would make Add throw ArgumentException.
                                        if (resultTables != null)
                                            tables.Add(calculation.Value.Result, resultTables);
                                    }
                                    else
                                    {
                                        // Any unit status other than "Success" counts as a
                                        // failure, and its key, error and the status response's
                                        // request key are appended to the combined message.
                                        hasErrorCalculations = true;
                                        var xDataDirectRequestKey = statusResponse.Headers.FirstOrDefault(h => h.Key.ToLowerInvariant() == XDataDirectRequestKeyName).Value?.First();
                                        calculationErrorMsg += $"Calculation {calculation.Key} failed.\nError:{calculation.Value.Error}.\nX-DataDirect-Request-Key: {xDataDirectRequestKey}\n\n";
                                        QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Calculation {calculation.Key} failed. Status:{calculation.Value.Status}, Error:{calculation.Value.Error}, X-DataDirect-Request-Key:{xDataDirectRequestKey}");
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any status other than Executing, Queued or Completed stops polling at
                        // once, with an empty Response as a failed create gives.
                        var xDataDirectRequestKey = statusResponse.Headers.FirstOrDefault(h => h.Key.ToLowerInvariant() == XDataDirectRequestKeyName).Value?.First();
                        // This stop is logged at Notice severity, unlike the Error severity used
                        // for HTTP failures.
                        QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, $"Calculation failed to complete. Status: {batchCalculation.status}. X-DataDirect-Request-Key: {xDataDirectRequestKey}");
                        return new APIResponse<Dictionary<string, List<Table>>>
                        {
                            Status = ResponseStatus.Failed,
                            Error = $"Calculation failed to complete. Status: {batchCalculation.status}. X-DataDirect-Request-Key: {xDataDirectRequestKey}",
                            Response = tables
                        };
                    }
                }
                else
                {
                    // An unsuccessful HTTP status while polling ends GetData at once; tables is
                    // still empty here, because it is filled only in the Completed branch, which
                    // also ends the loop.
                    var xDataDirectRequestKey = statusResponse.Headers.FirstOrDefault(h => h.Key.ToLowerInvariant() == XDataDirectRequestKeyName).Value?.First();
                    QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting calculation status. Status:{(int)statusResponse.StatusCode}, X-DataDirect-Request-Key: {xDataDirectRequestKey}, Reason: {await statusResponse.Content.ReadAsStringAsync()}");
                    return new APIResponse<Dictionary<string, List<Table>>>
                    {
                        Status = ResponseStatus.Failed,
                        Error = $"Error getting calculation status. Key: {xDataDirectRequestKey} Reason:" + await statusResponse.Content.ReadAsStringAsync(),
                        Response = tables
                    };
                }
            }

            // Partial success is reported as Failed, but Response still holds the tables from the
            // units that succeeded.
            if (hasErrorCalculations)
            {
                return new APIResponse<Dictionary<string, List<Table>>>
                {
                    Status = ResponseStatus.Failed,
                    Response = tables,
                    Error = calculationErrorMsg
                };
            }

            return new APIResponse<Dictionary<string, List<Table>>>
            {
                Status = ResponseStatus.Success,
                Response = tables
            };
        }

        /// <summary>
        /// The body is sent unchanged as UTF-8 JSON; it is not checked here, so a bad request shows
        /// up only as a non-202 status in GetData.
        /// </summary>
        private async Task<HttpResponseMessage> CreateCalculation(string postbody)
        {
            return await client.PostAsync(CreateCalcUrl, new StringContent(postbody, Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// A relative location resolves against the client's BaseAddress, and an absolute one is
        /// used as it is.
        /// </summary>
        private async Task<HttpResponseMessage> GetCalculationStatus(string url)
        {
            return await client.GetAsync(url);
        }

        /// <summary>
        /// Returns the tables of one calculation unit, or null if the result request fails. The url
        /// must have no query string of its own, because ?format=bison is appended directly.
        /// </summary>
        public async Task<List<Table>> GetTablesFromResultLocation(string url) {
            var id = url.Split('/').Last().ToUpper();
            var resultUrl = $"{url}?format=bison";
            List<Table> tables = new List<Table>();
            var calculationResult = await client.GetAsync(resultUrl);
            if (calculationResult.IsSuccessStatusCode)
            {
                // Only the top-level "tables" entry is used; each of its values becomes one Table,
                // and the dictionary keys are ignored.
                var resultObject = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Table>>>(await calculationResult.Content.ReadAsStringAsync());
                resultObject.TryGetValue("tables", out var tablesDictionaries);

                foreach (var tableDictionary in tablesDictionaries)
                {
                    Table table = tableDictionary.Value;
                    string tableName = table.Definition.Name;
                    // The upper-cased last segment of the URL is appended to each table name, so a
                    // table "Weights" from ".../ab12" becomes "WeightsAB12" and tables from
                    // different units stay distinct.
                    table.Definition.Name = tableName + id;

                    for (int i = 0; i < table.Definition.Columns.Count; i++)
                    {
                        string columnName = table.Definition.Columns[i].Name;
                        // Only line feeds and spaces are removed, so "Total Return" becomes
                        // "TotalReturn", while carriage returns and tabs stay; "A\r\nB" becomes
                        // "A\rB".
                        Regex pattern = new Regex("[\n ]");
                        table.Definition.Columns[i].Name = pattern.Replace(columnName, string.Empty);
                    }
                    
                    tables.Add(table);
                }

                return tables;
            }
            else
            {
                // The failure is logged at Notice severity and null is returned, which GetData
                // skips without marking an error.
                var xDataDirectRequestKey = calculationResult.Headers.FirstOrDefault(h => h.Key.ToLowerInvariant() == XDataDirectRequestKeyName).Value?.First();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Notice, $"Error in getting calculation result. Location:{resultUrl}. X-DataDirect-Request-Key: {xDataDirectRequestKey}");
                return null;
            }
        }

        /// <summary>
        /// The document is escaped into the query string; a 200 response returns the body as an
        /// untyped JToken tree from the non-generic DeserializeObject.
        /// </summary>
        public async Task<APIResponse<object>> GetPAComponents(string document)
        {
            string componentsUrl = BaseUrl + "analytics/lookups/v2/engines/pa/components?document=" + Uri.EscapeDataString(document);
            var componentsResult = await client.GetAsync(componentsUrl);

            if (componentsResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await componentsResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)componentsResult.StatusCode;
                var result = await componentsResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting PA components.Status:{statusCode}, {result}");
                // The failure response carries the raw body as Error and leaves Response null.
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await componentsResult.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// Sends the same request as GetPAComponents to the spar engine's components lookup and
        /// handles the result the same way.
        /// </summary>
        public async Task<APIResponse<object>> GetSPARComponents(string document)
        {
            string componentsUrl = BaseUrl + "analytics/lookups/v2/engines/spar/components?document=" + Uri.EscapeDataString(document);
            var componentsResult = await client.GetAsync(componentsUrl);

            if (componentsResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await componentsResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)componentsResult.StatusCode;
                var result = await componentsResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting SPAR components.Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await componentsResult.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// Sends the same request as GetPAComponents to the vault engine's components lookup and
        /// handles the result the same way.
        /// </summary>
        public async Task<APIResponse<object>> GetVaultComponents(string document)
        {
            string componentsUrl = BaseUrl + "analytics/lookups/v2/engines/vault/components?document=" + Uri.EscapeDataString(document);
            var componentsResult = await client.GetAsync(componentsUrl);

            if (componentsResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await componentsResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)componentsResult.StatusCode;
                var result = await componentsResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting vault components.Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await componentsResult.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// Takes no parameters; a 200 body is returned as an untyped JToken tree, and any other
        /// status returns Failed with the raw body.
        /// </summary>
        public async Task<APIResponse<object>> GetPAFrequencies()
        {
            string frequenciesUrl = BaseUrl + "analytics/lookups/v2/engines/pa/frequencies";
            var frequenciesResult = await client.GetAsync(frequenciesUrl);

            if (frequenciesResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await frequenciesResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)frequenciesResult.StatusCode;
                var result = await frequenciesResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting PA Frequencies.Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await frequenciesResult.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// Sends the same request as GetPAFrequencies to the spar engine's frequencies lookup.
        /// </summary>
        public async Task<APIResponse<object>> GetSPARFrequencies()
        {
            string frequenciesUrl = BaseUrl + "analytics/lookups/v2/engines/spar/frequencies";
            var frequenciesResult = await client.GetAsync(frequenciesUrl);

            if (frequenciesResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await frequenciesResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)frequenciesResult.StatusCode;
                var result = await frequenciesResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting SPAR Frequencies.Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await frequenciesResult.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// Sends the same request as GetPAFrequencies to the vault engine's frequencies lookup.
        /// </summary>
        public async Task<APIResponse<object>> GetVaultFrequencies()
        {
            string frequenciesUrl = BaseUrl + "analytics/lookups/v2/engines/vault/frequencies";
            var frequenciesResult = await client.GetAsync(frequenciesUrl);

            if (frequenciesResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await frequenciesResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)frequenciesResult.StatusCode;
                var result = await frequenciesResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting Vault Frequencies.Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await frequenciesResult.Content.ReadAsStringAsync()
                };
            }
        }

        public async Task<APIResponse<object>> GetPAComponentDetails(string componentId)
        {
            // The componentId is appended to the path without escaping, so it must already be
            // valid as a URL path segment.
            string componentDetailsUrl = BaseUrl + "analytics/lookups/v2/engines/pa/components/" + componentId;
            var componentDetailsResult = await client.GetAsync(componentDetailsUrl);
            if (componentDetailsResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await componentDetailsResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)componentDetailsResult.StatusCode;
                var result = await componentDetailsResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting PA component details.Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await componentDetailsResult.Content.ReadAsStringAsync()
                };
            }
        }

        public async Task<APIResponse<object>> GetVaultComponentDetails(string componentId)
        {
            // As in GetPAComponentDetails, the componentId goes into the path unescaped.
            string componentDetailsUrl = BaseUrl + "analytics/lookups/v2/engines/vault/components/" + componentId;
            var componentDetailsResult = await client.GetAsync(componentDetailsUrl);
            if (componentDetailsResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await componentDetailsResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)componentDetailsResult.StatusCode;
                var result = await componentDetailsResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting Vault component details. Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await componentDetailsResult.Content.ReadAsStringAsync()
                };
            }
        }

        public async Task<APIResponse<object>> GetVaultConfigurations(string account)
        {
            // The account is escaped into the query string, so characters such as '/' or '&' in it
            // are sent as data and not as URL syntax.
            string vaultConfigurationsUrl = BaseUrl + "analytics/lookups/v2/engines/vault/configurations?account=" + Uri.EscapeDataString(account);
            var vaultConfigurationsResult = await client.GetAsync(vaultConfigurationsUrl);
            if (vaultConfigurationsResult.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Success,
                    Response = JsonConvert.DeserializeObject(await vaultConfigurationsResult.Content.ReadAsStringAsync())
                };
            }
            else
            {
                var statusCode = (int)vaultConfigurationsResult.StatusCode;
                var result = await vaultConfigurationsResult.Content.ReadAsStringAsync();
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, $"Error in getting vault configurations. Status:{statusCode}, {result}");
                return new APIResponse<object>
                {
                    Status = ResponseStatus.Failed,
                    Error = await vaultConfigurationsResult.Content.ReadAsStringAsync()
                };
            }
        }

        /// <summary>
        /// Produces the Basic auth token used by the constructor; UTF-8 encoding means non-ASCII
        /// credentials become multi-byte sequences before Base64.
        /// </summary>
        private string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
