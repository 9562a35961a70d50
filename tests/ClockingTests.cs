/*
 * Drives the Player's Main scene against a test server process with scripted commands, then checks
 * the printed screen lines and the server log. Each test writes a data file with Scenario.Data,
 * which an edit action may change first, and starts a TestServer on that file. It writes camera
 * pictures whose seed picks which face appears, and runs the Registration script before its own
 * steps. The assertions read "clocked <empId> <time> ..." lines from the server log and
 * "Canvas/..." lines from the screen dumps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

public class ClockingTests
{
    /// <summary>
    /// Saves a 250 x 250 picture with pattern seed 2 as bob.jpg and makes it the only face of the
    /// second employee (Bob Jones, empId 9), so camera pictures with seed 2 can match him. It must
    /// run inside the edit action, before Scenario.Data writes the JSON.
    /// </summary>
    private static void GiveBobAFace(string dir, JsonObject data)
    {
        Help.SaveJpg(Help.Picture(250, 250, 50, 40, 150, 2), Path.Combine(dir, "bob.jpg"));
        Scenario.Company(data)["employees"][1]["faces"] = new JsonArray("bob.jpg");
    }

    [Fact]
    public void TouchFreeCaptureClocksTheMatchingEmployee()
    {
        string dir = Help.TempDir();
        using var server = new TestServer(Scenario.Data(dir));
        // Seed 1 is Ann's enrolled pattern, seed 5 matches nobody, and seed 0 draws no square, so
        // that picture holds no face at all.
        string ann = Scenario.Camera(dir, 1), nobody = Scenario.Camera(dir, 5), none = Scenario.Camera(dir, 0);
        // The faceless frames with a 4 second wait split the captures into separate attempts.
        // Ann's second capture must then get "Already processed." rather than a second clock.
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration +
            $"camera {ann}\nuntil Acknowledged! 20\nscreen\ncamera {none}\nwait 4\n" +
            $"camera {nobody}\nuntil You were not recognized by the system. 20\ncamera {none}\nwait 4\n" +
            $"camera {ann}\nuntil Already processed. 20\n");
        Assert.True(code == 0, output);
        Assert.Contains("Canvas/Profile/Name \"Ann Smith\"", output);
        Assert.Contains("Canvas/Profile/Number \"E7\"", output);
        // Exactly one clocked line for empId 7 shows that the repeated capture of Ann was not sent
        // again.
        Assert.Single(server.Log.Split('\n'), l => l.StartsWith("clocked 7 "));
        // The third space-separated field of that log line is the clock time, and the printed
        // ServerData must start with it followed by 42, with the newlines shown escaped.
        string time = server.Log.Split('\n')[Array.FindIndex(server.Log.Split('\n'), l => l.StartsWith("clocked 7 "))].Split(' ')[2];
        Assert.Contains("Canvas/Profile/ServerData \"" + time + "\\n42\\n", output);
    }

    [Fact]
    public void APinLimitsTheSearchToThatEmployee()
    {
        string dir = Help.TempDir();
        // Setting verify to 4 makes the Player ask for a pin first, so the last wait of
        // Registration is swapped for the pin prompt.
        using var server = new TestServer(Scenario.Data(dir, d => Scenario.Company(d)["settings"]["verify"] = 4));
        string ann = Scenario.Camera(dir, 1), none = Scenario.Camera(dir, 0);
        // Number pad buttons, Alpha keys and Keypad keys all enter digits. The first pin, 5678, is
        // Bob's code, so Ann's face is refused. After the prompt returns, 1, 2 and 3 show as
        // "Employee Pin: 123", and Alpha4 completes Ann's code 1234.
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration.Replace("until present face 30", "until Enter your employee pin number. 30") +
            $"click Canvas/NumberPad/Button5\nkey Alpha6\nkey Keypad7\nclick Canvas/NumberPad/Button8\ncamera {ann}\nuntil You were not recognized 20\ncamera {none}\n" +
            "until Enter your employee pin number. 20\nclick Canvas/NumberPad/Button1\nclick Canvas/NumberPad/Button2\nclick Canvas/NumberPad/Button3\n" +
            $"until Employee Pin: 123 5\nkey Alpha4\ncamera {ann}\nuntil Acknowledged! 20\nscreen\n");
        Assert.True(code == 0, output);
        Assert.Contains("Canvas/Profile/Name \"Ann Smith\"", output);
        // A single clocked line of any kind shows that the refused attempt sent nothing.
        Assert.Single(server.Log.Split('\n'), l => l.StartsWith("clocked "));
    }

    [Fact]
    public void AJobCodeIsAskedForAndChecked()
    {
        string dir = Help.TempDir();
        using var server = new TestServer(Scenario.Data(dir, d =>
        {
            GiveBobAFace(dir, d);
            // Every employee gets code 1 and job list [1, 3]. The company only defines jobs 1 and
            // 2, so job 3 is listed for the employee but unknown to the company.
            foreach (JsonNode e in Scenario.Company(d)["employees"].AsArray()) { e["code"] = 1; e["jobList"] = new JsonArray(1, 3); }
        }));
        string ann = Scenario.Camera(dir, 1), bob = Scenario.Camera(dir, 2), none = Scenario.Camera(dir, 0);
        // Shows no face for 5 seconds so the previous clock is over, then Bob's face. It waits for
        // the job prompt, enters entry, and expects shown.
        string Bob(string entry, string shown) =>
            $"camera {none}\nwait 5\ncamera {bob}\nuntil Enter your 1 digit job code. 20\n{entry}until {shown} 20\n";
        // Ann picks job 1 and is acknowledged. Bob tries 2, which is not in his list, then 3,
        // which the company lacks; both must be refused. His last try enters nothing, so it must
        // time out.
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration +
            $"camera {ann}\nuntil Enter your 1 digit job code. 20\nclick Canvas/NumberPad/Button1\nuntil Acknowledged! 20\n" +
            Bob("click Canvas/NumberPad/Button2\n", "Invalid job code.") +
            Bob("click Canvas/NumberPad/Button3\n", "Invalid job code.") +
            Bob("", "Job Code Timeout!"));
        Assert.True(code == 0, output);
        // Ann's clocked line ends with her job, 1.
        Assert.Single(server.Log.Split('\n'), l => l.StartsWith("clocked 7 ") && l.EndsWith(" 1"));
        // Bob's try with job 3 does reach the server as a clock request, but the next assertion
        // shows it was never logged as clocked.
        Assert.Single(server.Log.Split('\n'), l => l.StartsWith("clock ") && l.Contains("empId=9-1") && l.Contains("code=3"));
        Assert.DoesNotContain("clocked 9", server.Log);
    }

    [Fact]
    public void OfflineClocksAreQueuedAndSentWhenTheServerIsBack()
    {
        // data is the Player's own folder; the offline queue is kept there in data/clock.dat.
        string dir = Help.TempDir(), data = Help.TempDir();
        string file = Scenario.Data(dir, d => GiveBobAFace(dir, d));
        string ann = Scenario.Camera(dir, 1), bob = Scenario.Camera(dir, 2), none = Scenario.Camera(dir, 0);
        // This server is not in a using declaration because the test disposes it midway to take
        // the server away.
        var first = new TestServer(file);
        using var player = new PlayerSession("Main", Scenario.Settings(first, data));
        player.SendAndWait(Scenario.Registration);
        // From here on Ann's clock cannot be delivered, so it must be queued in clock.dat.
        first.Dispose();

        string shown = player.SendAndWait($"camera {ann}\nuntil Acknowledged! 20\n");
        Assert.Contains("Canvas/Profile/Name \"Ann Smith\"", shown);
        Assert.True(File.Exists(Path.Combine(data, "data", "clock.dat")));

        // The new server listens on the old port and lists the cpuid and key that the first one
        // logged at init, so the Player's registration still holds.
        using var back = new TestServer(Scenario.Data(dir, d => { GiveBobAFace(dir, d); Scenario.Company(d)["devices"] = new JsonArray(Scenario.Device(first)); }),
            new Uri(first.Url).Port);
        // Bob's clock goes to the new server, and the last 6 second wait leaves time for the
        // queued clock to follow.
        player.SendAndWait($"camera {none}\nwait 4\ncamera {bob}\nuntil Acknowledged! 20\nwait 6\n");
        Assert.Contains("clocked 9 ", back.Log);
        Assert.Contains("clocked 7 ", back.Log);
        // clock.dat is gone once its queue has been sent.
        Assert.False(File.Exists(Path.Combine(data, "data", "clock.dat")));
    }

    [Fact]
    public void TheClockFollowsTheServerAndTheScreenDimsWhenIdle()
    {
        // With amPm set, the clock is printed as "hh:mm:ss tt", which the parse below expects.
        using var server = new TestServer(Scenario.Data(Help.TempDir(), d => Scenario.Company(d)["amPm"] = true));
        using var player = new PlayerSession("Main", Scenario.Settings(server, Help.TempDir()));
        string shown = player.SendAndWait("wait 10\n" + Scenario.Registration + "wait 2\n");
        string time = Regex.Match(shown, "Canvas/ServerTime \"(.*)\"").Groups[1].Value;
        double late = Math.Abs((DateTime.ParseExact(time, "hh:mm:ss tt", CultureInfo.InvariantCulture).TimeOfDay - DateTime.Now.TimeOfDay).TotalSeconds);
        // The wrap at midnight is handled: 23:59:59 against 00:00:01 gives late 86398, and the
        // minimum with 86400 - late is 2.
        Assert.True(Math.Min(late, 86400 - late) < 3, shown);
        Assert.Contains("brightness 1", shown);
        // After 60 idle seconds the screen dims to brightness 0, and any key brings it back to 1.
        Assert.Contains("brightness 0", player.SendAndWait("wait 60\n"));
        Assert.Contains("brightness 1", player.SendAndWait("key Space\n"));
    }

    [Fact]
    public void EscapeWhileClockingAsksForTheAdminLoginThenQuits()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir()));
        // A is the path prefix of the admin login popup's fields.
        const string A = "Canvas/Admin-LightSkin-Popup(Clone)";
        // Ann has admin rights. After her login the Player must quit with exit code 0, and the
        // server log must show action=admin.
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration +
            $"key Escape\nuntil ADMIN LOGIN 5\ntype {A}/User ann\ntype {A}/Password pw\nclick {A}/Login\nwait 5\n");
        Assert.True(code == 0, output);
        Assert.Contains("Application quit", output);
        Assert.Contains("action=admin", server.Log);
    }
}
