/*
 * Copies the face models, test images and per-person face library from streaming assets into
 * persistent data. A file tree loaded from the StreamingAssets resource tells it which files
 * exist. Each folder copy runs as its own coroutine, and a shared counter tells Update when every
 * copy has finished so it shows a message once.
 */
using Caltaro;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class KFaceDataCopy : MonoBehaviour
{
    private int coroutine = 0;

    private Node root;

    public Text showStuff;

    // Start is called before the first frame update
    void Start()
    {
        root = new Node(".");

        TextAsset xmlAsset = (TextAsset)Resources.Load("StreamingAssets");
        root.XMLStrToNode(xmlAsset.text);

        // root.path is set before BuildPath, and DirFilesCopy later reads each file node's path as
        // its copy source.
        root.path = Application.streamingAssetsPath;

        root.BuildPath();

        {
            string srcDir = "Models";
            string dstDir = Path.Combine(Application.persistentDataPath, "Models");


            StartCoroutine(DirFilesCopy(srcDir, dstDir));
        }


        {
            string srcDir = "FaceTestLib";
            string dstDir = Path.Combine(Application.persistentDataPath, "FaceTestLib");


            StartCoroutine(DirFilesCopy(srcDir, dstDir));
        }

        {
            string srcDir = "FaceLib";
            string dstDir = Path.Combine(Application.persistentDataPath, "FaceLib");

            if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);

            Node[] dirNodes = root.GetChild(srcDir).GetDirectoryNodes();

            foreach (Node dirNode in dirNodes)
            {
                string srcDirForDir = "FaceLib/" + dirNode.filename;
                string dstDirForDir = Path.Combine(Application.persistentDataPath, "FaceLib", dirNode.filename);

                StartCoroutine(DirFilesCopy(srcDirForDir, dstDirForDir));
            }
        }
    }

    private void Update()
    {
        // The counter rises when a copy coroutine starts and falls when it ends. StartCoroutine
        // runs each one up to its first yield during Start, so the counter returns to 0 only after
        // all of them finish. Setting it to -1 stops the message from repeating.
        if(coroutine == 0)
        {
            showStuff.text = "We are finished!";
            coroutine = -1;
        }
    }

    private IEnumerator DirFilesCopy(string srcDir, string dstDir)
    {
        coroutine++;
        Node[] fileNodes = root.GetChild(srcDir).GetFileNodes();

        if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);

        foreach (Node fileNode in fileNodes)
        {
            string dstFilename = Path.Combine(dstDir, fileNode.filename);

            // Length is read only after File.Exists succeeds, so a missing file does not throw
            // here.
            FileInfo fi = new FileInfo(dstFilename);

            // A missing or zero-length target file is copied from its streaming-assets path, and
            // the coroutine waits one frame before moving on.
            if (!File.Exists(dstFilename) || fi.Length <= 0)
            {
                File.WriteAllBytes(dstFilename, File.ReadAllBytes(fileNode.path));
                yield return null;
            }
        }

        coroutine--;
    }
}
