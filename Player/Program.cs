// The host's part of Unity: loads a scene, runs the frame loop, takes commands from standard input
// and prints the screen. See README.md for the settings and the commands.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "Resources"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v != "" ? v : fallback;

        urlHandler._URL = Setting("TIMECLOCK_SERVER", "http://127.0.0.1:8400");
        Application.persistentDataPath = Setting("TIMECLOCK_DATA", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TimeClock"));
        Application.streamingAssetsPath = Setting("TIMECLOCK_STREAMING_ASSETS", Path.Combine(root, "StreamingAssets"));
        SystemInfo.deviceUniqueIdentifier = Setting("TIMECLOCK_DEVICE_ID", Environment.MachineName);
        WebCamTexture.SetCameraCount(int.Parse(Setting("TIMECLOCK_CAMERAS", "1")));
        Resources.folder = Path.Combine(root, "Resources");
        Directory.CreateDirectory(Application.persistentDataPath);

        NativeLibrary.SetDllImportResolver(typeof(SystemChecks).Assembly, (name, _, _) =>
            name == "libc" ? NativeLibrary.Load(Path.Combine(root, "Player", "bin", "libsysctl.so"))
            : name == "/usr/local/lib/libpng" ? NativeLibrary.Load("libpng16.so.16") : IntPtr.Zero);

        string scene = args.Length > 0 ? args[0] : "Main";
        PlayerLoop.AddScene(Prefab.Load(Path.Combine(root, "Player", "Scenes", scene + ".json")));

        int code = 0;
        string line;
        while (code == 0 && !PlayerLoop.quitting && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string rest = words.Length > 1 ? words[1] : "";
            try { code = Run(words[0], rest); }
            catch (Exception e) { Console.WriteLine("error: " + line + ": " + (e.InnerException ?? e)); code = 1; }
        }
        if (PlayerLoop.quitting) Console.WriteLine("Application quit");
        Console.Out.Flush();
        Environment.Exit(code);
        return code;
    }

    private static int Run(string command, string rest)
    {
        switch (command)
        {
            case "wait":
                RunFrames(double.Parse(rest), () => false);
                return 0;
            case "until":
                int cut = rest.LastIndexOf(' ');
                double limit = 30;
                string text = rest;
                if (cut > 0 && double.TryParse(rest.Substring(cut + 1), out double s)) { limit = s; text = rest.Substring(0, cut); }
                if (RunFrames(limit, () => Shown().Any(t => t.Contains(text)))) return 0;
                Console.WriteLine("until: \"" + text + "\" not shown after " + limit + " s");
                return 1;
            case "click":
                PlayerLoop.Frame();
                Active(rest).GetComponent<Button>().onClick.Invoke();
                break;
            case "type":
                string[] pt = rest.Split(' ', 2);
                Active(pt[0]).GetComponent<InputField>().text = pt.Length > 1 ? pt[1] : "";
                break;
            case "key":
                PlayerLoop.KeyDown(Enum.Parse<KeyCode>(rest));
                break;
            case "camera":
                string[] pc = rest.Split(' ');
                string file = pc[pc.Length - 1];
                WebCamTexture.Show(pc.Length > 1 ? int.Parse(pc[0]) : 0, file == "none" ? null : Path.GetFullPath(file));
                break;
            case "screen":
                Console.WriteLine("--- screen ---" + (LockManager.isLocked ? " (pinned)" : ""));
                foreach (GameObject go in PlayerLoop.Roots.ToList()) Print(go, go.name);
                Console.WriteLine("---");
                return 0;
            case "quit":
                Application.Quit();
                break;
            default:
                throw new ArgumentException("unknown command");
        }
        PlayerLoop.Frame();
        return 0;
    }

    /// <summary>Runs frames at the target frame rate for up to seconds, or until done() holds.</summary>
    private static bool RunFrames(double seconds, Func<bool> done)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow >= end || PlayerLoop.quitting) return false;
            DateTime next = DateTime.UtcNow.AddSeconds(1.0 / Application.targetFrameRate);
            PlayerLoop.Frame();
            TimeSpan rest = next - DateTime.UtcNow;
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
        }
        return true;
    }

    private static GameObject Active(string path) =>
        PlayerLoop.FindPath(path) is GameObject go && go.activeInHierarchy ? go : throw new ArgumentException("no active object " + path);

    private static System.Collections.Generic.IEnumerable<string> Shown() =>
        PlayerLoop.AllObjects().Where(g => g.activeInHierarchy)
            .SelectMany(g => new[] { g.GetComponent<Text>()?.text, g.GetComponent<InputField>()?.text }).Where(t => t != null);

    private static System.Collections.Generic.IEnumerable<GameObject> ChildList(GameObject go) =>
        Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).gameObject).ToList();

    private static void Print(GameObject go, string path)
    {
        if (!go.activeInHierarchy) return;
        string line = path;
        if (go.GetComponent<Text>() is Text t && t.enabled) line += " \"" + t.text.Replace("\n", "\\n") + "\"";
        if (go.GetComponent<InputField>() is InputField f) line += " [" + f.text + "]";
        if (go.GetComponent<Image>() is Image i) line += " <image " + (i.sprite?.name ?? "") + (i.fillAmount < 1 ? " fill " + i.fillAmount.ToString("0.00") : "") + ">";
        if (go.GetComponent<RawImage>() is RawImage r && r.texture != null) line += " <picture " + r.texture.width + "x" + r.texture.height + ">";
        if (go.GetComponent<Button>() != null) line += " (button)";
        if (go.GetComponent<DralaLio.Common.Dimmer>() is DralaLio.Common.Dimmer d) line += " brightness " + d.brightness;
        Console.WriteLine(line);
        foreach (GameObject child in ChildList(go)) Print(child, path + "/" + child.name);
    }
}
