// Stand-in for the Qlik host: starts the connector given as the first argument with a parent
// string and a named pipe's name, sends it the script read on standard input, one statement a
// line, prints each reply, then sends terminate and waits for the connector to end.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json.Nodes;

string pipeName = "QlikHost" + Environment.ProcessId;
using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut);
using Process connector = Process.Start(args[0], new[] { "QlikHost", pipeName });
pipe.WaitForConnection();
var reader = new StreamReader(pipe);
var writer = new StreamWriter(pipe) { AutoFlush = true };

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim().TrimEnd(';');
    var request = new JsonObject();
    if (line.StartsWith("CUSTOM CONNECT TO", StringComparison.OrdinalIgnoreCase))
    {
        request["command"] = "connect";
        request["connectionString"] = line.Substring(line.IndexOf('"') + 1, line.LastIndexOf('"') - line.IndexOf('"') - 1);
    }
    else if (line.StartsWith("SQL ", StringComparison.OrdinalIgnoreCase))
    {
        request["command"] = "execute";
        request["query"] = line.Substring(4);
    }
    else if (line.StartsWith("JSON ", StringComparison.OrdinalIgnoreCase))
    {
        string[] parts = line.Split(' ', 3);
        request["command"] = "json";
        request["method"] = parts[1];
        request["parameters"] = JsonNode.Parse(parts.Length > 2 ? parts[2] : "[]");
    }
    else if (line.Equals("EDITCONNECT", StringComparison.OrdinalIgnoreCase))
    {
        request["command"] = "editConnect";
    }
    else
    {
        continue;
    }
    writer.WriteLine(request.ToJsonString());
    JsonObject reply = JsonNode.Parse(reader.ReadLine()).AsObject();

    Console.WriteLine("> " + line);
    if (reply["error"] != null)
    {
        Console.WriteLine("Error: " + reply["error"]);
    }
    else if (reply["qRows"] != null)
    {
        Console.WriteLine(reply["qName"]);
        Console.WriteLine(string.Join('\t', reply["qFields"].AsArray().Select(f => f["qName"])));
        foreach (JsonNode row in reply["qRows"].AsArray())
        {
            Console.WriteLine(string.Join('\t', row.AsArray()));
        }
    }
    else
    {
        Console.WriteLine(reply["qMessage"]?.ToString() ?? reply.ToJsonString());
    }
}
writer.WriteLine("{\"command\":\"terminate\"}");
connector.WaitForExit();
