/*
 * At startup, scans three streaming-assets folders into a Node tree rooted at "." and writes that
 * tree to StreamingAssets.xml in the same folder. Models keeps .bin and .param files, and
 * FaceTestLib keeps .jpg and .png. FaceLib adds one child node per subfolder, holding that
 * subfolder's .jpg, .png and .xml files. BuildPath runs once every node has been added.
 */
using Caltaro;
using System.IO;
using UnityEngine;

public class BuildFileSystemTree : MonoBehaviour
{
    private Node root;

    // Start is called before the first frame update
    void Start()
    {
        root = new Node(".");

        FileInfo[] infos;
        DirectoryInfo[] dirInfos;

        infos = new DirectoryInfo(Path.Combine(Application.streamingAssetsPath, "Models")).GetFiles();
        Node nodeModels = new Node("Models");
        foreach (FileInfo info in infos)
        {
            // Extension checks are exact string matches, so ".BIN" or ".JPG" files are left out.
            if (info.Extension == ".bin" || info.Extension == ".param")
            {
                nodeModels.AddNode(new Node(info.Name));
            }
        }
        root.AddNode(nodeModels);

        infos = new DirectoryInfo(Path.Combine(Application.streamingAssetsPath, "FaceTestLib")).GetFiles();
        Node nodeTests = new Node("FaceTestLib");
        foreach (FileInfo info in infos)
        {
            if (info.Extension == ".jpg" || info.Extension == ".png")
            {
                nodeTests.AddNode(new Node(info.Name));
            }
        }
        root.AddNode(nodeTests);

        dirInfos = new DirectoryInfo(Path.Combine(Application.streamingAssetsPath, "FaceLib")).GetDirectories();
        Node nodeDirs = new Node("FaceLib");

        // Only one level under FaceLib is read. Files lying directly in FaceLib are not listed,
        // and a subfolder with no matching files still gets an empty node.
        foreach (DirectoryInfo dirInfo in dirInfos)
        {
            Node nodeDir = new Node(dirInfo.Name);

            FileInfo[] fileInfos = dirInfo.GetFiles();

            foreach (FileInfo info in fileInfos)
            {
                if (info.Extension == ".jpg" || info.Extension == ".png" || info.Extension == ".xml")
                {
                    nodeDir.AddNode(new Node(info.Name));
                }
            }

            nodeDirs.AddNode(nodeDir);
        }
        root.AddNode(nodeDirs);
        root.BuildPath();

        root.NodeToXMLFile(Path.Combine(Application.streamingAssetsPath, "StreamingAssets.xml"));
    }
}
