using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Test helpers: fresh data folders, pictures with a "face", runs of the Player.</summary>
public static class Help
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>The built program of a project folder, in the configuration that these tests were built in.</summary>
    public static string Built(string project, string dll) =>
        Path.Combine(Root, project, "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))), "net10.0", dll);

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "timeclock-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A new GlobalVars (as after a restart) on the given data folder.</summary>
    public static GlobalVars Restart(string dataDir)
    {
        Application.persistentDataPath = dataDir;
        UnityEngine.Object.Destroy(GlobalVars.Instance.gameObject);
        return GlobalVars.Instance;
    }

    /// <summary>Runs frames of the engine in this process until done() holds, 15 s at most.</summary>
    public static void Frames(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < 15)
        {
            PlayerLoop.Frame();
            System.Threading.Thread.Sleep(10);
        }
    }

    public static void RunCoroutine(IEnumerator routine)
    {
        while (routine.MoveNext()) { }
    }

    /// <summary>
    /// A plain background with a square of side size at (x, y) from the bottom-left, patterned by
    /// seed: the face engine stand-in takes the square for a face, and another seed for another person.
    /// </summary>
    public static Texture2D Picture(int width, int height, int x, int y, int size, int seed)
    {
        var tex = new Texture2D(width, height);
        var px = new Color32[width * height];
        var rnd = new System.Random(seed);
        var cells = new Color32[8 * 8];
        for (int i = 0; i < cells.Length; i++) cells[i] = new Color32((byte)rnd.Next(0, 90), (byte)rnd.Next(0, 90), (byte)rnd.Next(0, 90), 255);
        for (int j = 0; j < height; j++)
            for (int i = 0; i < width; i++)
            {
                bool inside = i >= x && i < x + size && j >= y && j < y + size;
                px[j * width + i] = inside ? cells[(j - y) * 8 / size * 8 + (i - x) * 8 / size] : new Color32(200, 220, 240, 255);
            }
        tex.SetPixels32(px);
        return tex;
    }

    public static string SaveJpg(Texture2D tex, string path)
    {
        File.WriteAllBytes(path, tex.EncodeToJPG(90));
        return path;
    }

    /// <summary>Runs the Player on a scene with the given commands; returns what it printed and its exit code.</summary>
    public static (string output, int code) Player(string scene, string commands, params (string, string)[] settings)
    {
        using var player = new PlayerSession(scene, settings);
        player.Send(commands);
        return player.Finish();
    }
}

/// <summary>A running Player: commands are sent as the test goes, what it prints is read as it comes.</summary>
public sealed class PlayerSession : IDisposable
{
    private readonly Process process;
    private readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

    public PlayerSession(string scene, params (string, string)[] settings)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{Help.Built("Player", "Player.dll")}\" {scene}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var (name, value) in settings) start.Environment[name] = value;
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string commands) => process.StandardInput.Write(commands);

    /// <summary>Sends the commands and a screen; returns once that screen is printed (or the Player ended).</summary>
    public string SendAndWait(string commands, int seconds = 120)
    {
        int before = Output.Length;
        Send(commands + "screen\n");
        var watch = Stopwatch.StartNew();
        while (!Output.Substring(before).Contains("\n---") && !process.HasExited && watch.Elapsed.TotalSeconds < seconds)
            System.Threading.Thread.Sleep(50);
        return Output.Substring(before);
    }

    public (string output, int code) Finish()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(300_000)) process.Kill(true);
        process.WaitForExit();
        return (Output, process.ExitCode);
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
    }
}
