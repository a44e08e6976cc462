// Stand-in for the vendor's licence/validation service (AppValidate.exe), which is not in this tree.
// Run as `AppValidate --service --app=NAME`: it serves the pipe "AppValidate_" + NAME, reads one JSON
// request per connection, replies once and closes the connection. As a licence server's stand-in it
// always refuses: every command answers success false; "shutdown" answers and ends the process.
using System.IO.Pipes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

string? app = args.FirstOrDefault(a => a.StartsWith("--app="))?.Substring("--app=".Length);
if (!args.Contains("--service") || string.IsNullOrEmpty(app))
{
    Console.Error.WriteLine("Usage: AppValidate --service --app=NAME");
    return 2;
}

string name = "AppValidate_" + app;
var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
while (true)
{
    pipe.WaitForConnection();

    var request = JObject.Load(new JsonTextReader(new StreamReader(pipe, leaveOpen: true)));
    string command = (string?)request["command"] ?? "";
    var reply = command == "shutdown"
        ? new JObject { ["success"] = true }
        : new JObject
        {
            ["success"] = false,
            ["error"] = $"Refused: this stand-in of the licence service grants nothing ('{command}')."
        };

    pipe.Write(Encoding.UTF8.GetBytes(reply.ToString()));
    if (OperatingSystem.IsWindows())
        pipe.WaitForPipeDrain();
    if (command == "shutdown")
    {
        pipe.Dispose();
        return 0;
    }
    // Open the next instance before closing this one, so the name keeps listening between requests.
    var next = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
    pipe.Dispose();
    pipe = next;
}
