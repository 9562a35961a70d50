using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using SimpleJSON;

public class urlError : MonoBehaviour
{
    private urlHandler _instance;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    public void setInstance(urlHandler urlh)
    {
        _instance = urlh;
    }

    /// <summary>
    /// Falls back to the shared urlHandler when setInstance was never called; closing the message
    /// restarts the request, so it acts as a retry.
    /// </summary>
    public void closeWindow()
    {
        if (_instance == null)
        {
            urlHandler.Instance.closeRetryMessage();
        }
        else
        {
            _instance.closeRetryMessage();
        }
    }
}
