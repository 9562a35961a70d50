/*
 * Demonstrates face search on still images. At start it loads an ID-to-name list, initializes the
 * face model from persistent data, reads features from every .xml file in each FaceLib person
 * folder, and lists the .jpg and .png images in FaceTestLib. For each test image, picked with Next
 * and Prev, the first detected face is compared with every library face. A best match above 0.4
 * shows that person's name and library pictures; otherwise it shows placeholders and "UnKnown".
 * Each search's elapsed time is shown in seconds.
 */
using Caltaro;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class KFaceForUnityExample : MonoBehaviour
{
    private KFaceForUnity kface;
    /// <summary>
    /// The outer key is the person folder name, and the inner key is the .xml file name within it.
    /// </summary>
    private Dictionary<string, Dictionary<string, MobileFaceNetFeatures>> faceLibFeatures;
    public RawImage testImage;
    public RawImage[] libImages;
    public Text nameText;
    public Text timeText;
    private List<FileInfo> testImages;
    private int testImagesIndex = 0;
    private Texture unknownLibImg;
    private Dictionary<string, string> IDNameMap;

    // Start is called before the first frame update
    void Start()
    {
        unknownLibImg = Resources.Load<Texture>("Textures/unknownLibImg");
        TextAsset names = Resources.Load<TextAsset>("names");
        IDNameMap = new Dictionary<string, string>();
        ReadNames(names);

        kface = new KFaceForUnity();
        bool res = kface.InitModel(Path.Combine(Application.persistentDataPath, "Models"), 0.1, 0.8, 4);
        Debug.Log("KFaceForUnity InitModel:" + res);

        testImages = new List<FileInfo>();
        DirectoryInfo[] infos = new DirectoryInfo(Path.Combine(Application.persistentDataPath, "FaceLib")).GetDirectories();
        faceLibFeatures = new Dictionary<string, Dictionary<string, MobileFaceNetFeatures>>();
        foreach (DirectoryInfo info in infos)
        {
            string dirname = info.Name;
            FileInfo[] files = info.GetFiles();
            Dictionary<string, MobileFaceNetFeatures> pair = new Dictionary<string, MobileFaceNetFeatures>();

            foreach (FileInfo file in files)
            {
                if (file.Extension == ".xml")
                {
                    MobileFaceNetFeatures mfs = kface.XMLFileToFeatures(file.FullName);
                    pair.Add(file.Name, mfs);
                }
            }

            // Folders with no .xml file are left out of the search entirely.
            if (pair.Count > 0)
            {
                faceLibFeatures.Add(dirname, pair);
            }
        }


        DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(Application.persistentDataPath, "FaceTestLib"));
        foreach (FileInfo fileInfo in dirInfo.GetFiles())
        {
            if (fileInfo.Extension == ".jpg" || fileInfo.Extension == ".png")
            {
                testImages.Add(fileInfo);
            }
        }

        SearchThePerson(0);
    }

    public void OnNextClick()
    {
        // The index stays within 0 to Count-1, so clicks at either end do nothing.
        if (testImagesIndex < testImages.Count - 1)
        {
            testImagesIndex++;
            SearchThePerson(testImagesIndex);
        }
    }

    public void OnPrevClick()
    {
        if (testImagesIndex > 0)
        {
            testImagesIndex--;
            SearchThePerson(testImagesIndex);
        }
    }

    protected void SearchThePerson(int index)
    {
        bool isRecognized = false;
        double dtimeS, dtimeE;
        Texture2D testImageTex;
        FaceRecognitionResultWithTex2D facenets;
        int imageIndex = 0;

        testImageTex = kface.ReadAsTex(testImages[index].FullName);
        // Timing starts after the test image is read. File loading is excluded, while detection,
        // matching, library image loading and the cleanup below are included.
        dtimeS = Time.realtimeSinceStartup;

        facenets = kface.GetFeatures(testImageTex, KFaceForUnity.Draw.BOTH, KFaceForUnity.ImageFlip.Vert);

        if (facenets.frr.netNum > 0)
        {
            // Only the first face found in the test image is matched.
            FaceLibSearchResult flsr = CompareWithLibFaces(facenets.frr.facenetfs[0]);
            FileInfo[] infos = new DirectoryInfo(Path.Combine(Application.persistentDataPath, "FaceLib", flsr.personID)).GetFiles();

            // For example, a best similarity of 0.55 is accepted and 0.35 is not.
            if (flsr.personID != "" && flsr.sim > 0.4)
            {
                isRecognized = true;


                if(IDNameMap.ContainsKey(flsr.personID))
                {
                    nameText.text = IDNameMap[flsr.personID];
                }
                else
                {
                    nameText.text = "UnKnown";
                }

                // Fills the slots with this person's pictures in the order GetFiles returns them.
                // With 3 slots and 1 picture, slots 1 and 2 get the placeholder in the loop below.
                // Pictures beyond the slot count are still read but not shown.
                foreach (FileInfo file in infos)
                {
                    if (file.Extension == ".jpg" || file.Extension == ".png")
                    {
                        Texture2D tex = kface.ReadAsTex(file.FullName);

                        if (imageIndex < libImages.Length)
                        {
                            libImages[imageIndex].texture = tex;
                        }

                        imageIndex++;
                    }
                }
                for (; imageIndex < libImages.Length; imageIndex++)
                {
                    libImages[imageIndex].texture = unknownLibImg;
                }
            }
        }

        if (!isRecognized)
        {
            nameText.text = "UnKnown";
            for (imageIndex = 0; imageIndex < libImages.Length; imageIndex++)
            {
                libImages[imageIndex].texture = unknownLibImg;
            }
        }

        testImage.texture = facenets.tex;

        // Releases assets no longer referenced, which can include textures the slots held before
        // this search.
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
        dtimeE = Time.realtimeSinceStartup - dtimeS;

        timeText.text = dtimeE.ToString("0.00") + " s";
    }

    private FaceLibSearchResult CompareWithLibFaces(MobileFaceNetFeatures fs)
    {
        FaceLibSearchResult flsr;

        // Scans every library face and keeps the highest similarity; because the comparison is
        // strict, the first of equal scores wins. Starting at -1 means an empty library returns ID
        // "" with score -1, which fails the 0.4 test.
        double max = -1.0;

        double sim = -1.0;

        string perID = "";
        string fileName = "";

        foreach (string personID in faceLibFeatures.Keys)
        {
            foreach (string filename in faceLibFeatures[personID].Keys)
            {
                sim = kface.GetSimilarity(fs, faceLibFeatures[personID][filename]);

                if (sim > max)
                {
                    max = sim;
                    perID = personID;
                    fileName = filename;
                }
            }
        }

        flsr.personID = perID;
        flsr.filename = fileName;
        flsr.sim = max;

        return flsr;
    }

    private void ReadNames(TextAsset names)
    {

        // Splitting on both \r and \n leaves empty entries for CRLF line ends; those, and any line
        // without a space, are skipped. Only the first two space-separated words count, so "p01
        // First Second" maps p01 to First. A repeated ID throws from Dictionary.Add.
        string[] ls = names.text.Split('\r', '\n');

        foreach (string l in ls)
        {
             
            string[] ss = l.Split(' ');
            if (ss.Length < 2) continue;
            string key = ss[0];
            string value = ss[1];
            IDNameMap.Add(key,value);
        }
    }
}
