/*
 * Exercises KFaceForUnityExample_fd in this process on a fresh GlobalVars with empty model files.
 * JPEG pictures are enrolled into XML files beside them, the library is loaded, and a frame is
 * detected and compared against it. CompareWithLibFaces is an IEnumerator that Help.RunCoroutine
 * drains to the end, so its results are set by the next line.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class FaceEngineTests
{
    private static (KFaceForUnityExample_fd engine, GlobalVars g) Engine()
    {
        GlobalVars g = Help.Restart(Help.TempDir());
        // initialize looks for these files, and the assertion shows that empty ones are enough for
        // isInitialized.
        Directory.CreateDirectory(g.rootPath + "Models");
        foreach (string m in new[] { "detector.bin", "alignLite.bin", "mobilefacenet.bin", "mobilefacenet.param", "detectorLite.bin" })
            File.WriteAllText(g.rootPath + "Models/" + m, "");
        var engine = new KFaceForUnityExample_fd();
        engine.initialize();
        Assert.True(engine.isInitialized);
        return (engine, g);
    }

    private static Caltaro_fd.FaceRecognitionResult Frame(KFaceForUnityExample_fd engine, Texture2D tex)
    {
        Color32[] colors = tex.GetPixels32();
        byte[] bytes = null;
        // ConvTexture fills bytes from the pixels, and color32Frame takes those bytes with the
        // frame's width and height.
        engine.ConvTexture(ref bytes, ref colors);
        return engine.color32Frame(ref bytes, tex.width, tex.height, true);
    }

    private static void Enroll(KFaceForUnityExample_fd engine, GlobalVars g, int empId, int face, int seed)
    {
        // The name is fbImage plus "empId-face" with no extension; JPGToXML writes name.xml beside
        // the jpg.
        string name = g.fbImage + empId + "-" + face;
        Help.SaveJpg(Help.Picture(250, 250, 50, 40, 150, seed), name + ".jpg");
        engine.JPGToXML(name, 0, true);
        Assert.True(File.Exists(name + ".xml"));
    }

    [Fact]
    public void EnrolledFacesAreFoundAndTheBestMatchWins()
    {
        var (engine, g) = Engine();
        Enroll(engine, g, 7, 1, seed: 1);
        Enroll(engine, g, 9, 2, seed: 2);
        engine.LoadFaceLibrary();

        Caltaro_fd.FaceRecognitionResult frr = Frame(engine, Help.Picture(640, 480, 300, 100, 180, seed: 2));
        Assert.Equal(1, frr.rectNum);
        // Picture counts y from the bottom, but the rect counts from the top: 480 - 100 - 180
        // gives y = 200.
        Assert.Equal((300, 480 - 100 - 180, 180, 180), (frr.rects[0].x, frr.rects[0].y, frr.rects[0].width, frr.rects[0].height));
        Assert.True(engine.SearchThePerson(0, frr));
        // Only one face was found, so index 1 finds no person.
        Assert.False(engine.SearchThePerson(1, frr));

        // With code -1 the whole library is searched, and the face saved with the same seed,
        // employee 9's face 2, wins.
        Help.RunCoroutine(engine.CompareWithLibFaces(0, -1, frr));
        Assert.Equal(-1, engine.currentStatus);
        Assert.Equal(("9", "2"), (engine.flsr.personID, engine.flsr.filename));
        Assert.True(engine.flsr.sim > 0.9);

        g.AddEmployee(new GlobalVars.EmployeeDataBase { empId = 7, empCode = 1111 });
        // Code 1111 belongs to empId 7, so the search is limited to him, and he is returned with a
        // lower similarity.
        Help.RunCoroutine(engine.CompareWithLibFaces(0, 1111, frr));
        Assert.Equal("7", engine.flsr.personID);
        Assert.True(engine.flsr.sim < 0.9);
    }

    [Fact]
    public void AnEmptyLibraryGivesNoMatch()
    {
        var (engine, _) = Engine();
        engine.LoadFaceLibrary();
        Caltaro_fd.FaceRecognitionResult frr = Frame(engine, Help.Picture(640, 480, 300, 100, 180, seed: 2));
        Help.RunCoroutine(engine.CompareWithLibFaces(0, -1, frr));
        // With nothing enrolled, the result keeps an empty personID and a similarity of -1.
        Assert.Equal(("", -1.0), (engine.flsr.personID, engine.flsr.sim));
    }

    [Fact]
    public void APictureWithoutAFaceCannotBeEnrolled()
    {
        var (engine, g) = Engine();
        Help.SaveJpg(Help.Picture(250, 250, 0, 0, 0, seed: 1), g.fbImage + "7-1.jpg");
        // Size 0 draws no square, so there is no face, and enrolment throws
        // IndexOutOfRangeException.
        Assert.Throws<IndexOutOfRangeException>(() => engine.JPGToXML(g.fbImage + "7-1", 0, true));
    }
}
