using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Caltaro;
using FaceRecognitionResult = Caltaro_fd.FaceRecognitionResult;
using KRect = Caltaro_fd.KRect;

/// <summary>
/// The face engine for the time clock: detects faces and their features in camera frames (on
/// ExternalFramework_fd's worker thread) and searches the employees' faces saved as
/// images/&lt;empId&gt;-&lt;face&gt;.xml.
/// </summary>
public class KFaceForUnityExample_fd
{
    private KFaceForUnity kface;
    private Dictionary<string, Dictionary<string, MobileFaceNetFeatures>> faceLibFeatures = new Dictionary<string, Dictionary<string, MobileFaceNetFeatures>>();

    public bool isInitialized = false;
    /// <summary>1 while a search runs, -1 when its result is in flsr, 0 once that is shown.</summary>
    public volatile int currentStatus = 0;
    public FaceLibSearchResult_fd flsr;

    public void initialize()
    {
        kface = new KFaceForUnity();
        isInitialized = kface.InitModel(GlobalVars.Instance.rootPath + "Models", 0.1, 0.8, 4);
        Debug.Log("KFaceForUnity InitModel:" + isInitialized);
    }

    public void ConvTexture(ref byte[] bytes, ref Color32[] colors)
    {
        byte[] data = new byte[colors.Length * 4];
        for (int i = 0; i < colors.Length; i++)
        {
            data[4 * i] = colors[i].r;
            data[4 * i + 1] = colors[i].g;
            data[4 * i + 2] = colors[i].b;
            data[4 * i + 3] = colors[i].a;
        }
        bytes = data;
    }

    public FaceRecognitionResult color32Frame(ref byte[] frame, int width, int height, bool isVertFlipped = false, bool isHorzFlipped = false)
    {
        FaceRecognitionResult frr;
        Caltaro.FaceRecognitionResult found = kface.GetFeatures(frame, width, height, isVertFlipped, isHorzFlipped);

        frr.rectNum = found.netNum;
        frr.features = found.facenetfs;
        frr.rects = new KRect[found.netNum];
        for (int i = 0; i < found.netNum; i++)
        {
            frr.rects[i].x = (int)found.rects[i].x;
            frr.rects[i].y = (int)found.rects[i].y;
            frr.rects[i].width = (int)found.rects[i].width;
            frr.rects[i].height = (int)found.rects[i].height;
        }
        return frr;
    }

    public bool SearchThePerson(int index, FaceRecognitionResult frrTex)
    {
        return index >= 0 && index < frrTex.rectNum && frrTex.features != null && index < frrTex.features.Length;
    }

    /// <summary>
    /// Compares face index of the frame with the library, or only with the faces of the employee
    /// whose code is verify when verify is 0 or more. Strict &gt; keeps the first of equal scores;
    /// with nothing to compare the result is ID "" and similarity -1.
    /// </summary>
    public IEnumerator CompareWithLibFaces(int index, int verify, FaceRecognitionResult frr)
    {
        currentStatus = 1;
        GlobalVars.Instance.searchTimerElapse = 0;
        yield return null;

        MobileFaceNetFeatures fs = frr.features[index];
        string onlyID = null;
        if (verify >= 0)
        {
            int emp = GlobalVars.Instance.ReturnEmployeeIndexByCode(verify);
            onlyID = emp >= 0 ? GlobalVars.Instance.employeeDB[emp].empId.ToString() : "";
        }

        double max = -1.0;
        string perID = "";
        string fileName = "";
        foreach (KeyValuePair<string, Dictionary<string, MobileFaceNetFeatures>> person in faceLibFeatures)
        {
            if (onlyID != null && person.Key != onlyID)
            {
                continue;
            }
            foreach (KeyValuePair<string, MobileFaceNetFeatures> face in person.Value)
            {
                double sim = kface.GetSimilarity(fs, face.Value);
                if (sim > max)
                {
                    max = sim;
                    perID = person.Key;
                    fileName = face.Key;
                }
            }
        }

        flsr.personID = perID;
        flsr.filename = fileName;
        flsr.sim = max;
        currentStatus = -1;
    }

    /// <summary>
    /// Reads filename.jpg and writes the features of its face number index to filename.xml. A
    /// picture without that face throws IndexOutOfRangeException.
    /// </summary>
    public void JPGToXML(string filename, int index, bool isVertFlipped = false, bool isHorzFlipped = false)
    {
        Texture2D tex = new Texture2D(2, 2);
        tex.LoadImage(File.ReadAllBytes(filename + ".jpg"));
        Color32[] colors = tex.GetPixels32();
        byte[] frame = null;
        ConvTexture(ref frame, ref colors);

        FaceRecognitionResult frr = color32Frame(ref frame, tex.width, tex.height, isVertFlipped, isHorzFlipped);
        kface.FeaturesToXMLFile(frr.features[index], filename + ".xml");
    }

    public void LoadFaceLibrary()
    {
        Dictionary<string, Dictionary<string, MobileFaceNetFeatures>> library = new Dictionary<string, Dictionary<string, MobileFaceNetFeatures>>();

        foreach (string file in Directory.GetFiles(GlobalVars.Instance.fbImage, "*.xml"))
        {
            string[] parts = Path.GetFileNameWithoutExtension(file).Split('-');
            if (parts.Length != 2)
            {
                continue;
            }
            if (!library.ContainsKey(parts[0]))
            {
                library.Add(parts[0], new Dictionary<string, MobileFaceNetFeatures>());
            }
            library[parts[0]][parts[1]] = kface.XMLFileToFeatures(file);
        }

        faceLibFeatures = library;
    }
}
