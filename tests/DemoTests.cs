/*
 * Runs the Player's demo scenes as separate processes and points them at temporary folders through
 * the TIMECLOCK_STREAMING_ASSETS and TIMECLOCK_DATA environment settings. BuildIndex writes
 * StreamingAssets.xml into a copy of the assets, and the test reads it back into a Caltaro Node
 * tree to check what was listed. DataCopy must copy indexed files byte for byte into the data
 * folder. KFace runs on a data folder that DataCopy has just filled.
 */
using System.IO;
using System.Linq;
using Caltaro;
using Xunit;

public class DemoTests
{
    /// <summary>
    /// Directories are created before files so every target folder exists when File.Copy runs;
    /// target paths come from replacing the from prefix with to.
    /// </summary>
    private static void Copy(string from, string to)
    {
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to));
    }

    [Fact]
    public void BuildIndexListsModelsTestPicturesAndEachPersonsFiles()
    {
        string assets = Help.TempDir();
        Copy(Path.Combine(Help.Root, "StreamingAssets"), assets);
        // These three extra files are an upper-case .JPG, a .txt and a jpg lying loose in FaceLib.
        // The assertions below show that none of them are indexed.
        File.WriteAllText(Path.Combine(assets, "FaceTestLib", "4.JPG"), "");
        File.WriteAllText(Path.Combine(assets, "FaceTestLib", "notes.txt"), "");
        File.WriteAllText(Path.Combine(assets, "FaceLib", "loose.jpg"), "");
        // wait 0.5 gives the scene half a second to write the index before its input ends.
        var (output, code) = Help.Player("BuildIndex", "wait 0.5\n", ("TIMECLOCK_STREAMING_ASSETS", assets), ("TIMECLOCK_DATA", Help.TempDir()));
        Assert.True(code == 0, output);

        // Lookups through GetChild are relative to this root, so "Models" means
        // StreamingAssets/Models.
        var index = new Node(".");
        index.XMLFileToNode(Path.Combine(assets, "StreamingAssets.xml"));
        Assert.Equal(new[] { "alignLite.bin", "detector.bin", "detectorLite.bin", "mobilefacenet.bin", "mobilefacenet.param" },
            index.GetChild("Models").GetFileNames().OrderBy(n => n));
        Assert.Equal(new[] { "1.jpg", "2.jpg", "3.jpg" }, index.GetChild("FaceTestLib").GetFileNames().OrderBy(n => n));
        // FaceLib holds one directory per person, id1 and id2, and no files of its own.
        Assert.Equal(new[] { "id1", "id2" }, index.GetChild("FaceLib").GetDirectoryNames().OrderBy(n => n));
        Assert.Empty(index.GetChild("FaceLib").GetFileNames());
        Assert.Equal(new[] { "1.jpg", "1.xml" }, index.GetChild("FaceLib/id1").GetFileNames().OrderBy(n => n));
    }

    [Fact]
    public void DataCopyCopiesTheIndexedFilesIntoTheDataFolder()
    {
        string data = Help.TempDir();
        // The scene runs until it prints "We are finished!", or at most 10 seconds, before the
        // files are compared.
        var (output, code) = Help.Player("DataCopy", "until We are finished! 10\n", ("TIMECLOCK_DATA", data));
        Assert.True(code == 0, output);
        foreach (string file in new[] { "Models/detector.bin", "FaceTestLib/2.jpg", "FaceLib/id2/1.jpg", "FaceLib/id2/1.xml" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(Help.Root, "StreamingAssets", file)), File.ReadAllBytes(Path.Combine(data, file)));
    }

    [Fact]
    public void KFaceMatchesTheTestPicturesAndMovesBetweenThem()
    {
        string data = Help.TempDir();
        Help.Player("DataCopy", "until We are finished! 10\n", ("TIMECLOCK_DATA", data));
        // A second picture for id1 fills the Library/Image2 slot, which the loop below expects
        // only on screens showing Ann.
        File.Copy(Path.Combine(data, "FaceLib", "id1", "1.jpg"), Path.Combine(data, "FaceLib", "id1", "2.jpg"));
        // This script prints six screens: the start, three after Next, one after two Previous
        // clicks, and one after a further Previous.
        var (output, code) = Help.Player("KFace", "wait 0.3\nscreen\nclick Canvas/Next\nscreen\nclick Canvas/Next\nscreen\nclick Canvas/Next\nscreen\n" +
            "click Canvas/Previous\nclick Canvas/Previous\nscreen\nclick Canvas/Previous\nscreen\n", ("TIMECLOCK_DATA", data));
        Assert.True(code == 0, output);

        // Skip(1) drops everything printed before the first screen marker.
        string[] screens = output.Split("--- screen ---").Skip(1).ToArray();
        // Substring(12) strips the 12 characters of "Canvas/Name ", leaving the quoted name.
        string[] names = screens.Select(s => s.Split('\n').Single(l => l.StartsWith("Canvas/Name ")).Substring(12)).ToArray();
        Assert.Equal(new[] { "\"Ann\"", "\"Bob\"", "\"UnKnown\"" }, names.Take(3).OrderBy(n => n));
        // Moving is clamped at both ends. From the third picture, Next stays there, so screen 3
        // equals screen 2. Two Previous clicks reach the first picture, and one more stays there,
        // so screens 4 and 5 equal screen 0.
        Assert.Equal(names[2], names[3]);
        Assert.Equal(names[0], names[4]);
        Assert.Equal(names[0], names[5]);
        foreach (string screen in screens)
        {
            Assert.Contains("Canvas/TestImage <picture 320x240>", screen);
            Assert.Matches("Canvas/Time \"\\d+\\.\\d\\d s\"", screen);
            // An unknown face shows an 8 x 8 picture in Image1, a known one its 250 x 250 enrolled
            // face.
            Assert.Contains(screen.Contains("UnKnown") ? "Canvas/Library/Image1 <picture 8x8>" : "Canvas/Library/Image1 <picture 250x250>", screen);
            Assert.Contains(screen.Contains("\"Ann\"") ? "Canvas/Library/Image2 <picture 250x250>" : "Canvas/Library/Image2 <picture 8x8>", screen);
        }
    }
}
