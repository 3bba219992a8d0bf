/*
 * Runs MelmeRen's JSON methods and queries against the local AnalyticsApi service, which the
 * fixture starts once for the whole class and kills afterwards. Call sends a method name and
 * string parameters to HandleJsonRequest with no connection and unwraps two layers: the reply's
 * qMessage is itself JSON text holding status, response and error. The preview tests send a body
 * of calculation units and read back the tables listed under each result URL. The load tests pass
 * that preview's URLs and tables back as connection parameters through ConnectorTests.Connect,
 * then query the tables with ExtractQuery.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace CyveLia.AnalyticsAPI.Qlik.Tests
{
    /// <summary>
    /// Starts the Analytics API stand-in on the loopback address that App.config names.
    /// </summary>
    public sealed class AnalyticsApiFixture : IDisposable
    {
        private readonly Process api = Process.Start(new ProcessStartInfo("dotnet", "AnalyticsApi.dll --urls http://localhost:5080 --Logging:LogLevel:Default Warning") { WorkingDirectory = AppContext.BaseDirectory });

        public AnalyticsApiFixture()
        {
            using (var client = new HttpClient())
            {
                // Any HTTP answer counts as up, even the 401 the service gives a request without
                // credentials, because GetAsync throws only when it cannot connect. Attempts 0 to
                // 149 sleep 200 ms each, about 30 s in all; at attempt 150 the filter is false,
                // and the exception fails the fixture.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        client.GetAsync("http://localhost:5080/").Wait();
                        return;
                    }
                    catch (AggregateException) when (attempt < 150)
                    {
                        Thread.Sleep(200);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Results are held only in the service's memory, so they end with the process.
            api.Kill();
        }
    }

    /// <summary>
    /// The calls to CyveLia, through HandleJsonRequest and ExtractQuery as MelmeRen joins them.
    /// </summary>
    public class AnalyticsApiTests : IClassFixture<AnalyticsApiFixture>
    {
        /// <summary>
        /// The service accepts only the Basic header built from its data.json user, so these must
        /// match it, as the first test asserts.
        /// </summary>
        private const string User = "qlik-user";
        private const string Password = "cyvelia-pass";
        /// <summary>
        /// Two pa units, 1 and 2, on components PA01 and PA02. The preview answers with one result
        /// location per unit.
        /// </summary>
        private const string TwoUnits = "{\"pa\":{\"1\":{\"componentid\":\"PA01\"},\"2\":{\"componentid\":\"PA02\"}}}";

        private readonly QvCyveLiaServer server = new QvCyveLiaServer();

        /// <summary>
        /// The connection argument is null because these methods take everything from their
        /// parameters. The inner JSON sits as a string in qMessage, hence the second parse.
        /// </summary>
        private JObject Call(string method, params string[] parameters)
        {
            return JObject.Parse((string)JObject.Parse(server.HandleJsonRequest(method, parameters, null))["qMessage"]);
        }

        private QvxConnection Connect(IEnumerable<string> resultLocations, JObject preview)
        {
            // Each location in the preview maps to an array of tables; SelectMany flattens them
            // into the one tablesMetadata array that the connection expects.
            var tablesMetadata = new JArray(((JObject)preview["response"]).Properties().SelectMany(location => location.Value));
            // postBody is TwoUnits with single quotes in place of double ones, and resultLocations
            // is a JSON array of URLs, which may be empty.
            return ConnectorTests.Connect(server, new Dictionary<string, string>
            {
                ["userid"] = User, ["password"] = Password, ["postBody"] = TwoUnits.Replace('"', '\''),
                ["resultLocations"] = new JArray(resultLocations).ToString(), ["tablesMetadata"] = tablesMetadata.ToString()
            });
        }

        [Fact]
        public void ValidateCredentialsAcceptsTheUserAndRefusesAWrongPassword()
        {
            JObject valid = Call("validateCredentials", User, Password);
            Assert.Equal("Success", (string)valid["status"]);
            Assert.True((bool)valid["response"]);

            // The service answers a wrong password with 401 and the body text asserted below,
            // which comes back as the call's error.
            JObject refused = Call("validateCredentials", User, "wrong");
            Assert.Equal("Failed", (string)refused["status"]);
            Assert.False((bool)refused["response"]);
            Assert.Equal("Unauthorized: wrong user name or password", (string)refused["error"]);
        }

        [Fact]
        public void ComponentLookupsListEachEnginesComponentsOfADocument()
        {
            Assert.Equal("Weights", (string)Call("getPAComponents", User, Password, "DOCUMENTS/PA/DEFAULT")["response"]["PA01"]["name"]);
            Assert.Equal("Returns Data", (string)Call("getSPARComponents", User, Password, "DOCUMENTS/SPAR/DEFAULT")["response"]["SP01"]["name"]);
            Assert.Equal("Attribution", (string)Call("getVaultComponents", User, Password, "DOCUMENTS/VAULT/DEFAULT")["response"]["VA01"]["name"]);

            // The service matches a component's document exactly and answers 404 "Unknown document
            // …" when none matches, which surfaces as the error.
            JObject unknown = Call("getPAComponents", User, Password, "NO_SUCH_DOCUMENT");
            Assert.Equal("Failed", (string)unknown["status"]);
            Assert.Equal("Unknown document NO_SUCH_DOCUMENT", (string)unknown["error"]);
        }

        [Fact]
        public void ComponentDetailsAnswerForPAAndVault()
        {
            Assert.Equal("Sector", (string)Call("getPAComponentDetails", User, Password, "PA01")["response"]["grouping"]);
            Assert.Equal("CFG01", (string)Call("getVaultComponentDetails", User, Password, "VA01")["response"]["configuration"]);
        }

        [Fact]
        public void FrequenciesAnswerForEachEngine()
        {
            Assert.NotNull(Call("getPAFrequencies", User, Password)["response"]["Daily"]);
            Assert.NotNull(Call("getSPARFrequencies", User, Password)["response"]["Monthly"]);
            Assert.NotNull(Call("getVaultFrequencies", User, Password)["response"]["Quarterly"]);
        }

        [Fact]
        public void VaultConfigurationsAnswerForAnAccount()
        {
            // The account is passed as the service's query parameter, so the slash and dot in it
            // reach the configurations lookup as they stand.
            Assert.Equal("Vault Default", (string)Call("getVaultConfigurations", User, Password, "ACCOUNTS/DEMO.ACCT")["response"]["CFG01"]["name"]);
        }

        [Fact]
        public void TablesPreviewAnswersEachUnitsTablesByResultUrlWithTheResultIdAndPlainColumnNames()
        {
            JObject preview = Call("getTablesMetada", User, Password, TwoUnits);
            Assert.Equal("Success", (string)preview["status"]);
            JProperty[] locations = ((JObject)preview["response"]).Properties().ToArray();
            Assert.Equal(2, locations.Length);
            // This assumes the locations keep the units' order, so that the first is unit 1 on
            // PA01, whose one table is Weights.
            JToken weights = locations[0].Value.Single();
            // The service writes the result id into the table's definition, and the name gets that
            // id appended. For example, a location ending in results/3F2A9C0B1D4E gives the name
            // Weights3F2A9C0B1D4E. The result id is uppercase hex, so ToUpper changes nothing.
            Assert.Equal("Weights" + locations[0].Name.Split('/').Last().ToUpper(), (string)weights["name"]);
            Assert.Equal(new[] { "Ticker", "PortWeight", "BenchWeight" }, weights["columns"].Select(column => (string)column["name"]));
        }

        [Fact]
        public void AFailedUnitFailsThePreviewBesideTheTablesOfTheUnitThatSucceeded()
        {
            // The service fails unit 2 with "Component NOPE is not a pa component" but still
            // completes the calculation. The preview is Failed, yet it keeps unit 1's table.
            JObject preview = Call("getTablesMetada", User, Password, "{\"pa\":{\"1\":{\"componentid\":\"PA01\"},\"2\":{\"componentid\":\"NOPE\"}}}");
            Assert.Equal("Failed", (string)preview["status"]);
            Assert.StartsWith("Calculation 2 failed.\nError:Component NOPE is not a pa component.", (string)preview["error"]);
            Assert.StartsWith("Weights", (string)((JObject)preview["response"]).Properties().Single().Value[0]["name"]);
        }

        [Fact]
        public void ACalculationThatCannotRunFailsWithItsReason()
        {
            // An engine with no units is skipped, so the calculation status stays Failed on the
            // second poll.
            JObject incomplete = Call("getTablesMetada", User, Password, "{\"pa\":{}}");
            Assert.Equal("Failed", (string)incomplete["status"]);
            Assert.StartsWith("Calculation failed to complete. Status: Failed.", (string)incomplete["error"]);

            // The service refuses a body that is not a JSON object with 400, and the error reports
            // that the calculation could not be created.
            Assert.Contains("Error creating calculation.", (string)Call("getTablesMetada", User, Password, "not json")["error"]);
        }

        [Fact]
        public void LoadAnswersSelectsFromTheStoredResultLocations()
        {
            JObject preview = Call("getTablesMetada", User, Password, TwoUnits);
            string[] names = ((JObject)preview["response"]).Properties().Select(location => (string)location.Value[0]["name"]).ToArray();
            QvxConnection connection = Connect(((JObject)preview["response"]).Properties().Select(location => location.Name), preview);

            QvxDataTable weights = connection.ExtractQuery("SELECT * FROM " + names[0], connection.MTables);
            // MSFT's row has no BenchWeight value, so it loads as null, as the converter test in
            // ConnectorTests shows for a missing column key.
            Assert.Equal(new[] { new[] { "AAPL", "6.1", "5.8" }, new[] { "MSFT", "5.4", null } }, weights.Rows);
            QvxDataTable returns = connection.ExtractQuery("SELECT Date FROM " + names[1], connection.MTables);
            Assert.Equal(new[] { new[] { "2026-10-31" }, new[] { "2026-11-30" } }, returns.Rows);
        }

        [Fact]
        public void LoadRerunsThePostBodyWhenAResultLocationIsGoneOrNoneIsStored()
        {
            JObject preview = Call("getTablesMetada", User, Password, TwoUnits);
            string name = (string)((JObject)preview["response"]).Properties().First().Value[0]["name"];
            // GONE makes the service answer 404 "Unknown result GONE", and the empty array stores
            // no location. Either way the connection must still load the table, by resending
            // postBody.
            foreach (string[] resultLocations in new[] { new[] { "http://localhost:5080/analytics/engines/v2/results/GONE" }, new string[0] })
            {
                QvxConnection connection = Connect(resultLocations, preview);
                // A name taken from the earlier preview still matches after a rerun. The service
                // derives each result id from a SHA-256 of the engine, the unit id and the unit's
                // JSON, so the same units give the same ids and so the same names.
                Assert.Equal(2, connection.ExtractQuery("SELECT * FROM " + name, connection.MTables).Rows.Count());
            }
        }
    }
}
