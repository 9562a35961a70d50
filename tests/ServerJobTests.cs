/*
 * Runs the time clock app end to end against a TestServer by handing scripted sessions to
 * Scenario.Run and checking the exit code, the screen dumps, the server log and the files written
 * under a data folder. Most tests give each run a fresh folder from Help.TempDir. A test that
 * reuses one folder across runs is modelling a restart of the same device. Two tests instead drive
 * urlHandler inside the test process through HandlerFor, stepping frames with Help.Frames until a
 * condition holds.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using Xunit;

public class ServerJobTests
{
    /// <summary>
    /// Reads back the employee list the app saved, deserializing data/employ.dat with
    /// BinaryFormatter; OpenRead throws if the app never wrote the file.
    /// </summary>
    private static List<GlobalVars.EmployeeDataBase> Employees(string data)
    {
        using FileStream fs = File.OpenRead(Path.Combine(data, "data", "employ.dat"));
        return (List<GlobalVars.EmployeeDataBase>)new BinaryFormatter().Deserialize(fs);
    }

    /// <summary>A urlHandler in this process, with a canvas for its spinner, that talks to url.</summary>
    private static void HandlerFor(string url)
    {
        UnityEngine.Resources.folder = Path.Combine(Help.Root, "Resources");
        Help.Restart(Help.TempDir());
        new UnityEngine.GameObject("Canvas");
        // The address is set last, through the static field, so that urlHandler.Instance posts to
        // it from then on.
        urlHandler._URL = url;
    }

    [Fact]
    public void LoginRefusesBadPasswordsAndUsersWithoutRights()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir()));
        string L = Scenario.Login;
        // The third attempt does not retype the password, so it relies on the field still holding
        // "pw" from bob's attempt, and on ann having rights that bob lacks.
        var (output, code) = Scenario.Run(server, Help.TempDir(),
            $"until LOGIN\ntype {L}/Company 42\ntype {L}/User ann\ntype {L}/Password bad\nclick {L}/Login\nuntil Invalid Access 15\n" +
            $"click Canvas/InfoPanel(Clone)/Message/OK\ntype {L}/User bob\ntype {L}/Password pw\nclick {L}/Login\nuntil Invalid Permissions 15\n" +
            $"click Canvas/InfoPanel(Clone)/Message/OK\ntype {L}/User ann\nclick {L}/Login\nuntil REGISTER DEVICE 15\nscreen\n");
        Assert.Equal(0, code);
        // The company typed at login must carry over into the registration popup.
        Assert.Contains($"{Scenario.Register}/Company [42]", output);
    }

    [Fact]
    public void RegistrationIsKeptAndARegisteredDeviceIsWelcomed()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir()));
        string data = Help.TempDir();
        var (_, code) = Scenario.Run(server, data, Scenario.Registration);
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(data, "data", "persist.dat")));
        Assert.True(File.Exists(Path.Combine(data, "data", "register.dat")));
        Assert.Contains("action=init", server.Log);

        string L = Scenario.Login;
        // Gives a fresh data folder a device id named after the first run's folder; the test
        // expects WELCOME and then face capture rather than the registration screen.
        var (output, code2) = Scenario.Run(server, Help.TempDir(),
            $"until LOGIN\ntype {L}/Company 42\ntype {L}/User ann\ntype {L}/Password pw\nclick {L}/Login\nuntil WELCOME 15\n" +
            "click Canvas/Alert-LightSkin-Info(Clone)/Continue\nuntil present face 30\n",
            ("TIMECLOCK_DEVICE_ID", "device-" + Path.GetFileName(data)));
        Assert.Equal(0, code2);
    }

    [Fact]
    public void ALaterStartValidatesAndAForgottenDeviceGoesBackToLogin()
    {
        string dir = Help.TempDir(), data = Help.TempDir();
        string file = Scenario.Data(dir);
        using (var server = new TestServer(file))
        {
            Scenario.Run(server, data, Scenario.Registration);
            // Same server and same data folder, so this second start must skip login and reach
            // face capture directly.
            var (output, code) = Scenario.Run(server, data, "until present face 30\nscreen\n");
            Assert.Equal(0, code);
            // Exactly one validate request and one www download across both runs.
            Assert.Single(server.Log.Split('\n'), l => l.StartsWith("validate"));
            Assert.DoesNotContain("Canvas/FaceCaptureText", output);
            Assert.Single(server.Log.Split('\n'), l => l.StartsWith("GET /www"));
        }
        // A second server built from the same data file starts without the registration made
        // against the first, so validation must fail with a mismatch and fall back to the login
        // popup.
        using (var forgetful = new TestServer(file))
        {
            var (output, code) = Scenario.Run(forgetful, data, "until Key-Device Mismatch 30\nscreen\n");
            Assert.Equal(0, code);
            Assert.Contains("Canvas/SignUp-LightSkin-Popup(Clone)", output);
        }
    }

    [Fact]
    public void TheDatabaseLoadsInBatchesAndFollowsRemovals()
    {
        string dir = Help.TempDir(), data = Help.TempDir();
        Help.SaveJpg(Help.Picture(250, 250, 40, 50, 160, 3), Path.Combine(dir, "ann2.jpg"));
        string file = Scenario.Data(dir, d =>
        {
            // A batch size of 1 makes the database arrive one piece at a time, while ann gets a
            // second face.
            d["batchSize"] = 1;
            ((System.Text.Json.Nodes.JsonArray)Scenario.Company(d)["employees"][0]["faces"]).Add("ann2.jpg");
        });
        Directory.CreateDirectory(Path.Combine(data, "images"));
        // A 100000-byte placeholder of zeros must be replaced by the server's copy of ann.jpg, as
        // checked below.
        File.WriteAllBytes(Path.Combine(data, "images", "7-1.jpg"), new byte[100_000]);
        using (var server = new TestServer(file))
        {
            var (_, code) = Scenario.Run(server, data, Scenario.Registration);
            Assert.Equal(0, code);
            Assert.Contains("\"status\":4", server.Log);
        }
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "ann.jpg")), File.ReadAllBytes(Path.Combine(data, "images", "7-1.jpg")));
        Assert.Equal(new[] { 7, 9 }, Employees(data).Select(e => e.empId).OrderBy(i => i));
        Assert.Equal("Ann Smith", Employees(data).Single(e => e.empId == 7).fullName);
        // Every face is stored as an empId-index jpg with a matching xml file.
        foreach (string f in new[] { "7-1.jpg", "7-1.xml", "7-2.jpg", "7-2.xml" })
            Assert.True(File.Exists(Path.Combine(data, "images", f)), f);

        string without = Scenario.Data(dir, d =>
        {
            // A newer version plus the removal of employee 7 sends the restart to the update
            // popup.
            d["version"] = "1.09";
            ((System.Text.Json.Nodes.JsonArray)Scenario.Company(d)["employees"]).RemoveAt(0);
        });
        using (var server = new TestServer(without))
        {
            var (_, code) = Scenario.Run(server, data, Scenario.Registration.Replace("until present face 30", "until UPDATE APP VERSION 30"));
            Assert.Equal(0, code);
        }
        Assert.Equal(new[] { 9 }, Employees(data).Select(e => e.empId));
        // All of employee 7's files are removed, which leaves the images folder empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "images")));
    }

    [Fact]
    public void TheChosenJobShowsInTheStatusLine()
    {
        // Setting jobsProject to 1 makes the job list appear after registration.
        using var server = new TestServer(Scenario.Data(Help.TempDir(), d => Scenario.Company(d)["settings"]["jobsProject"] = 1));
        const string List = "Canvas/Chat-Friends-LightSkin-Popup(Clone)";
        var (output, code) = Scenario.Run(server, Help.TempDir(), Scenario.Registration.Replace("until present face 30", "until Paint 30") +
            $"screen\nclick {List}/List/Build\nwait 1\nscreen\n");
        Assert.Equal(0, code);
        Assert.Contains($"{List}/List/Build/Name \"Build\"", output);
        Assert.Contains("Job Name : Build", output);
    }

    [Fact]
    public void ClosingTheRetryMessageSendsTheFailedRequestAgain()
    {
        // No server listens on this port yet, so the first post must fail, leaving an error
        // message and no data.
        int port = TestServer.FreePort();
        HandlerFor("http://127.0.0.1:" + port);
        urlHandler.Instance.urlPost(new System.Collections.Hashtable { ["action"] = "validate" }, false, 1, 10);
        Help.Frames(() => urlHandler.Instance.isUrlFinished);
        Assert.NotEqual("", urlHandler.Instance.errorMessage);
        Assert.Null(urlHandler.Instance.getByteData(false));

        using var server = new TestServer(Scenario.Data(Help.TempDir()), port);
        // Closing the retry window must resend the stored validate request to the server that now
        // listens on the same port.
        urlHandler.Instance.gameObject.AddComponent<urlError>().closeWindow();
        Help.Frames(() => server.Log.Contains("action=validate"));
        Assert.Contains("action=validate", server.Log);
    }

    [Fact]
    public void ARequestInFlightKeepsItsAddressAndItsAnswer()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir()));
        string dir = Help.TempDir();
        HandlerFor(server.Url);
        urlHandler.Instance.urlPost(new System.Collections.Hashtable { ["action"] = "validate" }, false, 1, 10);

        // While the validate post is still in flight, both a download and a second post are
        // refused.
        Assert.False(urlHandler.Instance.downloadFile(dir + "/", server.Url + "/", "TimeClock-1.09.pkg"));
        Assert.False(urlHandler.Instance.urlPost(new System.Collections.Hashtable { ["action"] = "jobs" }, false, 1, 10));
        Help.Frames(() => urlHandler.Instance.isUrlFinished);
        // The answer that arrives belongs to the first request, and the refused download writes no
        // file.
        Assert.Equal(0x80000008, urlHandler.Instance.getJsonData()["status"].AsUInt);
        Assert.False(File.Exists(Path.Combine(dir, "TimeClock-1.09.pkg")));
    }

    [Fact]
    public void WithoutADealerLogoTheDatabaseStillLoads()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir(), d => Scenario.Company(d).Remove("logo")));
        string data = Help.TempDir();
        var (output, code) = Scenario.Run(server, data, Scenario.Registration + "wait 2\n");
        // Passing the output as the message shows the session log if the run fails.
        Assert.True(code == 0, output);
        // The missing logo must surface only as a 404 on this request, while the employees still
        // load.
        Assert.Contains("GET /www?www=bio/acme.png -> 404", server.Log);
        Assert.Equal(new[] { 7, 9 }, Employees(data).Select(e => e.empId).OrderBy(i => i));
    }

    [Fact]
    public void SaveInTheUpdatePopupDownloadsTheInstaller()
    {
        using var server = new TestServer(Scenario.Data(Help.TempDir(), d => d["version"] = "1.09"));
        string data = Help.TempDir();
        var (_, code) = Scenario.Run(server, data, Scenario.Registration.Replace("until present face 30", "until UPDATE APP VERSION 30") +
            "click Canvas/Alert-LightSkin-Popup(Clone)/Save\nwait 4\n");
        Assert.Equal(0, code);
        Assert.Equal("installer", File.ReadAllText(Path.Combine(data, "data", "TimeClock-1.09.pkg")));
    }
}
