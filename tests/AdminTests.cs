using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.Json.Nodes;
using Xunit;

public class AdminTests
{
    /// <summary>
    /// Each popup is a copy made by Instantiate, which names it after its source with "(Clone)"
    /// added, so its path ends that way.
    /// </summary>
    private const string Popup = "Canvas/Admin-LightSkin-Popup(Clone)";
    private const string List = "Canvas/Chat-Friends-LightSkin-Popup(Clone)";
    private static readonly string[] Guidance =
    {
        "Enroll: Come close and look straight at camera.", "Turn your head slightly up and hold.", "Turn your head slightly left and hold.",
        "Turn your head slightly down and hold.", "Finally, turn your head slightly right and hold.",
    };

    /// <summary>
    /// Only the right password "pw" waits for the admin screen; with any other password the caller
    /// must wait for whatever follows.
    /// </summary>
    private static string Admin(string password = "pw") =>
        $"click Canvas/AdminButton\nuntil ADMIN LOGIN 5\ntype {Popup}/User ann\ntype {Popup}/Password {password}\nclick {Popup}/Login\n" +
        (password == "pw" ? "until - ADMIN MODE - 15\n" : "");

    /// <summary>
    /// This reads a file the player keeps under data/data in the given folder, and T must be the
    /// type that was serialized there.
    /// </summary>
    private static T Saved<T>(string data, string file)
    {
        using FileStream fs = File.OpenRead(Path.Combine(data, "data", file));
        return (T)new BinaryFormatter().Deserialize(fs);
    }

    /// <summary>Five captures of the face in picture face, each after the camera saw no face, and the guidance after each.</summary>
    private static string Captures(string face, string none, string last) =>
        string.Concat(Enumerable.Range(1, 5).Select(i =>
            $"camera {none}\nwait 1.5\ncamera {face}\nuntil {(i < 5 ? Guidance[i] : last)} 20\n"));

    [Fact]
    public void AdminLoginShowsThePanelAndTheTestSendsNothing()
    {
        string dir = Help.TempDir();
        using var server = new TestServer(Scenario.Data(dir));
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration + Admin("bad") +
            "until Invalid Access 15\nclick Canvas/InfoPanel(Clone)/Message/OK\nuntil present face 10\n" + Admin() + "screen\n" +
            $"click Canvas/AdminPanel/Test\ncamera {Scenario.Camera(dir, 1)}\nuntil - ADMIN TEST RESULT - 20\nuntil Acknowledged! 5\n");
        Assert.True(code == 0, output);
        foreach (string shown in new[] { "Test", "Enroll", "ReEnroll", "UpdateDatabase", "Close", "Quit", "CaptureMode/Text \"Touch Free Mode\"" })
            Assert.Contains("Canvas/AdminPanel/" + shown, output);
        // A screen line puts a space after the path, so only these objects themselves are matched,
        // not names that merely begin the same way.
        foreach (string hidden in new[] { "ClockData", "Job", "Button_Camera_Switch" })
            Assert.DoesNotContain("Canvas/AdminPanel/" + hidden + " ", output);
        Assert.DoesNotContain("action=clock", server.Log);
    }

    [Fact]
    public void EnrollingSavesTheFacesAndTheEmployeeIsRecognised()
    {
        string dir = Help.TempDir(), data = Help.TempDir();
        using var server = new TestServer(Scenario.Data(dir));
        string bob = Scenario.Camera(dir, 2), none = Scenario.Camera(dir, 0);
        var (output, code) = Scenario.Run(server, data, Scenario.Registration + Admin() +
            $"click Canvas/AdminPanel/Enroll\nuntil Bob Jones 5\nscreen\nclick {List}/List/Bob Jones\n" +
            $"camera {Scenario.Camera(dir, 2, 120)}\nuntil Too Far 20\ncamera {Scenario.Camera(dir, 2, 240)}\nuntil Too close 20\n" +
            Captures(bob, none, "Do you wish to save this enrollment?") +
            "click Canvas/Warning-LightSkin-Popup(Clone)/Save\nuntil - ADMIN MODE - 20\nwait 1\n" +
            $"click Canvas/AdminPanel/Close\ncamera {none}\nuntil present face 10\ncamera {bob}\nuntil Acknowledged! 20\nscreen\n");
        Assert.True(code == 0, output);
        // The output between the first and second screen dumps must never show Ann Smith as a
        // text.
        Assert.DoesNotContain("Ann Smith\"", output.Split("--- screen ---")[1]);
        for (int i = 1; i <= 5; i++)
        {
            // Each of the five captures leaves a picture and an xml file, named after employee id
            // 9 and the capture number 1 to 5.
            Assert.True(File.Exists(Path.Combine(data, "images", $"9-{i}.jpg")));
            Assert.True(File.Exists(Path.Combine(data, "images", $"9-{i}.xml")));
        }
        Assert.Contains("action=save", server.Log);
        Assert.Contains("clocked 9 ", server.Log);
        Assert.Contains("Canvas/Profile/Name \"Bob Jones\"", output);
    }

    [Fact]
    public void CancellingAReEnrollmentReturnsToAdminMode()
    {
        string dir = Help.TempDir();
        using var server = new TestServer(Scenario.Data(dir));
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration + Admin() +
            $"click Canvas/AdminPanel/ReEnroll\nuntil Ann Smith 5\nscreen\nclick {List}/List/Ann Smith\n" +
            Captures(Scenario.Camera(dir, 1), Scenario.Camera(dir, 0), "Do you wish to re-save with this enrollment?") +
            "click Canvas/Warning-LightSkin-Popup(Clone)/Cancel\nuntil - ADMIN MODE - 10\n");
        Assert.True(code == 0, output);
        Assert.DoesNotContain("Bob Jones", output);
        Assert.DoesNotContain("action=save", server.Log);
    }

    [Fact]
    public void TheQueueIsUploadedAndTheDatabaseUpdatedFromTheAdminPanel()
    {
        string dir = Help.TempDir(), data = Help.TempDir();
        var first = new TestServer(Scenario.Data(dir));
        using var player = new PlayerSession("Main", Scenario.Settings(first, data));
        player.SendAndWait(Scenario.Registration);
        // With the first server gone, the clock cannot be sent and stays queued in clock.dat.
        // ClockData later uploads it and removes the file.
        first.Dispose();
        player.SendAndWait($"camera {Scenario.Camera(dir, 1)}\nuntil Acknowledged! 20\ncamera {Scenario.Camera(dir, 0)}\nwait 4\n");

        using var back = new TestServer(Scenario.Data(dir, d =>
        {
            Scenario.Company(d)["devices"] = new JsonArray(Scenario.Device(first));
            Scenario.Company(d)["employees"].AsArray().Add(new JsonObject { ["empId"] = 11, ["fullName"] = "Cid Moss" });
        }), new Uri(first.Url).Port);
        string shown = player.SendAndWait(Admin());
        Assert.Contains("Canvas/AdminPanel/ClockData", shown);
        player.SendAndWait("click Canvas/AdminPanel/ClockData\nwait 5\n");
        Assert.Contains("clocked 7 ", back.Log);
        Assert.False(File.Exists(Path.Combine(data, "data", "clock.dat")));

        player.SendAndWait(Admin() + "click Canvas/AdminPanel/UpdateDatabase\nwait 3\nuntil - ADMIN MODE - 10\n");
        Assert.Contains(11, Saved<List<GlobalVars.EmployeeDataBase>>(data, "employ.dat").Select(e => e.empId));

        back.Dispose();
        shown = player.SendAndWait("click Canvas/AdminPanel/UpdateDatabase\nuntil Network Error 20\n");
        Assert.DoesNotContain("until:", shown);
        Assert.Contains("- ADMIN MODE -", shown);
    }

    [Fact]
    public void CameraFlipsAndCaptureModeAreKeptAcrossARestart()
    {
        string dir = Help.TempDir(), data = Help.TempDir();
        using var server = new TestServer(Scenario.Data(dir));
        string none = Scenario.Camera(dir, 0), ann = Scenario.Camera(dir, 1);
        var (output, code) = Scenario.Run(server, data, $"camera 0 {none}\ncamera 1 {none}\n" + Scenario.Registration + Admin() +
            "click Canvas/AdminPanel/Button_Camera_Switch\nwait 1\n" + Admin() + "click Canvas/AdminPanel/FlipHorizontal\nclick Canvas/AdminPanel/FlipVertical\n" +
            "click Canvas/AdminPanel/CaptureMode\nuntil One-Touch Mode 5\n", ("TIMECLOCK_CAMERAS", "2"));
        Assert.True(code == 0, output);
        var persist = Saved<GlobalVars.PersistClass>(data, "persist.dat");
        // The expected state is camera 1 after the switch, with automatic capture turned off by
        // One-Touch Mode.
        Assert.Equal((1, false, true, false), (persist.camera, persist.isHorizonalFlip, persist.isVerticaleFlip, persist.isAutoCapture));

        (output, code) = Scenario.Run(server, data, $"camera 0 {none}\ncamera 1 {ann}\nuntil tap Camera Button 30\nwait 3\nclick Canvas/CameraButton\nuntil Acknowledged! 20\n",
            ("TIMECLOCK_CAMERAS", "2"));
        Assert.True(code == 0, output);
        Assert.Contains("clocked 7 ", server.Log);

        (output, code) = Scenario.Run(server, data, $"camera 0 {ann}\nuntil tap Camera Button 30\nwait 3\nclick Canvas/CameraButton\nuntil Already processed. 20\n");
        Assert.True(code == 0, output);
    }

    [Fact]
    public void ClosingTheJobListAtStartClocksAndTheJobIsChosenFromTheAdminPanel()
    {
        string dir = Help.TempDir();
        // Setting jobsProject to 1 makes the job list open at start, so registration waits for the
        // job Paint instead of the face prompt.
        using var server = new TestServer(Scenario.Data(dir, d => Scenario.Company(d)["settings"]["jobsProject"] = 1));
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration.Replace("until present face 30", "until Paint 30") +
            $"click {List}/Close\nuntil present face 5\ncamera {Scenario.Camera(dir, 1)}\nuntil Acknowledged! 20\n" + Admin() +
            $"click Canvas/AdminPanel/Job\nuntil Paint 10\nclick {List}/Close\n" +
            $"click Canvas/AdminPanel/Job\nuntil Paint 10\nclick {List}/List/Paint\nuntil Job Name : Paint 5\nuntil - ADMIN MODE - 5\n");
        Assert.True(code == 0, output);
        Assert.Matches(@"clocked 7 \S+ \r?\n", server.Log);
    }

    [Fact]
    public void ClosingPinsTheKioskTheTimeoutClosesAndQuitQuits()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir()));
        // The 36-second wait lets the admin panel time out on its own.
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration + Admin() + "screen\n" +
            "click Canvas/AdminPanel/Close\nuntil present face 5\nscreen\n" + Admin() + "wait 36\nscreen\n" + Admin() + "click Canvas/AdminPanel/Quit\nwait 2\n");
        Assert.True(code == 0, output);
        string[] screens = output.Split("--- screen ---");
        // Before Close the kiosk is not pinned; after Close, and still after the timeout, every
        // screen is pinned.
        Assert.StartsWith("\n", screens[1]);
        Assert.StartsWith(" (pinned)", screens[2]);
        Assert.StartsWith(" (pinned)", screens[3]);
        Assert.DoesNotContain("Canvas/AdminPanel", screens[3]);
        Assert.Contains("Application quit", output);
    }
}
