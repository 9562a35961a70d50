/*
 * Starts the Main scene through Help.Player with a scripted session and environment variables for
 * the data folder and camera count, then checks the screen dump, the log text and the copied
 * files.
 */
using System.IO;
using Xunit;

public class StartTests
{
    private const string Popup = "Canvas/SignUp-LightSkin-Popup(Clone)";

    [Fact]
    public void FirstStartCopiesTheModelsAndShowsTheLoginPopup()
    {
        string data = Help.TempDir();
        var (output, code) = Help.Player("Main", $"until LOGIN 30\ntype {Popup}/Company 42\ntype {Popup}/User ann\nscreen\n", ("TIMECLOCK_DATA", data));

        Assert.Equal(0, code);
        Assert.Contains($"{Popup}/Company [42]", output);
        Assert.Contains($"{Popup}/User [ann]", output);
        // Neither the AVX check nor the libpng check may report a problem on first start.
        Assert.DoesNotContain("requires AVX", output);
        Assert.DoesNotContain("LibPng", output);
        Assert.True(File.Exists(Path.Combine(data, "Models", "mobilefacenet.param")));
    }

    [Fact]
    public void TheLibpngCheckFailsWhereTheLibraryIsMissing()
    {
        // Runs in the test process, where the library is expected to be absent.
        Assert.False(SystemChecks.HasLibpng());
    }

    [Fact]
    public void WithoutACameraTryAgainWaitsForOne()
    {
        // With zero cameras the app stops on its camera message. The script then issues a camera
        // command before TryAgain must reach LOGIN.
        var (output, code) = Help.Player("Main",
            "until requires a camera 30\nscreen\ncamera 0 none\nclick Canvas/TryAgain\nuntil LOGIN 10\n",
            ("TIMECLOCK_DATA", Help.TempDir()), ("TIMECLOCK_CAMERAS", "0"));

        Assert.Equal(0, code);
        Assert.Contains("Canvas/TryAgain <image > (button)", output);
    }
}
