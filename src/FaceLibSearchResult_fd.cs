/// <summary>
/// The best match of a search in the face library: personID is the employee id as text ("" for
/// none), filename the face number, sim the similarity (-1 for none).
/// </summary>
public struct FaceLibSearchResult_fd
{
    public string personID;
    public string filename;
    public double sim;
    public int empID;
}
