using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading;

/// <summary>The server replacement, started on a free loopback port with a data file; stopped on Dispose.</summary>
public sealed class TestServer : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder log = new StringBuilder();
    public readonly string Url;

    public TestServer(string dataFile, int port = 0)
    {
        if (port == 0) port = FreePort();
        Url = "http://127.0.0.1:" + port;
        var start = new ProcessStartInfo("dotnet", $"\"{Help.Built("stubs/Server", "Server.dll")}\" --port {port} --data \"{dataFile}\"")
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        process = Process.Start(start);
        var ready = new ManualResetEventSlim();
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); if (e.Data?.StartsWith("listening") == true) ready.Set(); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!ready.Wait(30_000)) throw new TimeoutException("server did not start: " + Log);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public string Log { get { lock (log) return log.ToString(); } }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
    }
}

public static class Scenario
{
    public const string Login = "Canvas/SignUp-LightSkin-Popup(Clone)";
    public const string Register = "Canvas/Login-LightSkin-Popup(Clone)";

    /// <summary>Player commands that log in as ann and register the device with code REG.</summary>
    public static readonly string Registration =
        $"until LOGIN\ntype {Login}/Company 42\ntype {Login}/User ann\ntype {Login}/Password pw\nclick {Login}/Login\n" +
        $"until REGISTER DEVICE 15\ntype {Register}/Code REG\nclick {Register}/Register\nuntil present face 30\n";

    /// <summary>
    /// Writes a data file for the server in dir: company 42 (code REG, dealer acme with a logo), users
    /// ann (device and admin rights) and bob (none), jobs 1 Build and 2 Paint, employees 7 Ann Smith
    /// (code 1234, one face: pattern 1) and 9 Bob Jones (code 5678, no face). edit changes it first.
    /// </summary>
    public static string Data(string dir, Action<JsonObject> edit = null)
    {
        Help.SaveJpg(Help.Picture(250, 250, 50, 40, 150, 1), Path.Combine(dir, "ann.jpg"));
        File.WriteAllBytes(Path.Combine(dir, "acme.png"), Help.Picture(64, 32, 0, 0, 0, 1).EncodeToPNG());
        File.WriteAllText(Path.Combine(dir, "TimeClock-1.09.pkg"), "installer");
        var data = (JsonObject)JsonNode.Parse(@"{ ""version"": ""1.08"", ""installer"": ""TimeClock-1.09.pkg"", ""batchSize"": 50,
  ""companies"": [ { ""id"": 42, ""code"": ""REG"", ""dealer"": ""acme"", ""logo"": ""acme.png"",
    ""settings"": { ""face"": 5, ""farn"": 0.5, ""farnHybrid"": 0, ""jobsProject"": 0, ""verify"": 0, ""isNotCompVerify"": 0 },
    ""users"": [ { ""name"": ""ann"", ""password"": ""pw"", ""type"": ""admin"", ""admin"": true, ""permList"": ""FF"" },
               { ""name"": ""bob"", ""password"": ""pw"", ""type"": ""none"" } ],
    ""jobs"": [ { ""id"": 1, ""name"": ""Build"" }, { ""id"": 2, ""name"": ""Paint"" } ],
    ""employees"": [ { ""empId"": 7, ""fullName"": ""Ann Smith"", ""empNumber"": ""E7"", ""empCode"": 1234, ""jobList"": [ 1, 2 ], ""faces"": [ ""ann.jpg"" ] },
                     { ""empId"": 9, ""fullName"": ""Bob Jones"", ""empNumber"": ""E9"", ""empCode"": 5678 } ] } ] }");
        edit?.Invoke(data);
        string file = Path.Combine(dir, "data.json");
        File.WriteAllText(file, data.ToJsonString());
        return file;
    }

    /// <summary>A camera picture of 640 x 480 with a face of pattern seed (none: 0) and that size.</summary>
    public static string Camera(string dir, int seed, int size = 180) =>
        Help.SaveJpg(Help.Picture(640, 480, 250, 120, seed == 0 ? 0 : size, seed), Path.Combine(dir, $"camera-{seed}-{size}.jpg"));

    /// <summary>The device that registered with this server (from its log), for the data file of the next one.</summary>
    public static JsonObject Device(TestServer server)
    {
        string init = server.Log.Split('\n').First(l => l.StartsWith("init "));
        string Field(string name) => init.Split(' ').First(w => w.StartsWith(name + "=")).Substring(name.Length + 1);
        return new JsonObject { ["cpuid"] = Field("cpuid"), ["key"] = Field("key"), ["device"] = 1 };
    }

    public static JsonObject Company(JsonObject data) => (JsonObject)data["companies"][0];

    /// <summary>The Player's settings for the Main scene against the server, with a data folder and a device id of its own.</summary>
    public static (string, string)[] Settings(TestServer server, string data, params (string, string)[] more) =>
        new[] { ("TIMECLOCK_SERVER", server.Url), ("TIMECLOCK_DATA", data), ("TIMECLOCK_DEVICE_ID", "device-" + Path.GetFileName(data)) }.Concat(more).ToArray();

    /// <summary>Runs the Main scene against the server with a data folder and a device id of its own.</summary>
    public static (string output, int code) Run(TestServer server, string data, string commands, params (string, string)[] more) =>
        Help.Player("Main", commands, Settings(server, data, more));
}
