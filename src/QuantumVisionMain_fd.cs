/*
 * Drives a webcam face-detection screen. Initialize opens the camera and starts a coroutine that
 * copies model files; only when that coroutine ends does isInitialized become true, and that flag
 * gates all per-frame work. Each Update runs Processing, which pulls pixels into enrollCapture
 * (rescaled to 640x480 when the device delivers another size) and hands them to
 * ExternalFramework_fd for face rectangles. DrawRect then places a highlight on the largest face
 * and runs a steadiness check that can start the radar. TakeScreenshot either crops an enrollment
 * patch or starts a library comparison, and checkForMatch polls that comparison to show the
 * result; the screenshoting flag halts frame processing from capture until BackToCamera.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using System.IO;
using System;
using System.Linq;
using UnityEngine.Networking;

public class QuantumVisionMain_fd : MonoBehaviour
{
    /// <summary>
    /// Name of the scene object that carries this component; OnCanvasButtonClick_fd looks it up by
    /// this name.
    /// </summary>
    public static readonly string QUANTUM_VISION_SDK_OBJECT = "Quantum_Vision_SDK";
    /// <summary>
    /// Index 0 is the fallback device, used when no valid saved index exists and when
    /// SwitchCameraDevice wraps past the last device.
    /// </summary>
    public static readonly int DeviceCam_Back = 0;
    public static readonly int DeviceCam_Frontal = 1;

    /* Camera resolution */
    private readonly int referenceWidth = 800;
    /// <summary>
    /// Side length in pixels of the square crop GetScreenshootedFaces copies out of the 640x480
    /// frame.
    /// </summary>
    public readonly int maxEnrollSize = 250;
    /// <summary>
    /// Working frame size: the camera request, the enrollCapture buffer, the edge checks in
    /// DrawRect and the enrollment crop all assume 640x480.
    /// </summary>
    private readonly float camHeight = 480f;
    private readonly float camWidth = 640f;
    public Color32 frameColor = Color.magenta;

    /// <summary>
    /// Instruction text that setRadar restores when the radar is hidden; an empty string leaves the
    /// current text in place.
    /// </summary>
    private static string prevText;
    public GameObject containerCamera;

    public RawImage camImage;
    public bool switchImage = false;

    private WebCamTexture webCamTexture;
    private ExternalFramework_fd externalFramework;
    private KFaceForUnityExample_fd KFaceForUnityExample;
    private bool hasCamera = true;
    /// <summary>
    /// Largest face's x, y and height from the previous fresh detection; DrawRect subtracts it to
    /// get per-frame movement.
    /// </summary>
    private Vector3 delta = new Vector3(0, 0, 0);
    /// <summary>
    /// Movement summed since the radar started; if any component passes the thresholds, DrawRect
    /// cancels the radar.
    /// </summary>
    private Vector3 releaseAve = new Vector3(0, 0, 0);
    private static readonly float moveAveStart = 8f;
    /// <summary>
    /// Movement summed during the steadiness check. It starts at 8 on x and y, and every reset in
    /// DrawRect sets it to zero.
    /// </summary>
    private Vector3 moveAve = new Vector3(moveAveStart, moveAveStart, 0);
    /// <summary>
    /// Index of the largest face found by the last DrawRect, or -1 when there is none;
    /// TakeScreenshot does nothing while it is -1.
    /// </summary>
    private int rectIndex = -1;
    /// <summary>
    /// Seconds without admin-panel activity before Processing dims the screen to 0.
    /// </summary>
    private readonly float dimmerTimer = 60f;


    /// <summary>
    /// Device-count thresholds: switching is allowed only when there are more devices than
    /// SingleCamDevice.
    /// </summary>
    public static readonly int SingleCamDevice = 1;
    public static readonly int NoneCamDevice = 0;

    public Text cameraNotFoundHint;

    private bool isApplicationPaused = false;
    private bool isInitialized = false;
    private WebCamDevice[] devices;
    private int currentDeviceIndex = 0;
    /// <summary>
    /// Reset to the wait phase when the camera activity stops.
    /// </summary>
    private int currentScreenshotPhase;
    private readonly int ScreenshotPhase_Wait = 0;
    private volatile bool screenshoting = false; // use this to avoid calling TakeScreenshot several times during asynchronus process
    /// <summary>
    /// Public flag; DrawRect turns the highlight green and allows capture only while it is true.
    /// Start sets it false.
    /// </summary>
    public volatile bool isCanTakeScreenshot = false;
    /// <summary>
    /// Set by StartWebCamTexture; Processing does nothing until it is true.
    /// </summary>
    private bool cameraResolutionReady;
    private Texture2D frame;
    private Texture2D currentFrame;
    private Texture2D currentFrameWithoutFaces;
    private AudioSource myAudio;
    public AudioClip screenshotAudio;

    public GameObject rectangleHighlight;
    public GameObject radarObject;
    public GameObject profileUserContainer;
    public GameObject userMatchObj;
    public Text employeeName;
    public GameObject progressBar;
    public Text employeeNumber;
    public Text addlServerData;
    /// <summary>
    /// progressBarVar is the fill target, from 0 to 1. currentTimeDelta counts seconds since a
    /// result arrived, and the bar animates only while that count is below 1.
    /// </summary>
    private float progressBarVar = 0;
    private float currentTimeDelta = 0;
    public MainScript mainScript;
    public GameObject allThumbs;
    public GameObject messageDisplay;
    public GameObject enrollImage;
    public Text progressBarText;
    /// <summary>
    /// Latest detection from Frame; DrawRect and GetScreenshootedFaces read rectNum and rects, and
    /// the search calls receive it.
    /// </summary>
    private Caltaro_fd.FaceRecognitionResult faceResult;
    private Texture faceTexture;
    /// <summary>
    /// Steadiness state in DrawRect: 0 to 2 counts steady fresh frames, and 10 means the radar is
    /// running.
    /// </summary>
    private int deltaCount = 0;
    /// <summary>
    /// enrollCaptureRaw holds device-sized pixels while rescaling is on; enrollCapture is the
    /// 640x480 frame used for detection and enrollment crops.
    /// </summary>
    private Color32[] enrollCaptureRaw;
    private Color32[] enrollCapture;
    /// <summary>
    /// isScaleActive is true while the device size differs from 640x480. x/yActiveValue hold the
    /// last size seen.
    /// </summary>
    private bool isScaleActive = false;
    private int xActiveValue = 0;
    private int yActiveValue = 0;
    /// <summary>
    /// isStartCameraActivity records that a start with processing was requested. isCameraStarted
    /// becomes true once the first fresh frame has arrived and StartProcessing has run.
    /// </summary>
    private bool isStartCameraActivity = false;
    private bool isCameraStarted = false;

    private FaceLibSearchResult_fd resultOfSearch;
    /// <summary>
    /// Seconds the face has stayed in the green zone during the steadiness check; the radar needs
    /// more than 1 s.
    /// </summary>
    private float updateRectTimer = 0;

    void Start()
    {
        prevText = "";
        // Load saved variables if any
        currentDeviceIndex = GlobalVars.Instance.persist.camera > -1 && GlobalVars.Instance.persist.camera < WebCamTexture.devices.Length ? GlobalVars.Instance.persist.camera : 0;
        // No faces are known before the first Frame, so DrawRect keeps the highlight hidden.
        faceResult.rectNum = 0;
        isCanTakeScreenshot = false;
        ClearProfileVars();
        // Buffer of 640*480 = 307200 pixels; every Frame call replaces it with a new array.
        enrollCapture = new Color32[(int)(camWidth * camHeight)];

        isScaleActive = false;
        // Seeding with the working size means setReleaseActiveScale sees a change only when the
        // device delivers a different resolution.
        xActiveValue = (int)camWidth;
        yActiveValue = (int)camHeight;

        enrollImage.SetActive(false);
        rectangleHighlight.SetActive(false);
        isStartCameraActivity = false;
        isCameraStarted = false;

        // Saves the dimmer's starting brightness so SetMobileBrightness can restore it. Setting
        // the current value to -2, which no caller passes, makes the first call always apply its
        // value.
        lfBrightness = GetComponent<DralaLio.Common.Dimmer>().brightness;
        lfBrightnessCountdown = dimmerTimer;
        lfCurrentBrighness = -2;
    }

    public void StartInit()
    {
        Initialize();
    }

    /// <summary>
    /// Hides the profile panel and thumbs. Setting currentTimeDelta to 1 stops the progress-bar
    /// animation in checkForMatch.
    /// </summary>
    private void ClearProfileVars()
    {
        employeeName.text = "";
        profileUserContainer.SetActive(false);
        allThumbs.SetActive(false);
        progressBarVar = 0;
        progressBarText.text = progressBarVar.ToString("F");
        currentTimeDelta = 1;
    }

    // Update is called once per frame
    void Update()
    {
       // Processing runs even before initialization; in that case it only restores brightness.
       // checkForMatch waits for isInitialized, which the coroutine sets right after assigning
       // KFaceForUnityExample.
       Processing();
        if (isInitialized)
        {
            checkForMatch();
        }
    }

    void OnApplicationFocus(bool hasFocus)
    {
        isApplicationPaused = !hasFocus;
        Debug.Log("Is Application Paused: " + isApplicationPaused);
    }

    /// <summary>
    /// externalFramework is created in Initialize and the flag is set when the coroutine ends, so
    /// stopping is skipped before then and when there is no camera.
    /// </summary>
    public void AppWantToQuit()
    {
        if (hasCamera && isInitialized)
        {
            externalFramework.StopProcessing();
        }
    }

    public bool isVisionInitialized()
    {
        if (isInitialized)
        {
            return true;
        }
        else
        {
            return false;
        }

    }

    public bool isWebcamera()
    {
        // True only when a device was found at the last RestartCamera and model setup has
        // finished.
        if(hasCamera && isInitialized)
        {
            return true;
        } else
        {
            return false;
        }
    }

    public bool isScreenshoting()
    {
        return screenshoting;
    }

    /// <summary>
    /// lfBrightness holds the original brightness, lfCurrentBrighness the last requested value, and
    /// lfBrightnessCountdown the seconds left before dimming.
    /// </summary>
    private float lfBrightness;
    private float lfCurrentBrighness;
    private float lfBrightnessCountdown;
    /// <summary>
    /// A negative value (the default -1) restores the saved brightness and restarts the 60 s
    /// countdown; zero or more sets that brightness. The call acts only when the value changes, so
    /// Processing can call it every frame. For example, repeated SetMobileBrightness() calls reset
    /// the countdown once, and after SetMobileBrightness(0) the next default call restores
    /// brightness again.
    /// </summary>
    public void SetMobileBrightness(float f=-1)
    {
        if (lfCurrentBrighness != f)
        {
            if (f < 0)
            {
                GetComponent<DralaLio.Common.Dimmer>().brightness = lfBrightness;
                lfBrightnessCountdown = dimmerTimer;
            }
            else
            {
                GetComponent<DralaLio.Common.Dimmer>().brightness = f;
            }
        }
        lfCurrentBrighness = f;
    }

    /// <summary>
    /// Shows the camera container, initializes lazily and clears screenshoting. isInitialized may
    /// still be false on return because model copying runs in a coroutine. With isStartProcessing
    /// true, Processing later starts the framework on the first fresh frame; with false,
    /// StartWebCamTexture grabs a frame at once and unpauses the framework.
    /// </summary>
    public void StartCameraActivity(bool isStartProcessing = false)
    {
        containerCamera.SetActive(true);
        if (!isInitialized)
        {
            Initialize();
        }
        screenshoting = false;
        StartWebCamTexture(devices[currentDeviceIndex].name, currentDeviceIndex, isStartProcessing);
    }

    public void StopCameraActivity()
    {
        // Hides the view and sets screenshoting so Processing skips every frame. It then stops the
        // device and pauses the framework; switchImage is recomputed from the device count.
        containerCamera.SetActive(false);
        if (devices.Length == SingleCamDevice)
        {
            switchImage = false;
        }
        else if (devices.Length > SingleCamDevice)
        {
            switchImage = true;
        }
        currentScreenshotPhase = ScreenshotPhase_Wait;
        screenshoting = true;
        webCamTexture.Stop();
        externalFramework.SetPauseStatus(true);
    }

    public int GetCurrentCameraDevice()
    {
        return currentDeviceIndex;
    }

    private void Initialize()
    {
        // Keeps the screen awake, creates the framework, opens the camera and applies the flip
        // before starting the model-file coroutine.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        externalFramework = new ExternalFramework_fd();
        myAudio = GetComponent<AudioSource>();
        RestartCamera();
        setCameraFlip();
        StartCoroutine(intDirFilesCopy());
    }

    public void RestartCamera()
    {
        // Destroys the previous texture before building a new one for the selected device at
        // 640x480 and 30 fps.
        Destroy(webCamTexture);
         devices = WebCamTexture.devices;
        int deviceCount = devices.Length;
        // A saved camera index is reused while that device is still there.
        if (deviceCount >= SingleCamDevice)
        {
            if (GlobalVars.Instance.persist.camera > -1 && GlobalVars.Instance.persist.camera < deviceCount)
            {
                currentDeviceIndex = GlobalVars.Instance.persist.camera;
            }
            else
            {
                currentDeviceIndex = DeviceCam_Back;
            }

            hasCamera = true;
            // Switching is enabled only when more than one device exists.
            switchImage = (deviceCount > SingleCamDevice) ? true : false;

            webCamTexture = new WebCamTexture(devices[currentDeviceIndex].name, (int)camWidth, (int)camHeight, 30);
        }
        else if (deviceCount == NoneCamDevice)
        {
            switchImage = false;
            // With no device the hint shows and hasCamera is false, so capture and processing are
            // skipped.
            cameraNotFoundHint.enabled = true;
            hasCamera = false;

            webCamTexture = new WebCamTexture();
        }
        else
        {
            webCamTexture = new WebCamTexture();
        }

        // Hides the restart button once a texture exists again, whichever branch ran.
        mainScript.RestartCameraButton.SetActive(false);
    }
    

    public void setCameraFlip()
    {
        // Mirrors the displayed image by negating the x or y scale according to the GlobalVars
        // flags.
        camImage.transform.localScale = new Vector3((GlobalVars.Instance.isHorizonalFlip ? -1 : 1), (GlobalVars.Instance.isVerticaleFlip ? -1 : 1), 1);
    }

    public void SetCamImageSize()
    {
        camImage.GetComponent<RectTransform>().sizeDelta = CalculateCanvasImageResolution();
    }

    private void StartWebCamTexture(string deviceName, int index, bool startProcessing)
    {
        // The device name is reassigned only when startProcessing is true; otherwise the texture
        // keeps the device it was built with in RestartCamera. The not-found hint shows whenever
        // Play leaves the texture not playing.
        bool hasImage = false;
        Debug.Log("NAME " + deviceName + " AND Index " + index);
        if (startProcessing)
        {
            webCamTexture.deviceName = deviceName;
            currentDeviceIndex = index;
        }
        webCamTexture.Play();
        if(webCamTexture.isPlaying)
        {
            hasImage = true;
            cameraNotFoundHint.enabled = false;
        }
        else
        {
            cameraNotFoundHint.enabled = true;
        }
        // Set even when Play failed, so Processing's gate then depends on hasCamera and the other
        // flags.
        cameraResolutionReady = true;
        if (hasCamera)
        {
            SetCamImageSize();
            if (startProcessing)
            {
                isStartCameraActivity = true;
            }
            else
            {
                if(hasImage)
                {
                    Frame();
                    externalFramework.SetPauseStatus(false);
                }
            }
        }
    }

    public void SwitchCameraDevice()
    {
        // Ignored while a capture is in progress or with a single camera. The index advances and
        // wraps, for example with 2 devices 1 becomes 2 and then wraps to 0. It is persisted
        // before RestartCamera, which reads the saved index back.
        if (hasCamera && !screenshoting && switchImage)
        {
            webCamTexture.Stop();
            externalFramework.SetPauseStatus(true);
            
            currentDeviceIndex++;
            if (currentDeviceIndex >= devices.Length) {
                currentDeviceIndex = DeviceCam_Back;
            }
            GlobalVars.Instance.persist.camera = currentDeviceIndex;
            GlobalVars.Instance.savePersistData(null, true);
            RestartCamera();
            StartCameraActivity();
            // A nonzero adminPanelActive makes Processing restore brightness instead of counting
            // down to dimming.
            GlobalVars.Instance.adminPanelActive = 150;
        }
    }

    public string ConvertScreenToBase64JPG()
    {
        return externalFramework.ConvertScreenToBase64JPG();
    }

    public void JPGToXML(string filename, int index, bool isVertFlipped = false, bool isHorzFlipped = false)
    {
        externalFramework.JPGToXML(filename, index, isVertFlipped, isHorzFlipped);
    }

    public void LoadFaceLibrary()
    {
        externalFramework.LoadFaceLibrary();
    }
    private Vector2 CalculateCanvasImageResolution()
    {
        // With the 800 reference width: 800 * (480 / 640) = 600, so the image is sized 800x600.
        int canvasWidth = referenceWidth;

        float aspectRatio = camHeight / camWidth; // get aspect ratio of camera image
        int canvasHeight = Mathf.RoundToInt(canvasWidth * aspectRatio);
        return new Vector2(canvasWidth, canvasHeight);
    }

    private void SaveWebCamImageWithoutFaces()
    {
    }

    public void TakeScreenshot() {
        // Needs a camera and a detected face. In admin enrollment mode it crops an enrollment
        // patch; otherwise a successful SearchThePerson starts the library comparison coroutine
        // and pauses the camera. The shutter sound and white flash play in every case that passes
        // the first check.
        if (hasCamera && rectIndex > -1)
        {
            if (GlobalVars.Instance.adminPanelActive > 0 && GlobalVars.Instance.adminEnrollPos >= 0)
            {
                GetScreenshootedFaces();

            }
            else
            {
                if (KFaceForUnityExample.SearchThePerson(rectIndex, faceResult))
                {
                    if (GlobalVars.Instance.adminPanelActive > 0)
                    {
                        mainScript.adminCancelTest.SetActive(false);
                    }
                    // When a PIN is entered and verification is enabled, the PIN is parsed as an
                    // int and passed on; otherwise -1 is passed.
                    int lfVerify = -1;
                    if ((GlobalVars.Instance.pinCode.Length > 0) && (GlobalVars.Instance.persist.verify > 0))
                    {
                        lfVerify = int.Parse(GlobalVars.Instance.pinCode);
                    }
                    // Set before the coroutine starts so Processing and SwitchCameraDevice stay
                    // idle while the comparison runs.
                    screenshoting = true;
                    StartCoroutine(KFaceForUnityExample.CompareWithLibFaces(rectIndex, lfVerify, faceResult));
                    PauseScreenshot(true);
                }
            }
            if (mainScript.adminCatpureButton.activeSelf)
            {
                mainScript.adminCatpureButton.SetActive(false);
            }
            myAudio.PlayOneShot(screenshotAudio);
            mainScript.whiteCameraShot.SetActive(true);
        }
    }

    /// <summary>
    /// Pauses rather than stops the texture and leaves the container visible, unlike
    /// StopCameraActivity; BackToCamera resumes from here.
    /// </summary>
    public void PauseScreenshot(bool isScreenShot = true)
    {
        screenshoting = isScreenShot;
        webCamTexture.Pause();
        externalFramework.SetPauseStatus(true);
    }

    public void checkForMatch()
    {
       // Polled every frame. A currentStatus of -1 marks a finished comparison, and resetting it
       // to 0 makes the result display run once. A status of 1 adds frame time to the search
       // timer.
       float lfDeltaTime = Time.deltaTime;
        if ((KFaceForUnityExample != null) && (KFaceForUnityExample.currentStatus == -1))
        {

            profileUserContainer.SetActive(true);
            KFaceForUnityExample.currentStatus = 0;
            allThumbs.SetActive(false);
            messageDisplay.SetActive(false);
            addlServerData.text = "";
            Image enrollAddlImage = userMatchObj.GetComponent<Image>();
            // A match needs a non-empty personID and a similarity above the persisted farn
            // threshold; anything else shows the placeholder icon.
            if ((KFaceForUnityExample.flsr.personID != "") && (KFaceForUnityExample.flsr.sim > GlobalVars.Instance.persist.farn))
            {
                KFaceForUnityExample.flsr.empID = int.Parse(KFaceForUnityExample.flsr.personID);
                int lfX;
                Texture2D texTemp = GlobalVars.Instance.LoadImage(KFaceForUnityExample.flsr.personID, KFaceForUnityExample.flsr.filename);

                enrollAddlImage.sprite = Sprite.Create(texTemp, new Rect(0, 0, texTemp.width, texTemp.height), new Vector2());
                enrollAddlImage.color = new Color32(255, 255, 255, 255);
                // Maps similarity from -1..1 onto 0..1 and caps it at 1; for example sim 0.6 gives
                // (0.6 + 1) / 2 = 0.8.
                progressBarVar = (float)((KFaceForUnityExample.flsr.sim + 1.00)/2.00);
                if (progressBarVar > 1)
                {
                    progressBarVar = 1;
                }
                currentTimeDelta = 0;
                progressBarText.text = KFaceForUnityExample.flsr.sim.ToString("F");
                mainScript.runClock(true, KFaceForUnityExample.flsr.personID, KFaceForUnityExample.flsr.filename, KFaceForUnityExample.flsr.sim, 0, true);

                lfX = GlobalVars.Instance.ReturnEmployeeIndex(KFaceForUnityExample.flsr.empID);
                if (lfX >= 0)
                {
                    employeeName.text = GlobalVars.Instance.employeeDB[lfX].fullName;
                    string lfOld = GlobalVars.Instance.employeeDB[lfX].empNumber;
                    // An employee number stored as null or as the text "null" is shown blank.
                    employeeNumber.text = ((lfOld != null) && (lfOld != "null")) ? lfOld : "";
                }
                KFaceForUnityExample.flsr.personID = "";
            }
            else
            {
                enrollAddlImage.sprite = Resources.Load<Sprite>("User-Icon");
                enrollAddlImage.color = new Color32(205, 219, 223, 141);
                employeeName.text = "";
                employeeNumber.text = "";
                progressBarVar = 0;
                progressBarText.text = KFaceForUnityExample.flsr.sim.ToString("F");
                // With progressBarVar at 0 the fill stays at 0. The value 0.95 leaves only a short
                // window before the animation stops at 1.
                currentTimeDelta = 0.95f;
                mainScript.runClock(false, "", "", 1, 0, false);
            }
        }
        else if (KFaceForUnityExample.currentStatus == 1)
        {
            GlobalVars.Instance.searchTimerElapse += lfDeltaTime;
        }

        if (currentTimeDelta < 1)
        {
            // The fill grows linearly over one second. For example, with progressBarVar 0.8, after
            // 0.5 s the fill is 0.5 * 0.8 = 0.4.
            progressBar.GetComponent<Image>().fillAmount = currentTimeDelta * progressBarVar;
        }

        currentTimeDelta += lfDeltaTime;
    }


    public void finalMatchDraw(bool isSuccess, string str, Color32 col)
    {
        allThumbs.SetActive(true);
        messageDisplay.SetActive(true);
        RectTransform rtAllThumbs = allThumbs.GetComponent<RectTransform>();
        Image imgAllThumbs = allThumbs.GetComponent<Image>();
        Text tMessage = messageDisplay.GetComponent<Text>();
        tMessage.text = str;
        tMessage.color = col;
        // Success shows a green, upright thumbs image; failure shows it red and flipped by a
        // negative y scale.
        if (isSuccess)
        {
            rtAllThumbs.localScale = new Vector3(0.5f, 0.5f, 0);
            imgAllThumbs.color = new Color32(0, 255, 0, 255);
            string tempStr = GlobalVars.Instance.serverTimeStamp + "$" + GlobalVars.Instance.persist.company + "$" + GlobalVars.Instance.searchTimerElapse + " s";
            // Joins timestamp, company and search time with '$' and then turns every '$' into a
            // line break, including any '$' inside those values.
            addlServerData.text = tempStr.Replace('$', '\n');
        }
        else
        {
            rtAllThumbs.localScale = new Vector3(0.5f, -0.5f, 0);
            imgAllThumbs.color = new Color32(255, 0, 0, 255);
        }
    }

    public void BackToCamera()
    {
        // Clears the capture flag first so Processing resumes drawing. The texture restarts
        // without the processing flag, so StartWebCamTexture grabs a frame and unpauses the
        // framework immediately.
        screenshoting = false;

        if (devices.Length == SingleCamDevice)
        {
            switchImage = false;
        }
        else if (devices.Length > SingleCamDevice)
        {
            switchImage = true;
        }
        StartWebCamTexture(devices[currentDeviceIndex].name, currentDeviceIndex, false);
        ClearProfileVars();
        profileUserContainer.SetActive(false);
    }

    public void setFallbackText(string text)
    {
        prevText = text;
    }

    /// <summary>
    /// With isTake true, shows the radar and the hold-still instruction. Otherwise it hides the
    /// radar and restores prevText only when asked, when capture is allowed and when prevText is
    /// not empty.
    /// </summary>
    public void setRadar(bool isTake = true, bool isChangeText = false)
    {
        if (isTake)
        {
            radarObject.SetActive(true);
            mainScript.whiteCameraShot.SetActive(false);
            mainScript.textInstructTop.text = "Don't move, taking picture.";
        }
        else
        {
            radarObject.SetActive(false);
            mainScript.whiteCameraShot.SetActive(true);
            if (isChangeText && isCanTakeScreenshot && prevText != "")
            {
                mainScript.textInstructTop.text = prevText;
            }
        }

    }

    public bool CheckCameraStarted()
    {
        return isCameraStarted;
    }

    private void Processing()
    {
        bool IsFrame = false;        
        // Work runs only when initialized, not capturing, with a camera and after
        // StartWebCamTexture; in every other case it restores brightness.
        if (isInitialized && !screenshoting && hasCamera && cameraResolutionReady)
        {
            if (!isCameraStarted)
            {
                // The first phase waits for a requested start and a fresh camera frame before
                // handing the buffer to StartProcessing.
                if (isStartCameraActivity && webCamTexture.isPlaying && webCamTexture.didUpdateThisFrame)
                {
                    isCameraStarted = true;
                    mainScript.textBox.text = "";
                    Frame();
                    externalFramework.StartProcessing((int)camWidth, (int)camHeight, enrollCapture);
                }
            }
            else
            {
                if (webCamTexture.isPlaying)
                {
                    // A new frame is detected only when GetSyncronize returns false. IsFrame tells
                    // DrawRect whether faceResult is new, since only new detections count toward
                    // steadiness.
                    if (!externalFramework.GetSyncronize())
                    {
                        IsFrame = true;
                        Frame();
                    }
                    camImage.texture = webCamTexture;
                    rectIndex = DrawRect(IsFrame);
                    // The dimming countdown runs only while the admin panel counter is 0; any
                    // other value keeps full brightness.
                    if (GlobalVars.Instance.adminPanelActive == 0)
                    {
                        lfBrightnessCountdown -= Time.deltaTime;
                        if (lfBrightnessCountdown < 0)
                        {
                            SetMobileBrightness(0);
                        }
                    }
                    else
                    {
                        SetMobileBrightness();
                    }
                }
            }
        } else
        {
            SetMobileBrightness();
        }
    }

    private void setReleaseActiveScale()
    {
        // A size change allocates a raw buffer and turns rescaling on. Rescaling turns off on a
        // later frame that is back at 640x480. For example, 1280x720 turns it on; a return to
        // 640x480 first counts as a change and rescales once at 1:1, then the next frame turns it
        // off.
        if ((webCamTexture.width != xActiveValue) || (webCamTexture.height != yActiveValue))
        {
            isScaleActive = true;
            xActiveValue = webCamTexture.width;
            yActiveValue = webCamTexture.height;
            enrollCaptureRaw = new Color32[webCamTexture.width * webCamTexture.height];
        }
        else
        {
            if ((isScaleActive) && (webCamTexture.width == camWidth) && (webCamTexture.height == camHeight))
            {
                isScaleActive = false;
            }
        }
    }


    private int DrawRect(bool IsFrame)
    {
        // Maps camera coordinates into camImage's rect. lfRatio is view width over 640, so an
        // 800-wide view gives 1.25.
        float lfViewHeight = camImage.rectTransform.rect.height;
        float lfViewWidth = camImage.rectTransform.rect.width;
        float lfRatio = (lfViewWidth/camWidth);
        int maxRectIndex = -1;

        // With no faces, the highlight hides and all steadiness state resets.
        if (faceResult.rectNum == 0)
        {
            setRadar(false, true);
            rectangleHighlight.SetActive(false);
            deltaCount = 0;
            updateRectTimer = 0;
            moveAve = new Vector3(0f, 0f, 0f);
            if (mainScript.adminCatpureButton.activeSelf)
            {
                mainScript.adminCatpureButton.SetActive(false);
            }
        }
        else
        {
            float lfMaxRect = 0;
            Caltaro_fd.KRect[] rects = new Caltaro_fd.KRect[faceResult.rectNum];
            rects = faceResult.rects;
            Image imgRectangleHighlight = rectangleHighlight.GetComponent<Image>();

            maxRectIndex = 0;
            // Picks the face with the largest area; a tie keeps the earlier index, and all-zero
            // areas leave index 0.
            for (int lfX = 0; lfX < faceResult.rectNum; lfX++)
            {
                float lfTemp = rects[lfX].width * rects[lfX].height;
                if (lfTemp > lfMaxRect)
                {
                    lfMaxRect = lfTemp;
                    maxRectIndex = lfX;
                }
            }

            // A rectangle touching or crossing the frame edge is handled like no face, for example
            // x 500 with width 140 reaches 640 and is rejected. Its index is still returned.
            if ((rects[maxRectIndex].width + rects[maxRectIndex].x >= camWidth) ||
                (rects[maxRectIndex].height + rects[maxRectIndex].y >= camHeight) ||
                (rects[maxRectIndex].x < 0) || (rects[maxRectIndex].y < 0))
            {
                setRadar(false, true);
                rectangleHighlight.SetActive(false);
                deltaCount = 0;
                updateRectTimer = 0;
                moveAve = new Vector3(0f, 0f, 0f);
                if (mainScript.adminCatpureButton.activeSelf)
                {
                    mainScript.adminCatpureButton.SetActive(false);
                }
            }
            else
            {
                RectTransform rtRectangleHighlight = rectangleHighlight.GetComponent<RectTransform>();
                // The offset is measured from the view centre. For example, with ratio 1.25 in an
                // 800-wide view, x 200 and width 160 give -400 + 100 + 250 = -50.
                float lfOffsetX = -(lfViewWidth / 2) + (rects[maxRectIndex].width * lfRatio / 2) + rects[maxRectIndex].x * lfRatio;
                float lfOffsetY;

                if (!GlobalVars.Instance.isCaptureNeedVertFlip)
                {
                    lfOffsetY = -(lfViewHeight / 2) + (rects[maxRectIndex].height * lfRatio / 2) + rects[maxRectIndex].y * lfRatio;
                }
                else
                {
                    // When captures need a vertical flip, the y offset is mirrored about the view
                    // centre.
                    lfOffsetY = (lfViewHeight / 2) - (rects[maxRectIndex].height * lfRatio / 2) - rects[maxRectIndex].y * lfRatio;
                }
                // Height relative to 142 scales the height-change tolerance 30 * lfScale: height
                // 142 allows 30, and height 284 allows 60.
                float lfScale = rects[maxRectIndex].height/142f;
                // In enrollment mode an area above 52900 turns the box red and resets steadiness;
                // GetScreenshootedFaces rejects the same area.
                if (lfMaxRect > 52900 && GlobalVars.Instance.adminEnrollPos > -1)
                {
                    imgRectangleHighlight.color = new Color32(255, 0, 0, 255);
                    setRadar(false, false);
                    deltaCount = 0;
                    updateRectTimer = 0;
                    mainScript.EnrollMessages(2);
                    if (mainScript.adminCatpureButton.activeSelf)
                    {
                        mainScript.adminCatpureButton.SetActive(false);
                    }
                    moveAve = new Vector3(0f, 0f, 0f);
                } else if (lfMaxRect > 20164 && isCanTakeScreenshot)
                {
                    // An area above 20164 while capture is allowed turns the box green. A 150x150
                    // face (22500) qualifies and a 140x140 face (19600) does not. Outside
                    // enrollment this also covers areas above 52900.
                    imgRectangleHighlight.color = new Color32(0, 255, 0, 255);
                    SetMobileBrightness();
                    // Manual mode only shows the capture button; auto mode runs the timed
                    // steadiness check below.
                    if (!GlobalVars.Instance.persist.isAutoCapture)
                    {
                        if (!mainScript.adminCatpureButton.activeSelf)
                        {
                            mainScript.adminCatpureButton.SetActive(true);
                        }
                        mainScript.whiteCameraShot.SetActive(false);
                    } else
                    {
                        updateRectTimer += Time.deltaTime;
                        if (IsFrame)
                        {
                            if (GlobalVars.Instance.adminEnrollPos > -1)
                            {
                                mainScript.EnrollMessages(3);
                            }

                            // Cohesion check
                            if (deltaCount <= 2)
                            {
                                if (deltaCount < 2) {
                                    deltaCount++;
                                }
                                moveAve += new Vector3((rects[maxRectIndex].x - delta.x),
                                                         (rects[maxRectIndex].y - delta.y),
                                                         (rects[maxRectIndex].height - delta.z));
                                if ((System.Math.Abs(moveAve.x) > 26) ||
                                    (System.Math.Abs(moveAve.y) > 26) ||
                                    (System.Math.Abs(moveAve.z) > (30 * lfScale))
                                    )
                                {
                                    moveAve = new Vector3(0f, 0f, 0f);
                                    deltaCount = 0;
                                    updateRectTimer = 0;
                                }
                                else
                                if ((deltaCount == 2) && (updateRectTimer > 1.0f))
                                {
                                    releaseAve = new Vector3(0f, 0f, 0f);
                                    deltaCount = 10;
                                    setRadar();
                                }
                            }
                            else
                            {
                               // Release phase: movement since the radar started is checked
                               // against the same limits, and exceeding them hides the radar and
                               // returns to the cohesion phase.
                               releaseAve += new Vector3((rects[maxRectIndex].x - delta.x),
                                                         (rects[maxRectIndex].y - delta.y),
                                                         (rects[maxRectIndex].height - delta.z));
                               if ((System.Math.Abs(releaseAve.x) > 26) ||
                                    (System.Math.Abs(releaseAve.y) > 26) ||
                                    (System.Math.Abs(releaseAve.z) > (30 * lfScale))
                                    )
                                {
                                    moveAve = new Vector3(0f, 0f, 0f);
                                    deltaCount = 0;
                                    updateRectTimer = 0;
                                    setRadar(false, true);
                                }
                            }
                            // Stores this detection as the reference for the next fresh frame.
                            delta.x = rects[maxRectIndex].x;
                            delta.y = rects[maxRectIndex].y;
                            delta.z = rects[maxRectIndex].height;
                        }
                    }
                }
                else
                {
                    // A small face, or capture not allowed, shows yellow, restores brightness and
                    // resets steadiness.
                    SetMobileBrightness();
                    imgRectangleHighlight.color = new Color32(255, 255, 0, 255);
                    setRadar(false, false);
                    if (GlobalVars.Instance.adminEnrollPos > -1)
                    {
                        mainScript.EnrollMessages(1);
                    }
                    deltaCount = 0;
                    updateRectTimer = 0;
                    if (mainScript.adminCatpureButton.activeSelf)
                    {
                        mainScript.adminCatpureButton.SetActive(false);
                    }
                    moveAve = new Vector3(0f, 0f, 0f);
                }
                rectangleHighlight.SetActive(true);
                rtRectangleHighlight.localPosition = new Vector3(lfOffsetX, lfOffsetY, 0);
                // The highlight size is the face rectangle scaled by the same ratio as its
                // position.
                rtRectangleHighlight.sizeDelta = new Vector2(rects[maxRectIndex].width * lfRatio, rects[maxRectIndex].height * lfRatio);
            }
        }
        return maxRectIndex;
    }

    public bool GetScreenshootedFaces()
    {
      
        // Crops a fixed square around the largest face from the 640x480 buffer. It returns false
        // when there is no face or the area is above 52900 or at most 20164. Otherwise it stores
        // the crop and continues enrollment.
        if (faceResult.rectNum > 0)
        {
            float lfMaxRect = 0;
            Caltaro_fd.KRect[] rects = new Caltaro_fd.KRect[faceResult.rectNum];
            rects = faceResult.rects;
            int maxRectIndex = 0;
            int lfX;
            for (lfX = 0; lfX < faceResult.rectNum; lfX++)
            {
                float lfTemp = rects[lfX].width * rects[lfX].height;
                if (lfTemp > lfMaxRect)
                {
                    lfMaxRect = lfTemp;
                    maxRectIndex = lfX;
                }
            }

            // Half the margin around the face. For example, width 160 gives (250 - 160) / 2 = 45.
            float lfTempWidth = (maxEnrollSize - rects[maxRectIndex].width) / 2;
            float lfTempHeight;

            float lfOffX = rects[maxRectIndex].x;
            float lfOffY = rects[maxRectIndex].y;
            if (lfMaxRect > 52900)
            {
                return false;
            }
          else if (lfMaxRect > 20164)
            {

                // Keeps the square inside the frame horizontally. x 420 gives 375; x 500 would end
                // at 705, so the square is pinned at 640 - 250 = 390; x 30 would start below 0, so
                // it is pinned at 0.
                if ((camWidth - (lfOffX - lfTempWidth + maxEnrollSize)) < 0)
                {
                    lfOffX = camWidth - maxEnrollSize;
                }
                else
                {
                    if ((lfOffX - lfTempWidth) < 0)
                    {
                        lfOffX = 0;
                    }
                    else
                    {
                        lfOffX -= lfTempWidth;
                    }
                }

                // The same clamp applied to the 480 px height.
                lfTempHeight = (maxEnrollSize - rects[maxRectIndex].height) / 2;
                if ((camHeight - (lfOffY - lfTempHeight + maxEnrollSize)) < 0)
                {
                    lfOffY = camHeight - maxEnrollSize;
                }
                else
                {
                    if ((lfOffY - lfTempHeight) < 0)
                    {
                        lfOffY = 0;
                    }
                    else
                    {
                        lfOffY -= lfTempHeight;
                    }
                }
                Color32[] imgAdjusted = new Color32[maxEnrollSize * maxEnrollSize];
                int i = 0;
                if (GlobalVars.Instance.isCaptureNeedVertFlip)
                {
                    // Mirrors the crop row when captures are vertically flipped, matching the
                    // mirrored highlight. For example, y 100 becomes 480 - 100 - 250 = 130.
                    lfOffY = camHeight - lfOffY - maxEnrollSize;
                }
                // Copies row by row into a 250*250 = 62500 pixel array, reading index row * 640 +
                // column.
                for (int lfY = (int)lfOffY; lfY < (lfOffY + maxEnrollSize); lfY++)
                {
                    for (lfX = (int)lfOffX; lfX < (lfOffX + maxEnrollSize); lfX++)
                    {
                        imgAdjusted[i++] = enrollCapture[lfY * (int)camWidth + lfX];
                    }
                }
                // ElementAtOrDefault yields null past the list end, so a new position is appended
                // at the end and an existing one is overwritten.
                if (GlobalVars.Instance.adminEnrollList.ElementAtOrDefault(GlobalVars.Instance.adminEnrollPos) == null)
                {
                    GlobalVars.Instance.adminEnrollList.Add(imgAdjusted);
                } else
                {
                    GlobalVars.Instance.adminEnrollList[GlobalVars.Instance.adminEnrollPos] = imgAdjusted;
                }
                mainScript.AdminContinueEnrollment();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Nearest-neighbour resize in row-major order. For 1280x720 to 640x480, target (100, 50) reads
    /// source x floor(100 / 640 * 1280) = 200 and y floor(50 / 480 * 720) = 75, which is index 75 *
    /// 1280 + 200 = 96200.
    /// </summary>
    public Color32[] ResizeTexture(Color32[] aSourceColor, float sourceWidth, float sourceHeight, float xWidth, float xHeight)
    {
        int i;
        Vector2 sourceSize = new Vector2(sourceWidth, sourceHeight);
        int xLength = (int)xWidth * (int)xHeight;
        Color32[] aTargetColor = new Color32[xLength];
        Vector2 pixelUV;
        for (i = 0; i < xLength; i++)
        {
            float x = (i % xWidth);
            float y = Mathf.Floor(i / xWidth);
            pixelUV.x = Mathf.Floor((x / xWidth) * sourceSize.x);
            pixelUV.y = Mathf.Floor((y / xHeight) * sourceSize.y);
            int sourceIndex = (int)(pixelUV.y * sourceSize.x + pixelUV.x);
            aTargetColor[i] = aSourceColor[sourceIndex];
        }
        return aTargetColor;
    }

    void Frame()
    {

        // Checks the device size first, so the buffer is rescaled whenever the camera does not
        // deliver 640x480.
        setReleaseActiveScale();
        if (isScaleActive)
        {
            enrollCaptureRaw = webCamTexture.GetPixels32();
            enrollCapture = ResizeTexture(enrollCaptureRaw, webCamTexture.width, webCamTexture.height, camWidth, camHeight);
        }
        else
        {
            enrollCapture = webCamTexture.GetPixels32();
        }

        // Detection always runs on the 640x480 buffer, which keeps face rectangles in the
        // coordinates DrawRect and the crop expect.
        faceResult = externalFramework.GetFaceData(enrollCapture);
    }

    /// <summary>
    /// Makes sure the model files exist under rootPath/Models and copies any missing or empty file
    /// from StreamingAssets. The framework is initialized and isInitialized set only after every
    /// file is handled.
    /// </summary>
    IEnumerator intDirFilesCopy()
    {
        string srcDir, dstDir;
        string[] fileArray = { "detector.bin", "alignLite.bin", "mobilefacenet.bin", "mobilefacenet.param", "detectorLite.bin" };


        srcDir = Path.Combine(Application.streamingAssetsPath, "Models");
        dstDir = Path.Combine(GlobalVars.Instance.rootPath, "Models");

        if (!Directory.Exists(dstDir))
        {
            Directory.CreateDirectory(dstDir);
        }
        foreach (string s in fileArray)
        {
            var dstPath = Path.Combine(dstDir, s);
            var srcPath = Path.Combine(srcDir, s);
            FileInfo fi = new FileInfo(dstPath);

            // The || short-circuits, so Length is read only for files that exist.
            if ((!File.Exists(dstPath)) || (fi.Length == 0))
            {
                // On Android, streaming assets sit inside the package, so they are read through
                // UnityWebRequest instead of File APIs.
                if (Application.platform == RuntimePlatform.Android)
                {
                    UnityWebRequest www = UnityWebRequest.Get(srcPath);
                    yield return www.SendWebRequest();
                    File.WriteAllBytes(dstPath, www.downloadHandler.data);
                    www.Dispose();
                }
                else
                {
                    File.WriteAllBytes(dstPath, File.ReadAllBytes(srcPath));
                }
            }
        }

        KFaceForUnityExample = externalFramework.initialize();
        isInitialized = true;
    }
}
