/*
 * Runs one HTTP request at a time as a polled state machine on a persistent singleton. Callers
 * start a request with urlGet, urlPost or downloadFile, optionally after setUrl or setPlainJson.
 * They then poll isUrlFinished or getUrlState and read the outcome with getJsonData, getTextData
 * or getByteData, which by default reset the state to OFF. UpdateThread advances the state every
 * 0.2 seconds: URL sends the request, URL_WAIT watches for completion or timeout, and URL_GET
 * hands off to getResponse for default-endpoint calls or to getCutomData for calls with an
 * explicit URL. Flags such as _isPost and _isURLset persist until clearVars resets them.
 */
using System.Collections;
using System.Collections.Generic;
using System;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using SimpleJSON;

public class urlHandler : MonoBehaviour
{
    /// <summary>
    /// Holds the error text of the last failed attempt, set in getResponse and getCutomData; a
    /// later success does not clear it.
    /// </summary>
    public string errorMessage = "";

    // MASTER STATES
    enum State
    {
        /// <summary>
        /// getUrlState exposes these as ordinals, so OFF reads as 0, URL_GET as 4 and URL_DONE as
        /// 6.
        /// </summary>
        OFF, URL, URL_WAIT, URL_ERROR_WAIT, URL_GET, URL_GETTING, URL_DONE, URL_WTF
    };

    /// <summary>
    /// Replaced on every completion; after the last try fails it holds a ret of "error" with
    /// ERROR_GENERIC as status.
    /// </summary>
    JSONNode _response;
    /// <summary>
    /// _data and _text are filled only by successful replies and are reset to null at the start of
    /// each urlGet.
    /// </summary>
    private byte[] _data;
    private string _text;

    private UnityWebRequestAsyncOperation _ops;
    private UnityWebRequest _www;
    /// <summary>
    /// Sent only when _isPost is true; urlPost replaces it with a fresh form on each call.
    /// </summary>
    WWWForm _form;

    string _url;
    string _saveLoc;

    /// <summary>
    /// Remaining attempts. Both the timeout path and the error paths decrement it, and a request
    /// stops retrying once it reaches zero.
    /// </summary>
    int _tries;
    /// <summary>
    /// Seconds. It is given to UnityWebRequest and also bounds _timeoutCount, which grows by 12 per
    /// poll against a limit of _timeout × 60.
    /// </summary>
    int _timeout;
    int _timeoutCount;
    bool _isTimedOut;
    bool _isPost;
    bool _isLogin;
    bool _isJsonEncode;
    bool _isURLset;
    bool _isFileSave;

    public int urlCallCounter;

    GameObject Spinner;
    GameObject retryMsg;

    /// <summary>
    /// Written by UpdateThread, the reader coroutines and the public getters. Setting it to OFF
    /// ends the UpdateThread loop.
    /// </summary>
    volatile State _useState;

    // languages     
   public static string _URL = "https://server.example";
    public static string _URI = "/bio/face";

    /// <summary>
    /// Form field names for the session GUID and user id. setGUIDnUser can change them, and a login
    /// generates a GUID only while the key is still "guid".
    /// </summary>
    private static string _guidKey = "guid";
    private static string _userKey = "userid";
    private static string _guid;
    private static string _userid;
    private static string _version = "";

    private const string ERROR_NONE = "1";
    private const string ERROR_GENERIC = "2147483648"; // INT_MIN to string
    /// <summary>
    /// Static, so once any error matches the certificate checks, every later request attaches
    /// certHandler.
    /// </summary>
    private static bool isCertNotTrusted = false;
    CustomCertificateHandler certHandler;

    private static urlHandler _instance;

    /// <summary>
    /// AddComponent runs Awake on the new active object, and Awake assigns _instance, so the getter
    /// returns the new component.
    /// </summary>
    public static urlHandler Instance
    {
        get
        {
            if (_instance == null)
            {
                var go = new GameObject("urlHandler");
                go.AddComponent<urlHandler>();
            }

            return _instance;
        }
    }

    private void Awake()
    {
        _response = new JSONNode();

        // Only the first instance becomes the singleton and survives scene loads; the static GUID
        // and user id are reset only then.
        if (_instance == null)
        {
            _instance = this;
            _guid = "";
            _userid = "";
            DontDestroyOnLoad(gameObject);
        }

        certHandler = new CustomCertificateHandler();

        _www = new UnityWebRequest();
        _form = new WWWForm();
        // Restores the defaults: GET, JSON decoding on, default endpoint and no file save.
        clearVars();

        Debug.Log("awake url call");
        _useState = State.OFF;
        _isTimedOut = false;
    }

    void createSpinner()
    {
        Spinner = Instantiate(Resources.Load("Prefabs/SpinnerGroup")) as GameObject;
        GameObject go = Spinner.transform.Find("background").gameObject;

        GameObject MainCanvas = GameObject.Find("Canvas"); ;

        Spinner.transform.SetParent(MainCanvas.transform, false);
        go.GetComponent<RectTransform>().sizeDelta = MainCanvas.GetComponent<RectTransform>().sizeDelta;
        Spinner.SetActive(true);
    }

    IEnumerator UpdateThread()
    {
        do
        {
            switch (_useState)
            {
                case State.URL:
                    {
                        {
                            Debug.Log("make url call");
                            // _isPost stays set across retries, because clearVars runs only after
                            // success or when the result is read with clearing.
                            if (_isPost)
                            {
                                _www = UnityWebRequest.Post(_url, _form);
                                Debug.Log("FORM : " + _form);
                            }
                            else
                            {
                                _www = UnityWebRequest.Get(_url);
                            }

                            // Each pass builds a new request object, so once the flag is set the
                            // handler is attached on every attempt, with its host taken from the
                            // current URL.
                            if (isCertNotTrusted && _www.certificateHandler != certHandler)
                            {
                                certHandler.host = new Uri(_url).Host;
                                _www.certificateHandler = certHandler;
                            }
                            _www.timeout = _timeout;
                            _ops = _www.SendWebRequest();
                            _isTimedOut = false;
                            _timeoutCount = 0;
                            _useState = State.URL_WAIT;
                        }
                        break;
                    }
                case State.URL_WAIT:
                    {
                        if (_ops.isDone)
                        {
                            _useState = State.URL_GET;
                        }
                        else
                        {
                            // At 12 per 0.2-second poll, the counter passes _timeout × 60 after
                            // about _timeout seconds. With the default 32, the limit of 1920 is
                            // exceeded on the 161st poll, roughly 32 seconds.
                            _timeoutCount += 12;   // QUICK FIX FOR ADMIN
                            if (_timeoutCount > (_timeout * 60))
                            {
                                _isTimedOut = true;
                            }

                            if (_isTimedOut)
                            {
                                // A timeout retries by returning to URL, which sends a fresh
                                // request. With the default single try, it goes straight to the
                                // error result.
                                _tries--;
                                if (_tries > 0)
                                {
                                    _useState = State.URL;
                                }
                                else
                                {
                                    Debug.Log("ARE WE EVEN GETING HERE??");
                                    _response = JSON.Parse("{\"ret\":\"error\",\"status\":\"" + ERROR_GENERIC + "\"}");
                                    Destroy(Spinner);
                                    _useState = State.URL_DONE;
                                }
                            }
                        }
                        break;
                    }
                case State.URL_GET:
                    {
                        // Moving to URL_GETTING first keeps the next poll from starting the reader
                        // twice; the reader then sets URL or URL_DONE.
                        _useState = State.URL_GETTING;
                        Debug.Log("did we get to 3");
                        // Default-endpoint calls are parsed in getResponse, while setUrl and
                        // downloadFile calls collect raw bytes in getCutomData.
                        if (!_isURLset)
                            StartCoroutine(getResponse());
                        else
                            StartCoroutine(getCutomData());
                        break;
                    }
            }
            // No case handles URL_GETTING or URL_DONE, so those polls only wait; the do-while
            // exits once the state is OFF.
            yield return new WaitForSeconds(0.2f);
        } while (_useState != State.OFF);
    }

    public string getUserId
    {
        get
        {
            return _userid;
        }
    }

    public string getGUID()
    {
        return _guid;
    }

    /// <summary>
    /// The values set here are sent with every non-login POST under the given field names.
    /// </summary>
    public void setGUIDnUser(string guidKey, string guid, string userKey, string user)
    {
        _guidKey = guidKey;
        _userKey = userKey;
        _guid = guid;
        _userid = user;
    }

    public void setVersion(string version)
    {
        _version = version;
    }
    
    public int getUrlState
    {
        get
        {
            return (int)_useState;
        }
    }

    /// <summary>
    /// URL_DONE counts as free, so a new request may start before the previous result is read, and
    /// it replaces that result.
    /// </summary>
    bool isUrlBusy
    {
        get
        {
            return _useState != State.OFF && _useState != State.URL_DONE;
        }
    }

    public bool isUrlFinished
    {
        get
        {
            if (_useState != State.URL_DONE)
                return false;
            return true;
        }
    }

    void createRetryMessage()
    {

    }
    /// <summary>
    /// Re-entering URL resends the request with the current URL and form on the next poll.
    /// </summary>
    public void closeRetryMessage()
    {
        _useState = State.URL;
    }

    /// <summary>
    /// Clearing ends the request cycle, but the returned buffer is still the stored one, because
    /// clearVars leaves _data alone. An empty or missing body returns null.
    /// </summary>
    public byte[] getByteData(bool isClear = true)
    {
        if (isClear)
        {
            _useState = State.OFF;   // we don't want to get results more than once
            clearVars();
        }
        Debug.Log("GET CUTSOM DATA  --  " + _data?.Length);
        if (_data != null && _data.Length > 0)
            return _data;
        return null;
    }

    /// <summary>
    /// Same clearing rule as getByteData; empty or missing text returns null.
    /// </summary>
    public string getTextData(bool isClear = true)
    {
        if (isClear)
        {
            _useState = State.OFF;   // we don't want to get results more than once
            clearVars();
        }
        if (_text != null && _text.Length > 0)
            return _text;
        return null;
    }

    /// <summary>
    /// Returns _response even when isClear is false, so a caller can look at a finished result
    /// without ending the cycle.
    /// </summary>
    public JSONNode getJsonData(bool isClear = true)
    {
        Debug.Log("WHAT IS IS CLEAR " + isClear);
        if (isClear)
        {
            _useState = State.OFF;   // we don't want to get results more than once
            clearVars();
        }
        Debug.Log("WHAT IS IS STATE GET " +_useState);
        return _response;
    }

    /// <summary>
    /// Ignored while a request is in flight. The URL is used as given by the next urlGet or urlPost
    /// instead of _URL + _URI, and it routes the reply to getCutomData.
    /// </summary>
    public void setUrl(string url)
    {
        if (isUrlBusy)
            return;
        _url = url;
        _isURLset = true;
    }

    /// <summary>
    /// The next default-endpoint reply is kept as raw text in _text, with a fixed ret of "ok" as
    /// the response instead of a parsed body.
    /// </summary>
    public void setPlainJson()
    {
        if (isUrlBusy)
            return;
        _isJsonEncode = false;
    }

    /// <summary>
    /// Returns false and changes nothing while busy. The saved path is saveLoc + file and the
    /// request URL is url + file; for example, saveLoc "dir/" and file "a.bin" save to "dir/a.bin".
    /// The default timeout is 3600 seconds.
    /// </summary>
    public bool downloadFile(string saveLoc, string url, string file, int tries = 1, int timeout = 3600)
    {
        Debug.Log("WHERE IS URL BINARY?? - " + url + file);
        if (isUrlBusy)
            return false;
         _url = url + file;
        _isURLset = true;
        _saveLoc = saveLoc + file;
        _isFileSave = true;

        urlGet("", tries, timeout);
        return true;
    }

    /// <summary>
    /// Returns false and changes nothing while busy. Without a prior setUrl, the URL is rebuilt
    /// from _URL + _URI. A query such as "a=1" is appended as "?a=1".
    /// </summary>
    public bool urlGet(string query, int tries = 1, int timeout = 32)
    {
        Debug.Log("WHERE IS URL STATE?? - " + _useState);
        if (isUrlBusy)
        {
            return false;
        }
        _isTimedOut = false;
        _data = null;
        _text = null;

        if (!_isURLset)
        {
            _url = _URL + _URI;
        }
        _useState = State.URL;
        if (query.Length > 0)
        {
            _url += "?" + query;
            Debug.Log("WHAT IS THE TOTAL URL :" + _url);
        }
        _tries = tries;
        _timeout = timeout;
        Debug.Log("WHERE IS URL ?? - " + _url);

        // Every started request creates a spinner, and each completing path destroys it.
        createSpinner();

        StopAllCoroutines();   // the loop of the last request still runs until its result is read
        StartCoroutine(UpdateThread());
        return true;
    }

    /// <summary>
    /// Adds fields to the caller's Hashtable in place. A login with the default key gets a new
    /// GUID, a non-login gets the stored GUID and user id, and every call gets the version. A login
    /// with a custom GUID key adds neither. Values go through ToString, so each entry needs a
    /// non-null value.
    /// </summary>
    public bool urlPost(System.Collections.Hashtable array, bool isLogin = false, int tries = 1, int timeout = 32)
    {
        if (isUrlBusy)
        {
            return false;
        }
        _isLogin = isLogin;
        if(isLogin && _guidKey == "guid")
        {
            // The new GUID replaces the stored one at once, before the request completes.
            _guid = System.Guid.NewGuid().ToString();
            array[_guidKey] = _guid;
        }
        else if(!isLogin)
        {
            array[_guidKey] = _guid;
            array[_userKey] = _userid;
        }
        array["version"] = _version;

        Debug.Log("WHAT IS THE START OF URL "+ _useState);

        WWWForm form = new WWWForm();
        foreach (System.Collections.DictionaryEntry de in array)
            form.AddField(de.Key.ToString(), de.Value.ToString()); //In case we find a var that is not a string

        _form = form;
        _isPost = true;
        return urlGet("", tries, timeout);
    }

    void clearVars()
    {
        _isURLset = false;
        _isPost = false;
        _isJsonEncode = true;
        _isFileSave = false;
    }

    /// <summary>
    /// Runs only after URL_WAIT saw the request finish. On success, a non-empty body fills _data
    /// and _text, a download is written to _saveLoc, and _response is set to a status of ERROR_NONE
    /// instead of a parsed body.
    /// </summary>
    IEnumerator getCutomData()
    {
        yield return _www;
        Debug.Log("RESPONSE URL CUTSOM DATA  --  ");
        if (!_www.isNetworkError && !_www.isHttpError)
        {
            if (_www.downloadHandler.data.Length > 0)
            {
                _data = _www.downloadHandler.data;
            }
            if (_www.downloadHandler.text.Length > 0)
            {
                _text = _www.downloadHandler.text;
            }
            if (_isFileSave)
            {
                System.IO.File.WriteAllBytes(_saveLoc, _www.downloadHandler.data);
            }
            Destroy(Spinner);
            clearVars();
            _response = JSON.Parse("{\"status\":\"" + ERROR_NONE + "\"}");
            Debug.Log(" NO ERRRRORRRRRRRRR ----  " + _response);
            _useState = State.URL_DONE;
        }
        else
        {
            _tries--;
            errorMessage = _www.error;
            // Error text containing any of these substrings switches every later request to
            // certHandler, including the retry that follows.
            if(errorMessage.Contains("NOT_TRUSTED") || errorMessage.Contains("51") || errorMessage.Contains("Unknown"))
            {
                isCertNotTrusted = true;
            }
            if (_tries > 0)
            {
                _useState = State.URL;
            }
            else
            {
                _response = JSON.Parse("{\"ret\":\"error\",\"status\":\"" + ERROR_GENERIC + "\"}");
                Debug.Log("ERRRRORRRRRRRRR ----  " + _response);
                Destroy(Spinner);
                _useState = State.URL_DONE;
            }
        }
    }

    /// <summary>
    /// On success, _isJsonEncode chooses between parsing the body as JSON and keeping it as raw
    /// text. A login copies the userid field into the static user id that later posts send.
    /// </summary>
    IEnumerator getResponse()
    {
        yield return _www;
        Debug.Log("RESPONSE URL  --  ");
        if (!_www.isNetworkError && !_www.isHttpError)
        {
            if (_isJsonEncode)
            {
                _response = JSON.Parse(_www.downloadHandler.text);
            }
            else
            {
                _response = JSON.Parse("{\"ret\":\"ok\"}");
                _text = _www.downloadHandler.text;
            }
            Debug.Log("DATA  --  " + _www.downloadHandler.text);
            if (_isLogin)
            {
                _userid = (string)_response["userid"];
            }
            Destroy(Spinner);
            // clearVars runs before URL_DONE, so the next call starts from GET with JSON decoding
            // on.
            clearVars();
            _useState = State.URL_DONE;
        }
        else
        {
            _tries--;
            errorMessage = _www.error;
            if (errorMessage.Contains("NOT_TRUSTED") || errorMessage.Contains("51") || errorMessage.Contains("Unknown"))
            {
                isCertNotTrusted = true;
            }
            if (_tries > 0)
            {
                _useState = State.URL;
            }
            else
            {
                Debug.Log("NO DATA  !!  ");
                _response = JSON.Parse("{\"ret\":\"error\",\"status\":\"" + ERROR_GENERIC + "\"}");
                Destroy(Spinner);
                _useState = State.URL_DONE;
            }
        }
    }
}
