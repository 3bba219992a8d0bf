// Stand-in for the server and data-contract types of Qlik's QVX SDK library (QvxLibrary.dll),
// holding only the members that MelmeRen calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QlikView.Qvx.QvxLibrary
{
    public abstract class QvxServer
    {
        public abstract QvxConnection CreateConnection();

        public abstract string CreateConnectionString();

        public abstract string HandleJsonRequest(string method, string[] userParameters, QvxConnection connection);

        public string ToJson(QvDataContractResponse response)
        {
            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Serves the host's named pipe, one JSON request a line, each answered by one JSON line,
        /// until the host sends terminate or closes the pipe.
        /// </summary>
        public void Run(string parent, string pipeName)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(10000);
                var reader = new StreamReader(pipe);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                QvxConnection connection = null;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string reply;
                    try
                    {
                        JObject request = JObject.Parse(line);
                        string command = (string)request["command"];
                        if (command == "terminate")
                        {
                            return;
                        }
                        switch (command)
                        {
                            case "connect":
                                connection = CreateConnection();
                                connection.MParameters = ParseConnectionString((string)request["connectionString"]);
                                connection.Init();
                                reply = ToJson(new Info { qMessage = "Connected" });
                                break;
                            case "editConnect":
                                reply = ToJson(new Info { qMessage = CreateConnectionString() });
                                break;
                            case "json":
                                reply = HandleJsonRequest((string)request["method"], request["parameters"].ToObject<string[]>(), connection);
                                break;
                            case "execute":
                                reply = JsonConvert.SerializeObject(connection.ExtractQuery((string)request["query"], connection.MTables));
                                break;
                            default:
                                throw new ArgumentException("Unknown request: " + command);
                        }
                    }
                    catch (Exception exception)
                    {
                        QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Error, exception.ToString());
                        reply = JsonConvert.SerializeObject(new { error = exception.Message });
                    }
                    writer.WriteLine(reply);
                }
            }
        }

        private static Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            return connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1] : "");
        }
    }

    public class QvDataContractResponse
    {
    }

    public class Info : QvDataContractResponse
    {
        public string qMessage { get; set; }
    }

    public class Database
    {
        public string qName { get; set; }
    }

    public class QvDataContractDatabaseListResponse : QvDataContractResponse
    {
        public Database[] qDatabases { get; set; }
    }

    public class QvDataContractTableListResponse : QvDataContractResponse
    {
        public List<QvxTable> qTables { get; set; }
    }

    public class QvDataContractFieldListResponse : QvDataContractResponse
    {
        public QvxField[] qFields { get; set; }
    }
}
