/*
 * Checks the parts of MelmeRen that need no Analytics API: starting it under the QlikHost program
 * and alone, the connect dialog string, the data selection methods over a tablesMetadata
 * parameter, the JSON form of errors, and the row converter. Connect opens a connection in the
 * same order as the QVX server's connect, and AnalyticsApiTests reuses it. Run starts a process
 * with redirected streams and returns what it printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QlikView.Qvx.QvxLibrary;
using Xunit;

namespace CyveLia.AnalyticsAPI.Qlik.Tests
{
    /// <summary>
    /// What MelmeRen does without a CyveLia call: start, connect dialog, data selection and errors.
    /// </summary>
    public class ConnectorTests
    {
        /// <summary>
        /// A single-quoted JSON list of two tables, Weights with two fields and Returns with one.
        /// The getTables and getFields answers below echo it as qTables and qFields.
        /// </summary>
        private const string TablesMetadata = "[{'name':'Weights','columns':[{'name':'Ticker'},{'name':'Weight'}]},{'name':'Returns','columns':[{'name':'Date'}]}]";

        private readonly QvCyveLiaServer server = new QvCyveLiaServer();

        /// <summary>
        /// Opens a connection as the QVX server does on the host's connect.
        /// </summary>
        internal static QvxConnection Connect(QvxServer server, Dictionary<string, string> parameters)
        {
            QvxConnection connection = server.CreateConnection();
            // MParameters must be set before Init, which reads them.
            connection.MParameters = parameters;
            connection.Init();
            return connection;
        }

        private static string Run(string fileName, string arguments, string input, out string error)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(startInfo))
            {
                // Closing standard input ends the child's input; QlikHost then sends terminate and
                // waits for the connector to exit.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Standard error is read in the background while standard output is read to the
                // end, so a full error pipe cannot stall the child. The assertion fails the test
                // if the child has not exited within 30 s.
                var errorTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                error = errorTask.Result;
                return output;
            }
        }

        [Fact]
        public void StartServesTheHostUntilTerminateAndAloneRunsStandalone()
        {
            // QlikHost starts ./MelmeRen with "QlikHost" and a pipe name, then sends the one JSON
            // getDatabases line. The reply has no error, qRows or qMessage, so QlikHost prints the
            // whole JSON, which is asserted here.
            string output = Run("dotnet", "QlikHost.dll ./MelmeRen", "JSON getDatabases []\n", out _);
            Assert.Contains("{\"qDatabases\":[{\"qName\":\"CyveLia\"}]}", output);

            // Started with no arguments, MelmeRen reports on standard error that it is running
            // standalone.
            Run("./MelmeRen", "", "", out string error);
            Assert.Contains("Running standalone", error);
        }

        [Fact]
        public void ConnectDialogGetsTheConnectionStringNamingMelmeRen()
        {
            Assert.Equal("CUSTOM CONNECT TO \"Provider=MelmeRen.exe;\"", server.CreateConnectionString());
        }

        [Fact]
        public void DataSelectionListsTheDatabaseAndTheDeclaredTablesAndFields()
        {
            QvxConnection connection = Connect(server, new Dictionary<string, string> { ["tablesMetadata"] = TablesMetadata });
            Assert.Equal("{\"qDatabases\":[{\"qName\":\"CyveLia\"}]}", server.HandleJsonRequest("getDatabases", new string[0], connection));
            // The parameters are the database name, an empty second value and, for getFields, the
            // table name.
            Assert.Equal("{\"qTables\":[{\"qName\":\"Weights\",\"qFields\":[{\"qName\":\"Ticker\"},{\"qName\":\"Weight\"}]},{\"qName\":\"Returns\",\"qFields\":[{\"qName\":\"Date\"}]}]}",
                server.HandleJsonRequest("getTables", new[] { "CyveLia", "" }, connection));
            Assert.Equal("{\"qFields\":[{\"qName\":\"Date\"}]}", server.HandleJsonRequest("getFields", new[] { "CyveLia", "", "Returns" }, connection));
        }

        [Fact]
        public void GetFieldsIsEmptyForAnUnknownTableAndFailsWithoutTablesMetadata()
        {
            QvxConnection connection = Connect(server, new Dictionary<string, string> { ["tablesMetadata"] = TablesMetadata });
            // A table name that is not in tablesMetadata gives an empty field list rather than an
            // error.
            Assert.Equal("{\"qFields\":[]}", server.HandleJsonRequest("getFields", new[] { "CyveLia", "", "Nothing" }, connection));

            // A connection opened without tablesMetadata makes getFields answer with status Failed
            // inside qMessage.
            string reply = server.HandleJsonRequest("getFields", new[] { "CyveLia", "", "Returns" }, Connect(server, new Dictionary<string, string>()));
            Assert.Equal("Failed", (string)JObject.Parse((string)JObject.Parse(reply)["qMessage"])["status"]);
        }

        [Fact]
        public void UnknownMethodAndFailingCallAnswerInJson()
        {
            // An unknown method gives a plain qMessage text, not the nested status JSON.
            Assert.Equal("{\"qMessage\":\"Unknown command\"}", server.HandleJsonRequest("nosuchmethod", new string[0], null));

            // With an empty parameter array, indexing the first parameter throws. The reply
            // carries that exception's message as the error in the nested form, so the failure
            // does not escape.
            JObject failed = JObject.Parse((string)JObject.Parse(server.HandleJsonRequest("getPAComponents", new string[0], null))["qMessage"]);
            Assert.Equal("Failed", (string)failed["status"]);
            Assert.Equal("Index was outside the bounds of the array.", (string)failed["error"]);
        }

        [Fact]
        public void ConverterLoadsANullForAMissingColumnKeyAndEveryRowBesideAnExtraKey()
        {
            // Each data row maps a column's index, as a string, to its value. Row 0 lacks "1", row
            // 1 has an extra "3", and row 2 has only "0". All three rows load, B is null in row 0,
            // and the extra key adds no column.
            var table = JsonConvert.DeserializeObject<Table>("{'definition':{'name':'T','columns':[{'name':'A'},{'name':'B'},{'name':'C'}]},'datarows':[{'0':'a','2':'c'},{'0':'d','1':'e','2':'f','3':'x'},{'0':'g'}]}");
            QvxTable qvxTable = BisonToQlikConverter.Convert(table);
            QvxDataRow[] rows = qvxTable.GetRows().ToArray();
            Assert.Equal(3, rows.Length);
            Assert.Equal(new[] { "a", null, "c" }, qvxTable.Fields.Select(field => rows[0][field]));
        }
    }
}
