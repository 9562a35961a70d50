/*
 * Builds a small Caltaro Node tree by hand and checks paths, lookups and an XML round trip.
 * BuildPath must run after the children are added, so that each path joins the parent names with
 * "/".
 */
using Caltaro;
using Xunit;

public class NodeTests
{
    private static Node Tree()
    {
        Node root = new Node("root");
        Node models = new Node("Models");
        models.AddNode(new Node("a.bin"));
        Node lib = new Node("FaceLib");
        Node person = new Node("id1");
        person.AddNode(new Node("1.jpg"));
        lib.AddNode(person);
        lib.AddNode(new Node("empty"));
        root.AddNode(models);
        root.AddNode(lib);
        root.BuildPath();
        return root;
    }

    [Fact]
    public void PathsAndLookups()
    {
        Node root = Tree();
        Assert.Equal("root/FaceLib/id1/1.jpg", root.GetChild("FaceLib/id1/1.jpg").path);
        // Leading, doubled and trailing slashes are ignored, and an empty path returns the root
        // itself.
        Assert.Same(root.GetChild("FaceLib/id1"), root.GetChild("/FaceLib//id1/"));
        Assert.Same(root, root.GetChild(""));
        Assert.Null(root.GetChild("FaceLib/id2/1.jpg"));
        // A node without children counts as a file, even one named "empty"; id1 has a child and
        // counts as a directory.
        Assert.Equal(new[] { "empty" }, root.GetChild("FaceLib").GetFileNames());
        Assert.Equal(new[] { "id1" }, root.GetChild("FaceLib").GetDirectoryNames());
    }

    [Fact]
    public void XmlRoundTrip()
    {
        Node copy = new Node(".");
        copy.XMLStrToNode(Tree().NodeToXMLStr());
        copy.BuildPath();
        Assert.Equal("root", copy.filename);
        // The copy takes filename "root" from the XML, yet the paths built afterwards begin with
        // its constructor name ".".
        Assert.Equal("./FaceLib/id1/1.jpg", copy.GetChild("FaceLib/id1/1.jpg").path);
        Assert.Single(copy.GetChild("Models").GetFileNodes());
    }
}
