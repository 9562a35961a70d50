// Replacement for the company's time-clock server: a small HTTP server on 127.0.0.1 that answers
// what urlMessages and urlHandler ask, from a JSON data file, keeping its state while it runs.
//   dotnet run --project stubs/Server -- --port N --data <file.json>
// The data file (pictures and the installer by paths relative to it):
//   { "version": "1.08", "installer": "file", "batchSize": 50,
//     "companies": [ { "id": 42, "code": "REG", "dealer": "acme", "logo": "acme.png", "amPm": false,
//       "settings": { "face": 5, "farn": 0.5, "farnHybrid": 0, "jobsProject": 0, "verify": 0, "isNotCompVerify": 0 },
//       "users": [ { "name": "ann", "password": "pw", "type": "admin", "admin": true, "permList": "FF" } ],
//       "jobs": [ { "id": 1, "name": "Build" } ],
//       "employees": [ { "empId": 7, "fullName": "Ann", "empNumber": "E7", "empCode": 1234, "code": 0,
//                        "jobList": [ 1 ], "faces": [ "ann.jpg" ] } ],
//       "devices": [ { "cpuid": "123", "key": "REG-...", "device": 1 } ] } ] }
// A user's type is "admin" or "both" for device rights, anything else for none. A job code is valid
// when it is one of the company's jobs and, without a jobs project, in the employee's job list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class Server
{
    private const uint RegKeyMismatch = 0x80000008, PassInvalid = 0x80000002, PassNoAuth = 0x8000000A,
        UserNotFound = 0x8000FFFF, StampTooFast = 0x80010000, WrongCode = 0x80010001;

    private class Employee
    {
        public int empId, empCode, code;
        public uint time = 1;
        public string fullName = "", empNumber = "";
        public List<int> jobList = new List<int>();
        public List<string> faces = new List<string>();
        public DateTime lastClock = DateTime.MinValue;
    }

    private class Device { public string cpuid, key; public int device; }

    private class Company
    {
        public int id, checksum = 1;
        public string code, dealer, logo;
        public bool amPm;
        public JsonObject settings, users;
        public List<(int id, string name)> jobs;
        public Dictionary<int, Employee> employees;
        public List<Device> devices;
    }

    private static readonly Dictionary<int, Company> companies = new Dictionary<int, Company>();
    private static string dataDir, version, installer;
    private static int batchSize;
    private static uint stamp = 100;

    public static void Main(string[] args)
    {
        string port = args[Array.IndexOf(args, "--port") + 1], file = args[Array.IndexOf(args, "--data") + 1];
        dataDir = Path.GetDirectoryName(Path.GetFullPath(file));
        JsonNode data = JsonNode.Parse(File.ReadAllText(file));
        version = (string)data["version"] ?? "0";
        installer = (string)data["installer"];
        batchSize = (int?)data["batchSize"] ?? 50;
        foreach (JsonNode c in data["companies"].AsArray())
            companies[(int)c["id"]] = new Company
            {
                id = (int)c["id"], code = (string)c["code"], dealer = (string)c["dealer"] ?? "", logo = (string)c["logo"],
                amPm = (bool?)c["amPm"] ?? false,
                settings = c["settings"]?.AsObject() ?? new JsonObject(),
                users = new JsonObject((c["users"]?.AsArray() ?? new JsonArray()).Select(u => KeyValuePair.Create((string)u["name"], u.DeepClone()))),
                jobs = (c["jobs"]?.AsArray() ?? new JsonArray()).Select(j => ((int)j["id"], (string)j["name"])).ToList(),
                employees = (c["employees"]?.AsArray() ?? new JsonArray()).Select(e => new Employee
                {
                    empId = (int)e["empId"], fullName = (string)e["fullName"] ?? "", empNumber = (string)e["empNumber"] ?? "",
                    empCode = (int?)e["empCode"] ?? 0, code = (int?)e["code"] ?? 0,
                    jobList = (e["jobList"]?.AsArray() ?? new JsonArray()).Select(j => (int)j).ToList(),
                    faces = (e["faces"]?.AsArray() ?? new JsonArray()).Select(f => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dataDir, (string)f)))).ToList(),
                }).ToDictionary(e => e.empId),
                devices = (c["devices"]?.AsArray() ?? new JsonArray()).Select(d => new Device { cpuid = (string)d["cpuid"], key = (string)d["key"], device = (int)d["device"] }).ToList(),
            };

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"listening on http://127.0.0.1:{port}");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            try { Answer(ctx, port); }
            catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
            ctx.Response.Close();
        }
    }

    private static void Answer(HttpListenerContext ctx, string port)
    {
        string path = ctx.Request.Url.AbsolutePath;
        if (ctx.Request.HttpMethod == "GET")
        {
            string name = path == "/www" ? Path.GetFileName(ctx.Request.QueryString["www"] ?? "") : Uri.UnescapeDataString(path.TrimStart('/'));
            Company owner = companies.Values.FirstOrDefault(c => c.dealer + ".png" == name && c.logo != null);
            string file = owner != null ? owner.logo : name == installer ? installer : null;
            Console.WriteLine("GET " + ctx.Request.Url.PathAndQuery + (file == null ? " -> 404" : ""));
            if (file == null) { ctx.Response.StatusCode = 404; return; }
            byte[] bytes = File.ReadAllBytes(Path.Combine(dataDir, file));
            ctx.Response.OutputStream.Write(bytes);
            return;
        }
        if (path != "/bio/face") { Console.WriteLine("POST " + path + " -> 404"); ctx.Response.StatusCode = 404; return; }
        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
        Dictionary<string, string> form = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.Length > 1 ? p[1] : ""));
        string Field(string key) => form.TryGetValue(key, out string v) ? v : "";
        Console.WriteLine(Field("action") + " " + string.Join(" ", form.Where(f => f.Value.Length < 80).Select(f => f.Key + "=" + f.Value)));
        string answer = Handle(Field, $"http://127.0.0.1:{port}/");
        Console.WriteLine(" -> " + (answer.Length > 300 ? answer.Substring(0, 300) + "..." : answer));
        byte[] data = Encoding.UTF8.GetBytes(answer);
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(data);
    }

    private static string Status(uint status) => "{\"status\":" + status + "}";

    private static string Handle(Func<string, string> field, string address)
    {
        string action = field("action"), cpuid = field("cpuid");
        companies.TryGetValue(int.TryParse(field("company"), out int cid) ? cid : -1, out Company company);

        if (action == "login")
        {
            JsonNode user = User(company, field);
            if (user == null) return Status(PassInvalid);
            string type = (string)user["type"];
            if (type != "admin" && type != "both") return Status(PassNoAuth);
            var answer = new JsonObject { ["status"] = 1, ["type"] = type, ["company"] = company.id };
            Device known = company.devices.FirstOrDefault(d => d.cpuid == cpuid);
            if (known != null) { answer["key"] = known.key; answer["device"] = known.device; answer["dealerName"] = company.dealer; }
            return answer.ToJsonString();
        }
        if (action == "init")
        {
            string key = field("key");
            if (company == null || key.Split('-')[0] != company.code) return Status(RegKeyMismatch);
            company.devices.RemoveAll(d => d.cpuid == cpuid);
            var device = new Device { cpuid = cpuid, key = key, device = companies.Values.Sum(c => c.devices.Count) + 1 };
            company.devices.Add(device);
            return new JsonObject { ["status"] = 1, ["key"] = device.key, ["device"] = device.device, ["dealerName"] = company.dealer }.ToJsonString();
        }

        if (company == null || !company.devices.Any(d => d.cpuid == cpuid && d.key == field("key"))) return Status(RegKeyMismatch);
        switch (action)
        {
            case "validate":
                return Status(1);
            case "load":
                return Load(company, field);
            case "jobs":
                var list = new JsonArray();
                foreach (var (id, name) in company.jobs) { list.Add(id); list.Add(name); }
                return new JsonObject { ["status"] = 1, ["maxCount"] = company.jobs.Count, ["jobCount"] = company.jobs.Count, ["list"] = list }.ToJsonString();
            case "clock":
                return Clock(company, field);
            case "save":
                if (!company.employees.TryGetValue(int.Parse(field("empId")), out Employee emp)) return Status(UserNotFound);
                uint status = field("checksum") == company.checksum.ToString() ? 1u : 3u;
                int start = int.Parse(field("faceStart")), count = int.Parse(field("faceCount"));
                for (int i = start; i < start + count; i++)
                {
                    while (emp.faces.Count < i) emp.faces.Add(null);
                    emp.faces[i - 1] = field("face" + i);
                }
                emp.faces.RemoveAll(f => string.IsNullOrEmpty(f));
                emp.time = ++stamp;
                company.checksum++;
                return new JsonObject { ["status"] = status, ["time"] = emp.time, ["code"] = emp.code, ["face"] = emp.faces.Count, ["checksum"] = company.checksum }.ToJsonString();
            case "admin":
                JsonNode user = User(company, field);
                if (user == null) return Status(PassInvalid);
                if (!((bool?)user["admin"] ?? false)) return Status(PassNoAuth);
                return new JsonObject { ["status"] = 1, ["permList"] = (string)user["permList"] ?? "" }.ToJsonString();
            case "updateApp":
                return new JsonObject { ["status"] = 1, ["dounloadFace"] = new JsonObject { ["urlMac"] = address + installer } }.ToJsonString();
        }
        return Status(0x80000000);
    }

    /// <summary>The company's user named in the request, when the password is right; otherwise null.</summary>
    private static JsonNode User(Company company, Func<string, string> field)
    {
        JsonNode user = company?.users[Decode(field("username"))];
        return user != null && (string)user["password"] == Decode(field("password")) ? user : null;
    }

    private static string Decode(string base64)
    {
        try { return Encoding.ASCII.GetString(Convert.FromBase64String(base64)); }
        catch (FormatException) { return ""; }
    }

    private static int LocalTime(Company company)
    {
        int seconds = (int)DateTime.Now.TimeOfDay.TotalSeconds;
        return company.amPm ? -seconds : seconds;
    }

    /// <summary>The compact answer that LoadDBAsync reads by hand: empArray last, faceimage last in an employee.</summary>
    private static string Load(Company company, Func<string, string> field)
    {
        var have = new Dictionary<int, (uint time, int faces)>();
        int.TryParse(field("empCount"), out int n);
        for (int i = 0; i < n; i++)
        {
            string[] p = field("EmpL" + i).Split('|');
            have[int.Parse(p[1])] = (uint.Parse(p[0]), int.Parse(p[2]));
        }
        var changes = new List<string>();
        foreach (Employee e in company.employees.Values.Where(e => !have.TryGetValue(e.empId, out var h) || h.time != e.time))
        {
            var sb = new StringBuilder();
            sb.Append("{\"time\":").Append(e.time).Append(",\"empId\":").Append(e.empId).Append(",\"code\":").Append(e.code)
              .Append(",\"face\":").Append(e.faces.Count).Append(",\"fullName\":").Append(JsonSerializer.Serialize(e.fullName))
              .Append(",\"empNumber\":").Append(JsonSerializer.Serialize(e.empNumber)).Append(",\"empCode\":").Append(e.empCode)
              .Append(",\"jobListCount\":").Append(e.jobList.Count).Append(",\"jobList\":[").Append(string.Join(",", e.jobList)).Append(']');
            if (e.faces.Count > 0)
                sb.Append(",\"faceimage\":{").Append(string.Join(",", e.faces.Select((f, i) => "\"" + (i + 1) + "\":\"" + f + "\""))).Append('}');
            changes.Add(sb.Append('}').ToString());
        }
        foreach (var (id, h) in have.Where(h => !company.employees.ContainsKey(h.Key)))
            changes.Add("{\"time\":" + -Math.Max(h.faces, 1) + ",\"empId\":" + id + "}");

        uint status = changes.Count > batchSize ? 4u
            : double.Parse(field("version"), CultureInfo.InvariantCulture) < double.Parse(version, CultureInfo.InvariantCulture) ? 5u : 1u;
        List<string> batch = changes.Take(batchSize).ToList();
        JsonObject s = company.settings;
        var json = new StringBuilder("{\"status\":" + status);
        foreach (string key in new[] { "face", "farn", "farnHybrid", "jobsProject", "verify", "isNotCompVerify" })
            json.Append(",\"").Append(key).Append("\":").Append(s[key]?.ToJsonString() ?? "0");
        json.Append(",\"checksum\":").Append(company.checksum).Append(",\"localTime\":").Append(LocalTime(company))
            .Append(",\"empCount\":").Append(batch.Count);
        if (batch.Count > 0) json.Append(",\"empArray\":[").Append(string.Join(",", batch)).Append(']');
        return json.Append('}').ToString();
    }

    private static string Clock(Company company, Func<string, string> field)
    {
        string[] who = field("empId").Split(',');
        string[] idFace = who[0].Split('-');
        if (!company.employees.TryGetValue(int.TryParse(idFace[0], out int id) ? id : -1, out Employee emp)) return Status(UserNotFound);
        DateTime when = DateTime.Now.AddSeconds(who.Length > 1 ? -int.Parse(who[1]) : 0);
        if (Math.Abs((when - emp.lastClock).TotalSeconds) < 60) return Status(StampTooFast);
        string code = field("code");
        if (code != "")
        {
            bool jobsProject = ((int?)company.settings["jobsProject"] ?? 0) == 1;
            if (!int.TryParse(code, out int c) || !company.jobs.Any(j => j.id == c) || !(jobsProject || emp.jobList.Contains(c))) return Status(WrongCode);
        }
        emp.lastClock = when;
        Console.WriteLine($"clocked {emp.empId} {when:HH:mm:ss} {code}");
        uint status = field("checksum") == company.checksum.ToString() ? 1u : 3u;
        return new JsonObject { ["status"] = status, ["time"] = when.ToString("HH:mm:ss"), ["localTime"] = LocalTime(company) }.ToJsonString();
    }
}
