using UnityEngine;
using UnityEngine.UI;
using Ricimi;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Threading;
#if UNITY_ANDROID
using UnityEngine.Android;
#endif

public class MainScript : MonoBehaviour {

    public const int CLOCK_DATA_TIMEOUT = 1500;

    public const int CLOCK_PINFACE_COUNTDOWN = 30;

    public const int ADMIN_TIMEOUT = 300;

    public QuantumVisionMain_fd quantum;

    public GameObject loginButton;
    public GameObject registerButton;
    public GameObject selectButton;

    public GameObject serverTime;

    public Text textBox;

    public GameObject numberPad;
    public GameObject faceCaptureTrigger;
    public GameObject enterPinTrigger;
    public GameObject button0;
    public GameObject button1;
    public GameObject button2;
    public GameObject button3;
    public GameObject button4;
    public GameObject button5;
    public GameObject button6;
    public GameObject button7;
    public GameObject button8;
    public GameObject button9;
    public Text textInstructTop;
    public Text textInstructBottom;

    public Text statLine;


    public GameObject adminPanel;
    public Image adminButtonIcon;
    public Text adminButtonText;
    private bool isAdminButtonOn;
    private bool isWantToQuit;

    public GameObject adminEnroll;
    public GameObject adminTest;
    public GameObject adminReEnroll;
    public GameObject adminClockData;
    public GameObject adminDBupdate;
    public GameObject adminSwitchCamera;
    public GameObject adminQuitApp;
    public GameObject adminCloseButton;
    public GameObject adminButtonCoverup;
    public GameObject adminJobSelect;

    public Text adminCaptureText;

    public GameObject adminPrivacy;

    public GameObject faceCaptureText;

    public GameObject faceCaptureLogo;

    public GameObject adminCancelTest;

    public GameObject RestartCameraButton;

    public GameObject adminCatpureButton;

    public GameObject whiteCameraShot;

    public GameObject validateButton;
    public GameObject privacyButton;

    private string appState = "null";

    private GameObject loginPopup;
    private GameObject selectPopup;
    private GameObject registerPopup;
    private GameObject jobsPopup;
    private GameObject enrollPopup;
    private GameObject alertPopup;

    private bool isRunDatabase;
    private bool isRunClockData;

    private bool isNumberPadActive;

    private enum SetPad
    {
        OFF,
        INIT,
        FACEPIN,
        SHOT,
        CODE,
        ENTERINGPIN,
        ENTERINGCODE,
        TESTFACE,
        ENROLLFACE
    };

    private int clockTimeout;
    private int clockDataTimer;

    private int clockPinFaceTimer;
    private int jobCodeLen;

    private string jobEmpId;
    private string jobFace;
    private double jobDsim;
    private int jobIndex;
    private bool isProductLaunched;

    private SetPad _setPad;
    private int currentEnrollMsg;

    // Use this for initialization
    void Awake()
    {
        Application.targetFrameRate = 60;
        Screen.sleepTimeout = SleepTimeout.NeverSleep; //.NeverSleep = -1;
        Application.wantsToQuit += WantsToQuit;

        isProductLaunched = false;

        isRunDatabase = false;
        isRunClockData = false;
        isWantToQuit = false;
        clockTimeout = 0;
        clockPinFaceTimer = 0;

        clockDataTimer = CLOCK_DATA_TIMEOUT;

        appState = "null";

        loginButton.SetActive(false);
        registerButton.SetActive(false);
        selectButton.SetActive(false);
        validateButton.SetActive(false);
        privacyButton.SetActive(false);
        adminPrivacy.SetActive(false);

        textInstructTop.text = "";
        textInstructBottom.text = "";
        statLine.text = "";

        isNumberPadActive = false;
        GlobalVars.Instance.isNumberPadInteractable = false;
        numberPad.SetActive(false);
        faceCaptureTrigger.SetActive(false);
        enterPinTrigger.SetActive(false);

        serverTime.SetActive(false);
        GlobalVars.Instance.isLocalTimeOn = false;

        textBox.text = "";


        RestartCameraButton.SetActive(false);

        jobCodeLen = 0;

        setAdminButton(true);
        setAdminButton(false);

        adminCatpureButton.SetActive(false);

        whiteCameraShot.SetActive(true);

        faceCaptureText.SetActive(true);
        faceCaptureLogo.SetActive(true);


        // Start IEnumerator Update Thread last
        StartCoroutine(UpdateThread());
        StartCoroutine(WaitForInit());



    }

    private void Start()
    {
        SystemChecks.DisableMinimize();
    }

    private bool WantsToQuit()
    {
        if (GlobalVars.Instance.adminPanelActive > 0 || quantum.isWebcamera() == false || GlobalVars.Instance.persist.isLoaded == false ||
            registerButton.activeSelf == true || loginButton.activeSelf == true)
        {
            return true;
        }

        isWantToQuit = true;
        OpenAdminLogin();

        return false;
    }

    public void QuitNow()
    {
        quantum.AppWantToQuit();
        Application.Quit();
    }

    private void setAdminButton(bool b)
    {
        Color32 col = new Color32(58, 78, 97, 32);

        if (b)
        {
            adminPanel.SetActive(false);
            GlobalVars.Instance.adminPanelActive = 0; // override timing
            col = new Color32(58, 78, 97, 255);
        }

        adminButtonIcon.raycastTarget = b;
        adminButtonText.raycastTarget = b;

        adminButtonIcon.color = col;
        adminButtonText.color = col;
        isAdminButtonOn = b;
    }

    public void CloseAdminPanel(bool isRePin = false)
    {
        if (isRePin == true)
        {
            LockManager.LockButtonClicked();
        }
        isWantToQuit = false;

        quantum.StartCameraActivity(false);
        SetNumberPad(SetPad.INIT);
    }

    private void InitAdminPanel()
    {
        LockManager.UnlockButtonClicked();

        adminPanel.SetActive(true);
        setAdminButton(false);

        quantum.StartCameraActivity(false);

        ContinueAdminMode();

        if (isNumberPadActive == true)
        {
            isNumberPadActive = false;
            GlobalVars.Instance.isNumberPadInteractable = false;
            numberPad.SetActive(false);
        }

        if (quantum.switchImage == true)
        {
            adminSwitchCamera.SetActive(true);
        }
        else
        {
            adminSwitchCamera.SetActive(false);
        }

        if (GlobalVars.Instance.clockLocalData.Count > 0)
        {
            adminClockData.SetActive(true);
        }
        else
        {
            adminClockData.SetActive(false);
        }

        if(GlobalVars.Instance.persist.jobsProject > 0)
        {
            adminJobSelect.SetActive(true);
        }
        else
        {
            adminJobSelect.SetActive(false);
        }

        if (GlobalVars.Instance.persist.isAutoCapture == true)
        {
            adminCaptureText.text = "Touch Free Mode";
        }
        else
        {
            adminCaptureText.text = "One-Touch Mode";
        }

        if (GlobalVars.Instance.employeeDB.Count > 0)
        {
            adminEnroll.SetActive(true);
            adminTest.SetActive(true);
            adminReEnroll.SetActive(true);
        }
        else
        {
            adminEnroll.SetActive(false);
            adminTest.SetActive(false);
            adminReEnroll.SetActive(false);
        }

        adminDBupdate.SetActive(true);
        adminCloseButton.SetActive(true);
        adminQuitApp.SetActive(true);
    }

    IEnumerator WaitForInit()
    {

        if (SystemChecks.HasAvxSupport() == false)
        {
            textBox.text = "This application requires AVX (Advanced Vector Extensions) to operate and none were found! Program cannot continue!";
            yield break;
        }

        if (SystemChecks.HasLibpng() == false)
        {
            textBox.text = "This application requires LibPng 1.6.36 or better to operate! This libary should have installed with this app! Program connot continue!";
            yield break;
        }

        quantum.StartInit();

        while (quantum.isVisionInitialized() == false)
        {
            yield return new WaitForSeconds(0.2f);
        }

        int c = 0;

        yield return new WaitForSeconds(1f);

        while (quantum.isWebcamera() == false && c < 5)
        {
            textBox.text = "Locating Camera ...";
            yield return new WaitForSeconds(1f);
            c++;
            quantum.RestartCamera();
        }

        if (quantum.isWebcamera() == false)
        {
            textBox.text = "This application requires a camera and none was found, or permisssion is needed. Tap 'Try Again'.  If this persists, check your settings.";
            quantum.radarObject.SetActive(false);
            quantum.rectangleHighlight.SetActive(false);
            RestartCameraButton.SetActive(true);

            // No Webcam detected, wait for one
            while (quantum.isWebcamera() == false)
            {
                yield return new WaitForSeconds(1f);
                RestartCameraButton.SetActive(true);
            }
        }

        RestartCameraButton.SetActive(false);
        textBox.text = "";

        if (GlobalVars.Instance.persist.isLoaded == false)
        {
            OpenLogin();
        }
        else
        if (!(GlobalVars.Instance.persist.type == "gps" && GlobalVars.Instance.persist.guid.Length > 0))
        {
            if (GlobalVars.Instance.persist.type == "admin" && GlobalVars.Instance.persist.registrationId.Length > 0)
            {
                SetupValidate();
            }
            else
            {
                OpenLogin();
            }
        }
    }

    public void SetupValidate()
    {
        validateButton.SetActive(false);
        appState = "validate";
        urlMessages.Instance.validateDevice(true);
    }

    // Update is called once per frame
    void Update()
    {

        // Android back button
        if (Input.GetKeyDown(KeyCode.Escape) && isWantToQuit == false)
        {
            Application.Quit();
        }

        if (Input.anyKeyDown)
        {
            quantum.SetMobileBrightness(-1f);
        }

        if (GlobalVars.Instance.isNumberPadInteractable == true)
        {
            if (isNumberPadActive == true)
            {
                if (faceCaptureTrigger.activeSelf == true)
                {
                    if (Input.GetKeyDown(KeyCode.Plus) || Input.GetKeyDown(KeyCode.KeypadPlus))
                    {
                        faceCaptureTrigger.GetComponent<BasicButton>().buttonClick();
                        return;
                    }
                }

                if (enterPinTrigger.activeSelf == true)
                {
                    if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace))
                    {
                        enterPinTrigger.GetComponent<BasicButton>().buttonClick();
                        return;
                    }
                }

                if (Input.GetKeyDown(KeyCode.Keypad0) || Input.GetKeyDown(KeyCode.Alpha0))
                {
                    button0.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad1) || Input.GetKeyDown(KeyCode.Alpha1))
                {
                    button1.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad2) || Input.GetKeyDown(KeyCode.Alpha2))
                {
                    button2.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad3) || Input.GetKeyDown(KeyCode.Alpha3))
                {
                    button3.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad4) || Input.GetKeyDown(KeyCode.Alpha4))
                {
                    button4.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad5) || Input.GetKeyDown(KeyCode.Alpha5))
                {
                    button5.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad6) || Input.GetKeyDown(KeyCode.Alpha6))
                {
                    button6.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad7) || Input.GetKeyDown(KeyCode.Alpha7))
                {
                    button7.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad8) || Input.GetKeyDown(KeyCode.Alpha8))
                {
                    button8.GetComponent<BasicButton>().buttonClick();
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Keypad9) || Input.GetKeyDown(KeyCode.Alpha9))
                {
                    button9.GetComponent<BasicButton>().buttonClick();
                    return;
                }
            }
        }
    }

    // SLOW LOOP
    IEnumerator UpdateThread()
    {
        while (true)
        {
            if (urlMessages.Instance.status != 0)
            {

                switch (appState)
                {
                    case "login":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            textBox.text = "";

                            CloseLogin();
                            if (urlMessages.Instance.type == "admin")
                            {
                                if (GlobalVars.Instance.isAutoRegister == true)
                                {
                                    OpenUpdateInfo();
                                    break;
                                }
                                else
                                {
                                    OpenRegister();
                                }
                            }
                            else
                            if (urlMessages.Instance.type == "both")
                            {
                                OpenRegister();
                            }
                        }
                        else
                        {
                            if (urlMessages.Instance.status == (0x80000000 + 2))
                            {
                                InfoPanel.Instance.showText("Invalid Access", "The password or username you entered is incorrect, please try again.");
                                textBox.text = "This application requires a valid login to continue.";
                                quantum.radarObject.SetActive(false);
                                quantum.rectangleHighlight.SetActive(false);
                            }
                            else
                            if (urlMessages.Instance.status == (0x80000000 + 10))
                            {
                                InfoPanel.Instance.showText("Invalid Permissions", "You do not have the correct permissions to use this app.");
                                textBox.text = "This application requires correct permissions, contact your manager.";
                                quantum.radarObject.SetActive(false);
                                quantum.rectangleHighlight.SetActive(false);
                            }
                            else
                            {
                                InfoPanel.Instance.showText("Server Error", "There was an error, check your connection and try again.");
                                textBox.text = "There was an error, check your connection and try again.";
                                quantum.radarObject.SetActive(false);
                                quantum.rectangleHighlight.SetActive(false);
                            }
                        }
                        break;

                    case "clock":
                        {
                            string tstr = "Acknowledged!";
                            Color32 tcol = new Color32(0, 0xff, 0, 0xff);
                            int r = ((urlMessages.Instance.status & 0x80000000) > 0 ? 0 : 1);
                            bool isGood = (r > 0 ? true : false);

                            if (isGood == false)
                            {
                                tcol = new Color32(0xff, 0x00, 0x00, 0xff);
                                switch (urlMessages.Instance.status)
                                {
                                    case 0x80000008:
                                        {
                                            quantum.StopCameraActivity();
                                            SetNumberPad(SetPad.OFF);
                                            OpenLogin();
                                            InfoPanel.Instance.showText("Key-Device Mismatch", "An error occured validating this device, contact your manager.");
                                        }
                                        break;
                                    case 0x8000ffff:
                                        tstr = "You were not recognized by the system.";
                                        break;
                                    case 0x80010001:
                                        tstr = "Invalid job code.";
                                        break;
                                    case 0x80010000:
                                        tstr = "Already processed.";
                                        break;
                                    case 0x80010002:
                                        tstr = "Invalid access time, wait for your access window to open.";
                                        break;
                                }
                            }

                            quantum.finalMatchDraw((isGood == true ? true : false), tstr, tcol);

                            if (urlMessages.Instance.status == 3) // This device out of service!
                            {
                                isRunDatabase = true;
                            }

                            if (urlMessages.Instance.status == 0x80000008)
                            {
                                break;
                            }

                            clockTimeout = (int)(CLOCK_DATA_TIMEOUT * 0.01f); // Clock mode shows results for 3 seconds 
                            ClockDataRun(true);
                        }
                        break;

                    case "clockData":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            GlobalVars.Instance.RemoveClockData();
                            ClockDataRun(false);
                        }
                        else
                        {
                            quantum.StartCameraActivity(false);
                        }
                        break;

                    case "iconFetch":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            byte[] data = urlHandler.Instance.getByteData(false);
                            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                            GlobalVars.Instance.savePersistData(data, true);
                            ImageConversion.LoadImage(tex, data);
                            faceCaptureLogo.GetComponent<Image>().sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0f, 0f));
                            faceCaptureText.SetActive(false);
                            faceCaptureLogo.SetActive(true);
                        }

                        appState = "database";
                        InfoPanel.Instance.DisplayLoader(0);
                        urlMessages.Instance.loadDatabase();
                        break;

                    case "admin":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            textBox.text = "";

                            CloseRegister();

                            appState = "iconFetch";
                            if (urlMessages.Instance.IconFetch() == false)
                            {
                                appState = "database";
                                InfoPanel.Instance.DisplayLoader(0);
                                urlMessages.Instance.loadDatabase();
                            }
                        }
                        else
                        if (urlMessages.Instance.status == 0x80000008)
                        {
                            InfoPanel.Instance.showText("Key-Device Mismatch", "An error occured attemping to register this device, try again.");
                            textBox.text = "This application requires a registered device, contact your manager.";
                            quantum.radarObject.SetActive(false);
                            quantum.rectangleHighlight.SetActive(false);

                        }
                        else
                        {
                            InfoPanel.Instance.showText("Server Error", "There was an error, check your connection and try again.");
                            textBox.text = "There was an error, check your connection and try again.";
                            quantum.radarObject.SetActive(false);
                            quantum.rectangleHighlight.SetActive(false);
                        }
                        break;

                    case "validate":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            bool doSkipThis = true;
                            loginButton.SetActive(false);
                            textBox.text = "";
                            if (GlobalVars.Instance.persist.isLogoLoad == true)
                            {
                                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);

                                ImageConversion.LoadImage(tex, GlobalVars.Instance.LoadLogoData());
                                faceCaptureLogo.GetComponent<Image>().sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0f, 0f));
                                faceCaptureText.SetActive(false);
                                faceCaptureLogo.SetActive(true);
                            }
                            else
                            {
                                appState = "iconFetch";
                                if (urlMessages.Instance.IconFetch() == true)
                                {
                                    doSkipThis = false;
                                }
                            }
                            if (doSkipThis == true)
                            {
                                appState = "database";
                                InfoPanel.Instance.DisplayLoader(0);
                                urlMessages.Instance.loadDatabase();
                            }
                        }
                        else
                        if (urlMessages.Instance.status == 0x80000008)
                        {
                            OpenLogin();
                            InfoPanel.Instance.showText("Key-Device Mismatch", "An error occured validating this device, contact your manager.");
                        }
                        else
                        {
                            loginButton.SetActive(true);
                            validateButton.SetActive(true);
                            InfoPanel.Instance.showText("Network Error!", urlHandler.Instance.errorMessage);
                            textBox.text = "An error occured validating this device, validate again, or contact your manager.";
                        }
                        break;

                    case "adminPanel":
                        if ((urlMessages.Instance.status & 0x80000000) != 0x80000000)
                        {
                            if (isWantToQuit == false)
                            {
                                InitAdminPanel();
                            }
                            else
                            {
                                quantum.AppWantToQuit();
                                Application.Quit();
                            }
                        }
                        else
                        {
                            if (urlMessages.Instance.status == 0x80000008)
                            {
                                quantum.StopCameraActivity();
                                SetNumberPad(SetPad.OFF);
                                InfoPanel.Instance.showText("Key-Device Mismatch", "An error occured validating this device, contact your manager.");
                                OpenLogin();
                                isWantToQuit = false;
                            }
                            else
                            if (urlMessages.Instance.status == (0x80000000 + 2))
                            {
                                InfoPanel.Instance.showText("Invalid Access", "The password or username you entered is incorrect, please try again.");
                                if (isNumberPadActive == true)
                                {
                                    GlobalVars.Instance.isNumberPadInteractable = true;
                                }
                                isWantToQuit = false;
                                CloseAdminPanel();
                            }
                            else
                            if (urlMessages.Instance.status == (0x80000000 + 10))
                            {
                                InfoPanel.Instance.showText("Invalid Permissions", "You do not have the correct permissions to use this app.");
                                if (isNumberPadActive == true)
                                {
                                    GlobalVars.Instance.isNumberPadInteractable = true;
                                }
                                isWantToQuit = false;
                                CloseAdminPanel();
                            }
                            else
                            {
                                InfoPanel.Instance.showText("Network Error", urlHandler.Instance.errorMessage);
                                if (isNumberPadActive == true)
                                {
                                    GlobalVars.Instance.isNumberPadInteractable = true;
                                }
                                isWantToQuit = false;
                                CloseAdminPanel();
                            }
                        }
                        break;

                    case "database":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            textBox.text = "";
                        }

                        quantum.LoadFaceLibrary();
                        InfoPanel.Instance.close();

                        if (urlMessages.Instance.status == 0x80000008)
                        {
                            OpenLogin();
                            InfoPanel.Instance.showText("Key-Device Mismatch", "An error occured validating this device, contact your manager.");
                        }
                        else
                        if (GlobalVars.Instance.persist.jobsProject == 1)
                        {
                            appState = "fetchJobs";
                            urlMessages.Instance.jobsList();
                        }
                        else
                        if (isProductLaunched == false)
                        {
                            BeginClockingMode();
                        }
                        else
                        {
                            quantum.StartCameraActivity(false);
                            if (GlobalVars.Instance.adminPanelActive == 0)
                            {
                                BeginClockingMode();
                            }
                            else
                            {
                                ContinueAdminMode();
                            }
                        }

                        isProductLaunched = true;

                        break;

                    case "appUpdatePanel":
                        CloseUpdatePopup();
                        InfoPanel.Instance.showText("Error Updating App", "An error occured while attempting to install a new version of the app, try again.");
                        break;

                    case "redatabase":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            InfoPanel.Instance.close();
                            quantum.LoadFaceLibrary();

                            if (GlobalVars.Instance.isOldVersion == true)
                            {
                                OpenUpdatePopup();
                            }
                            else
                            {
                                quantum.StartCameraActivity(false);
                                ContinueAdminMode();
                                InfoPanel.Instance.close();

                                GlobalVars.Instance.isAdminCountPaused = false;
                            }
                        }
                        else
                        if (urlMessages.Instance.status == 0x80000008)
                        {
                            quantum.StopCameraActivity();
                            SetNumberPad(SetPad.OFF);
                            OpenLogin();
                            InfoPanel.Instance.showText("Key-Device Mismatch", "An error occured validating this device, contact your manager.");
                        }
                        else
                        {
                            InfoPanel.Instance.close();
                            quantum.StartCameraActivity(false);
                            ContinueAdminMode();
                            InfoPanel.Instance.showText("Network Error", urlHandler.Instance.errorMessage);
                        }
                        break;

                    case "fetchJobs":
                        if (GlobalVars.Instance.adminPanelActive == 0)
                        {
                            BeginClockingMode();
                        }
                        else
                        {
                            ContinueAdminMode();
                        }

                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            quantum.isCanTakeScreenshot = false;
                            OpenJobsEnroll(0);
                        }
                        break;

                    case "saveEmployee":
                        if ((urlMessages.Instance.status & 0x80000000) == 0)
                        {
                            quantum.LoadFaceLibrary();
                        }
                        else
                        {
                            InfoPanel.Instance.showText("Update Server Failed!", "There was an error communicating with the server, employee saved locally.  Tap 'Update Database' to attempt to send to server again.");
                        }
                        ContinueAdminMode();
                        break;
                }
                urlMessages.Instance.status = 0;
            }
            else
            {
                if (clockTimeout > 0)
                {
                    clockTimeout--;
                    if (clockTimeout <= 0)
                    {
                        if (quantum.isScreenshoting() == true)
                        {
                            quantum.BackToCamera();
                            if (GlobalVars.Instance.adminPanelActive > 0)
                            {
                                ContinueAdminMode();
                            }
                            else
                            {
                                CloseAdminPanel();
                            }
                        }
                    }
                }
                else
                if (isRunClockData == true)
                {
                    if (quantum.isScreenshoting() == false)
                    {
                        quantum.PauseScreenshot(false);
                        isRunClockData = false;
                        ClockDataRun(false);
                    }
                }
                else
                if (isRunDatabase == true)
                {
                    if (quantum.isScreenshoting() == false)
                    {
                        quantum.PauseScreenshot(false);
                        isRunDatabase = false;

                        appState = "redatabase";
                        InfoPanel.Instance.DisplayLoader(0);
                        urlMessages.Instance.loadDatabase();
                    }
                }
            }

            if (clockPinFaceTimer > 0)
            {
                clockPinFaceTimer--;
                if (clockPinFaceTimer <= 0)
                {
                    if (jobCodeLen > 0)
                    {
                        jobIsFailed("Job Code Timeout!");
                    }
                    else
                    {
                        if (GlobalVars.Instance.persist.verify > 0)
                        {
                            if (quantum.radarObject.activeSelf == false)
                            {
                                if (GlobalVars.Instance.persist.isNotCompVerify == true && faceCaptureTrigger.activeSelf == false)
                                {
                                    SetNumberPad(SetPad.INIT);
                                }
                                else
                                if (GlobalVars.Instance.pinCode.Length > 0)
                                {
                                    // pincode prompt
                                    SetNumberPad(SetPad.INIT);
                                }
                            }
                        }
                    }
                }
            }

            if (GlobalVars.Instance.persist.verify == 0 && GlobalVars.Instance.adminPanelActive == 0)
            {
                if (quantum.isScreenshoting() == false &&
                    quantum.radarObject.activeSelf == false)
                {
                    if (isAdminButtonOn == false)
                    {
                        setAdminButton(true);
                    }
                }
                else
                if (isAdminButtonOn == true)
                {
                    setAdminButton(false);
                }
            }

            // Clock and admin timer on
            if (GlobalVars.Instance.adminPanelActive > 0)
            {
                // Paused
                if (GlobalVars.Instance.isAdminCountPaused == true)
                {
                    GlobalVars.Instance.adminPanelActive = ADMIN_TIMEOUT;
                }
                else
                {
                    GlobalVars.Instance.adminPanelActive--;
                    if (GlobalVars.Instance.adminPanelActive <= 0)
                    {
                        LockManager.LockButtonClicked();
                        adminPanel.SetActive(false);
                        SetNumberPad(SetPad.INIT);
                    }
                }
            }
            else
            {
                if (quantum.isScreenshoting() == false)
                {
                    // Clock
                    if (GlobalVars.Instance.isLocalTimeOn == true)
                    {
                        clockDataTimer--;
                        if (clockDataTimer <= 0)
                        {
                            clockDataTimer = CLOCK_DATA_TIMEOUT;
                            ClockDataRun(true);
                        }
                    }
                }
            }

            // Clock Counter support            
            double d = Time.realtimeSinceStartup;
            if (GlobalVars.Instance.isLocalTimeOn == true && Math.Floor(d) > GlobalVars.Instance.lastTime)
            {
                GlobalVars.Instance.localTime += (d - GlobalVars.Instance.lastTime);
                GlobalVars.Instance.lastTime = d;
                String s = "";
                uint secs;
                uint mins;
                uint hrs;

                hrs = (uint)Math.Floor(GlobalVars.Instance.localTime) % 86400;
                secs = hrs % 60;
                hrs = hrs / 60;
                mins = hrs % 60;
                hrs = hrs / 60;

                if (GlobalVars.Instance.isLocalTimeAmPm == true)
                {
                    if (hrs >= 12)
                    {
                        if (hrs > 12)
                        {
                            hrs -= 12;
                        }
                        s = " PM";
                    }
                    else
                    {
                        if (hrs == 0)
                        {
                            hrs = 12;
                        }
                        s = " AM";
                    }
                }

                GlobalVars.Instance.localCurrentTime = hrs.ToString("00") + ":" + mins.ToString("00") + ":" + secs.ToString("00") + s;
                serverTime.GetComponent<Text>().text = GlobalVars.Instance.localCurrentTime;
            }



            yield return new WaitForSeconds(0.2f);
        }
    }

    public void BeginClockingMode()
    {
        if (quantum.CheckCameraStarted() == false)
        {
            textBox.text = "Waiting for the camera to activate, or for permission to use the camera.";
        }
        quantum.StartCameraActivity(true);
        SetNumberPad(SetPad.INIT);
        serverTime.SetActive(true);
        GlobalVars.Instance.isLocalTimeOn = true;

        LockManager.LockButtonClicked();

        if (GlobalVars.Instance.isOldVersion == true)
        {
            OpenUpdatePopup();
        }
    }

    public void PinCodeUpdate(string a)
    {
        if (GlobalVars.Instance.isNumberPadInteractable == true)
        {
            if (a == "+")
            {
                clockPinFaceTimer = CLOCK_PINFACE_COUNTDOWN;

                SetNumberPad(SetPad.FACEPIN);

                return;
            }

            if (a == "-")
            {
                if (GlobalVars.Instance.pinCode.Length > 0)
                {
                    clockPinFaceTimer = CLOCK_PINFACE_COUNTDOWN;
                    GlobalVars.Instance.pinCode = GlobalVars.Instance.pinCode.Remove(GlobalVars.Instance.pinCode.Length - 1);
                }

                if (jobCodeLen > 0)
                {
                    if(GlobalVars.Instance.pinCode.Length > 0)
                    {
                        SetNumberPad(SetPad.ENTERINGCODE);
                    }
                    else
                    {
                        SetNumberPad(SetPad.CODE);
                    }
                }
                else
                {
                    if (GlobalVars.Instance.pinCode.Length > 0)
                    {
                        SetNumberPad(SetPad.ENTERINGPIN);
                    }
                    else
                    {
                        SetNumberPad(SetPad.INIT);
                    }
                }

                return;
            }

            GlobalVars.Instance.pinCode += a;
            clockPinFaceTimer = CLOCK_PINFACE_COUNTDOWN;

            if (jobCodeLen > 0)
            {
                SetNumberPad(SetPad.ENTERINGCODE);

                if (GlobalVars.Instance.pinCode.Length >= jobCodeLen)
                {
                    bool isYes = true;
                    for (int i = 0; i < GlobalVars.Instance.employeeDB[jobIndex].jobCodeCount; i++)
                    {
                        if (GlobalVars.Instance.employeeDB[jobIndex].jobCodeList[i] == Int32.Parse(GlobalVars.Instance.pinCode))
                        {
                            isYes = false;
                            clockPinFaceTimer = 0;
                            runClock(true, jobEmpId, jobFace, jobDsim, 0, false);
                            jobCodeLen = 0;
                            break;
                        }
                    }

                    if (isYes == true)
                    {
                        jobIsFailed("Invalid job code.");
                    }
                }
            }
            else
            {
                SetNumberPad(SetPad.ENTERINGPIN);

                if (GlobalVars.Instance.pinCode.Length >= GlobalVars.Instance.persist.verify)
                {
                    SetNumberPad(SetPad.SHOT);
                }
            }
        }
    }

    private void jobIsFailed(string str)
    {
        jobCodeLen = 0;
        clockPinFaceTimer = 0;
        clockTimeout = 10;
        quantum.finalMatchDraw(false, str, new Color32(0xff, 0x00, 0x00, 0xff));

        ClockDataRun(true);
    }

    public void setBottomStats()
    {
        string s = "";

        if (GlobalVars.Instance.persist.jobsProject == 1 && GlobalVars.Instance.jobCode.Length>0)
        {
            s = "Job Name : " + GlobalVars.Instance.jobNameSelected + "$";
        }

        s += "Company # : " + GlobalVars.Instance.persist.company.ToString() +
            "  Version : " + GlobalVars.Instance.version +
            "$Registration ID: " + GlobalVars.Instance.persist.registrationId;
        statLine.text = s.Replace('$','\n');
        
        if (GlobalVars.Instance.adminPanelActive > 0)
        {
            CloseJobsEnroll();
        }
    }

    private void SetNumberPad(SetPad a)
    {
        switch (a)
        {
            case SetPad.OFF:
                setAdminButton(false);
                numberPad.SetActive(false);
                quantum.isCanTakeScreenshot = false;
                quantum.profileUserContainer.SetActive(false);
                quantum.radarObject.SetActive(false);
                quantum.rectangleHighlight.SetActive(false);
                serverTime.SetActive(false);
                adminPanel.SetActive(false);
                GlobalVars.Instance.adminEnrollPos = -1;
                GlobalVars.Instance.adminPanelActive = 0;
                textInstructTop.text = "";
                textInstructBottom.text = "";
                break;

            case SetPad.INIT:
                {
                    setBottomStats();
                    setAdminButton(true);

                    jobCodeLen = 0;
                    clockPinFaceTimer = 0;
                    GlobalVars.Instance.pinCode = "";


                    if (GlobalVars.Instance.persist.verify > 0)
                    {
                        numberPad.SetActive(true);
                        isNumberPadActive = true;
                        GlobalVars.Instance.isNumberPadInteractable = true;
                        quantum.isCanTakeScreenshot = false;

                        if (GlobalVars.Instance.persist.isNotCompVerify == true)
                        {
                            if (GlobalVars.Instance.persist.isAutoCapture == true)
                            {
                                faceCaptureTrigger.SetActive(true);
                                enterPinTrigger.SetActive(false);
                                textInstructTop.text = "Press or tap + to begin capturing,";
                            }
                            else
                            {
                                faceCaptureTrigger.SetActive(false);
                                enterPinTrigger.SetActive(true);
                                quantum.isCanTakeScreenshot = true;
                                textInstructTop.text = "When Camera Button appears tap it to capture,";
                            }
                            textInstructBottom.text = "or enter your employee pin number.";
                        }
                        else
                        {
                            faceCaptureTrigger.SetActive(false);
                            enterPinTrigger.SetActive(true);
                            textInstructTop.text = "Enter your employee pin number. ";
                            textInstructBottom.text = "Enter your employee pin number.";
                        }
                    }
                    else
                    {
                        numberPad.SetActive(false);
                        isNumberPadActive = false;
                        GlobalVars.Instance.isNumberPadInteractable = false;
                        quantum.isCanTakeScreenshot = true;

                        if (GlobalVars.Instance.persist.isAutoCapture == true)
                        {
                            textInstructTop.text = "Closely present face to camera to begin.";
                        }
                        else
                        {
                            textInstructTop.text = "Closely present face and tap Camera Button.";
                        }

                        quantum.setFallbackText(textInstructTop.text);

                        textInstructBottom.text = "";
                    }


                    break;
                }

            case SetPad.FACEPIN:
                {
                    setAdminButton(false);

                    if (faceCaptureTrigger.activeSelf == true)
                    {
                        faceCaptureTrigger.SetActive(false);
                    }
                    if (enterPinTrigger.activeSelf == false)
                    {
                        enterPinTrigger.SetActive(true);
                    }
                    quantum.isCanTakeScreenshot = true;
                    GlobalVars.Instance.isNumberPadInteractable = false;

                    if (GlobalVars.Instance.persist.isAutoCapture == true)
                    {
                        textInstructTop.text = "Get close and present face to camera.";
                    }
                    else
                    {
                        textInstructTop.text = "Get close and tap Camera Button when it appears.";
                    }

                    quantum.setFallbackText(textInstructTop.text);

                    textInstructBottom.text = "";

                    break;
                }

            case SetPad.SHOT:
                {
                    setAdminButton(false);

                    quantum.isCanTakeScreenshot = true;
                    GlobalVars.Instance.isNumberPadInteractable = false;

                    if (GlobalVars.Instance.persist.isAutoCapture == true)
                    {
                        textInstructTop.text = "Get close and present face to camera.";
                    }
                    else
                    {
                        textInstructTop.text = "Get close and tap Camera Button when it appears.";
                    }

                    quantum.setFallbackText(textInstructTop.text);

                    break;
                }

            case SetPad.CODE:
                {
                    setAdminButton(false);
                    clockPinFaceTimer = CLOCK_PINFACE_COUNTDOWN;
                    GlobalVars.Instance.pinCode = "";

                    if (numberPad.activeSelf == false)
                    {
                        numberPad.SetActive(true);
                    }

                    if (faceCaptureTrigger.activeSelf == true)
                    {
                        faceCaptureTrigger.SetActive(false);
                    }

                    if (enterPinTrigger.activeSelf == false)
                    {
                        enterPinTrigger.SetActive(true);
                    }
                    quantum.isCanTakeScreenshot = false;
                    GlobalVars.Instance.isNumberPadInteractable = true;
                    textInstructTop.text = "Enter your " + jobCodeLen + " digit job code.";
                    textInstructBottom.text = "Enter your " + jobCodeLen + " digit job code.";

                    break;
                }

            case SetPad.ENTERINGPIN:
                setAdminButton(false);

                if (faceCaptureTrigger.activeSelf == true)
                {
                    faceCaptureTrigger.SetActive(false);
                }
                quantum.isCanTakeScreenshot = false;
                if (enterPinTrigger.activeSelf == false)
                {
                    enterPinTrigger.SetActive(true);
                }

                textInstructTop.text = "Employee Pin: " + GlobalVars.Instance.pinCode;
                textInstructBottom.text = "Employee Pin: " + GlobalVars.Instance.pinCode;
                break;

            case SetPad.ENTERINGCODE:
                setAdminButton(false);

                textInstructTop.text = "Job Code: " + GlobalVars.Instance.pinCode;
                textInstructBottom.text = "Job Code: " + GlobalVars.Instance.pinCode;
                break;

            case SetPad.TESTFACE:
                quantum.isCanTakeScreenshot = true;
                if (GlobalVars.Instance.persist.isAutoCapture == true)
                {
                    textInstructTop.text = "Closely present face to camera to test.";
                }
                else
                {
                    textInstructTop.text = "Get close and tap Camera Button when it appears.";
                }

                quantum.setFallbackText(textInstructTop.text);
                textInstructBottom.text = "";
                GlobalVars.Instance.isAdminCountPaused = true;
                break;

            case SetPad.ENROLLFACE:
                {
                    quantum.isCanTakeScreenshot = true;
                    Image buttonImage = quantum.enrollImage.GetComponent<Image>();

                    switch (GlobalVars.Instance.adminEnrollPos)
                    {
                        case 0:
                            textInstructTop.text = "Enroll: Come close and look straight at camera.";
                            buttonImage.sprite = Resources.Load<Sprite>("face1");
                            break;

                        case 1:
                            textInstructTop.text = "Turn your head slightly up and hold.";
                            buttonImage.sprite = Resources.Load<Sprite>("face4");
                            break;

                        case 2:
                            textInstructTop.text = "Turn your head slightly left and hold.";
                            buttonImage.sprite = Resources.Load<Sprite>("face5");
                            break;

                        case 3:
                            textInstructTop.text = "Turn your head slightly down and hold.";
                            buttonImage.sprite = Resources.Load<Sprite>("face2");
                            break;

                        case 4:
                            textInstructTop.text = "Finally, turn your head slightly right and hold.";
                            buttonImage.sprite = Resources.Load<Sprite>("face3");
                            break;
                    }

                    quantum.setFallbackText(textInstructTop.text);
                    quantum.enrollImage.SetActive(true);
                    StartCoroutine(DelayRadarRemove());
                    textInstructBottom.text = "";
                    GlobalVars.Instance.isAdminCountPaused = true;
                    break;
                }
        }
    }

    public void EnrollMessages(int a)
    {
        if (a == 1 && a != currentEnrollMsg)
        {
            textInstructTop.text = "Enroll: Too Far, get closer!";
            quantum.setFallbackText(textInstructTop.text);
        }
        else
        if (a == 2 && a != currentEnrollMsg)
        {
            textInstructTop.text = "Enroll: Too close, move back!";
            quantum.setFallbackText(textInstructTop.text);
        }
        else
        if (a == 3 && a != currentEnrollMsg)
        {
            SetNumberPad(SetPad.ENROLLFACE);
        }

        currentEnrollMsg = a;
    }

    private IEnumerator DelayRadarRemove()
    {
        yield return new WaitForSeconds(0.3f);

        quantum.radarObject.SetActive(false);
        quantum.rectangleHighlight.SetActive(false);
    }

    public void ClockDataRun(bool start)
    {
        if (start == true)
        {
            if (GlobalVars.Instance.clockLocalData.Count > 0)
            {
                isRunClockData = true;
            }
        }
        else
        {
            if (GlobalVars.Instance.clockLocalData.Count > 0)
            {
                string r = GlobalVars.Instance.FetchClockData();
                if (r != null)
                {
                    string[] words = r.Split(new char[] { '-', ',' });
                    int t = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Int32.Parse(words[2]));

                    runClock(true, words[0], words[1], -1, t, false);
                }
            }
            else
            {
                quantum.StartCameraActivity(false);
                SetNumberPad(SetPad.INIT);
                GlobalVars.Instance.isAdminCountPaused = false;
            }
        }
    }

    public void runClock(bool isCurl, string empId, string face, double sim = 1.0, int timestamp = 0, bool isCodeCheck = false)
    {

        // Admin test only
        if (GlobalVars.Instance.adminPanelActive > 0 && timestamp == 0)
        {
            string s = "Acknowledged!";
            Color32 col = new Color32(0x00, 0xff, 0x00, 0xff);
            bool isYes = (empId.Length > 0 ? true : false);

            if (isYes == false)
            {
                col = new Color32(0xff, 0x00, 0x00, 0xff);
                s = "You were not recognized by the system.";
            }
            textInstructTop.text = "- ADMIN TEST RESULT -";
            quantum.finalMatchDraw(isYes, s, col);
            clockTimeout = (int)(CLOCK_DATA_TIMEOUT * 0.01f); // Admin test shows results for 3 seconds


            return;
        }

        // Job code support
        if (isCodeCheck == true && GlobalVars.Instance.persist.jobsProject == 0)
        {
            int i = GlobalVars.Instance.ReturnEmployeeIndex(Int32.Parse(empId));
            if (i != -1)
            {
                if (GlobalVars.Instance.employeeDB[i].jobCodeCount > 1 && GlobalVars.Instance.employeeDB[i].codeFlag > 0)
                {
                    jobCodeLen = GlobalVars.Instance.employeeDB[i].codeFlag;
                    jobEmpId = empId;
                    jobFace = face;
                    jobDsim = sim;
                    jobIndex = i;
                    SetNumberPad(SetPad.CODE);
                    return;
                }
            }
        }

        appState = "clock";
        if (timestamp > 0)
        {
            appState = "clockData";
        }

        string temp;
        temp = (jobCodeLen > 0 ? GlobalVars.Instance.pinCode : "");

        if (isCurl == true)
        {
            string s = "";
            if (sim > -1.0)
            {
                s = quantum.ConvertScreenToBase64JPG();
            }


            urlMessages.Instance.clockEmployee(empId, face, sim, timestamp, (GlobalVars.Instance.persist.jobsProject == 1 ? GlobalVars.Instance.jobCode : temp), s);
        }
        else
        {
            urlMessages.Instance.status = 0x80000000 + 0xffff;
        }
    }

    public void OpenRegister()
    {
        registerPopup = Instantiate(Resources.Load("Prefabs/Login-LightSkin-Popup")) as GameObject;
        registerPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        registerPopup.GetComponent<Popup>().Open();

        if (GlobalVars.Instance.persist.company > 0)
        {
            registerPopup.GetComponent<RegisterSript>().setText(GlobalVars.Instance.persist.company.ToString());
        }

        registerButton.SetActive(true);
        appState = "admin";
    }

    private void CloseRegister()
    {
        registerButton.SetActive(false);
        registerPopup.GetComponent<Popup>().Close();
    }

    public void OpenSelect()
    {
        selectPopup = Instantiate(Resources.Load("Prefabs/LivesShop-LightSkin-Popup")) as GameObject;
        selectPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        selectPopup.GetComponent<Popup>().Open();

        selectButton.SetActive(true);
        appState = "both";
    }

    private void CloseSelect()
    {
        selectButton.SetActive(false);
        selectPopup.GetComponent<Popup>().Close();
    }

    public void OpenLogin()
    {
        faceCaptureText.SetActive(true);
        faceCaptureLogo.SetActive(true);
        loginPopup = Instantiate(Resources.Load("Prefabs/SignUp-LightSkin-Popup")) as GameObject;
        loginPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        loginPopup.GetComponent<Popup>().Open();

        appState = "login";
        loginButton.SetActive(true);
    }

    private void CloseLogin()
    {
        loginButton.SetActive(false);
        loginPopup.GetComponent<Popup>().Close();
    }

    public void OpenAdminLogin()
    {
        loginPopup = Instantiate(Resources.Load("Prefabs/Admin-LightSkin-Popup")) as GameObject;
        loginPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        loginPopup.GetComponent<Popup>().Open();

        appState = "adminPanel";

        if (isNumberPadActive == true)
        {
            GlobalVars.Instance.isNumberPadInteractable = false;
        }

        quantum.isCanTakeScreenshot = false;
        quantum.radarObject.SetActive(false);
        quantum.rectangleHighlight.SetActive(false);
        quantum.PauseScreenshot(false);
    }

    public void OpenUpdatePopup()
    {
        alertPopup = Instantiate(Resources.Load("Prefabs/Alert-LightSkin-Popup")) as GameObject;
        alertPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        alertPopup.GetComponent<Popup>().Open();
        alertPopup.GetComponent<AlertScript>().setupBox("UPDATE APP VERSION",
            "A newer version of the App is available! You can always tap on 'Update Database' in admin mode to update it later. There may be serveral mintues of incativity. Would you like to donwload and install it now?  ", 1);

        appState = "appUpdatePanel";

        if (GlobalVars.Instance.adminPanelActive > 0)
        {
            GlobalVars.Instance.isAdminCountPaused = true;
        }
        else
        {
            if (isNumberPadActive == true)
            {
                GlobalVars.Instance.isNumberPadInteractable = false;
            }
            quantum.isCanTakeScreenshot = false;
            quantum.radarObject.SetActive(false);
            quantum.rectangleHighlight.SetActive(false);
            quantum.PauseScreenshot(false);
        }
    }

    public void CloseUpdatePopup()
    {
        if (GlobalVars.Instance.adminPanelActive > 0)
        {
            quantum.StartCameraActivity(false);
            ContinueAdminMode();
        }
        else
        {
            CloseAdminPanel();
        }
    }

    public void OpenUpdateInfo()
    {
        alertPopup = Instantiate(Resources.Load("Prefabs/Alert-LightSkin-Info")) as GameObject;
        alertPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        alertPopup.GetComponent<Popup>().Open();
        alertPopup.GetComponent<AlertScript>().setupBox("WELCOME",
            "Your scanner is auto-registered with this device. To modify/add scanners or devices, log into the portal.", 2);
        appState = "null";
    }

    public void CloseUpdateInfo()
    {

        appState = "iconFetch";
        if (urlMessages.Instance.IconFetch() == false)
        {
            appState = "database";
            InfoPanel.Instance.DisplayLoader(0);
            urlMessages.Instance.loadDatabase();
        }
    }

    public void AdminClockStart()
    {
        quantum.PauseScreenshot(false);
        isRunClockData = false;
        GlobalVars.Instance.isAdminCountPaused = true;
        ClockDataRun(true);
    }

    public void AdminDBstart()
    {
        quantum.PauseScreenshot(false);
        isRunDatabase = false;
        GlobalVars.Instance.isAdminCountPaused = true;

        appState = "redatabase";
        InfoPanel.Instance.DisplayLoader(0);
        urlMessages.Instance.loadDatabase();
    }

    public void AdminTestStart()
    {
        adminButtonCoverup.SetActive(true);
        adminCancelTest.SetActive(true);
        SetNumberPad(SetPad.TESTFACE);
    }

    public void AdminEnrollEmployee(int empId, bool isReEnroll)
    {
        GlobalVars.Instance.adminEnrollPos = 0;
        GlobalVars.Instance.adminEnrollEmpId = empId;
        GlobalVars.Instance.isReEnroll = isReEnroll;
        adminButtonCoverup.SetActive(true);
        adminCancelTest.SetActive(true);
        currentEnrollMsg = 0;
        SetNumberPad(SetPad.ENROLLFACE);
    }

    public void AdminContinueEnrollment()
    {
        GlobalVars.Instance.adminEnrollPos++;
        if (GlobalVars.Instance.adminEnrollPos < GlobalVars._max_faces)
        {
            SetNumberPad(SetPad.ENROLLFACE);
        }
        else
        {
            adminButtonCoverup.SetActive(false);
            quantum.enrollImage.SetActive(false);
            quantum.isCanTakeScreenshot = false;
            enrollPopup = Instantiate(Resources.Load("Prefabs/Warning-LightSkin-Popup")) as GameObject;
            enrollPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
            enrollPopup.GetComponent<Popup>().Open();
            enrollPopup.GetComponent<enrollScript>().setupBox(GlobalVars.Instance.isReEnroll, GlobalVars.Instance.adminEnrollEmpId, quantum);
        }
    }

    public void AdminSaveEmployee(bool isSaving = false)
    {
        if (isSaving == true)
        {
            appState = "saveEmployee";
            urlMessages.Instance.SaveEmployeeFace(GlobalVars.Instance.adminEnrollEmpId, 1, GlobalVars._max_faces, GlobalVars.Instance.jpegStringBase64);
        }
        else
        {
            ContinueAdminMode();
        }
    }

    public void ContinueAdminMode()
    {
        adminButtonCoverup.SetActive(false);
        adminCancelTest.SetActive(false);
        quantum.enrollImage.SetActive(false);
        GlobalVars.Instance.adminEnrollPos = -1;
        quantum.isCanTakeScreenshot = false;
        textInstructTop.text = "- ADMIN MODE -";
        textInstructBottom.text = "";
        GlobalVars.Instance.isAdminCountPaused = false; // allow admin panel to breathe
    }

    public void FetchNewJobs()
    {
        if (GlobalVars.Instance.persist.jobsProject == 1)
        {
            GlobalVars.Instance.isAdminCountPaused = true;
            adminButtonCoverup.SetActive(true);
            appState = "fetchJobs";
            urlMessages.Instance.jobsList();
        }
    }

    public void OpenJobsEnroll(int type)
    {
        jobsPopup = Instantiate(Resources.Load("Prefabs/Chat-Friends-LightSkin-Popup")) as GameObject;
        jobsPopup.transform.SetParent(GameObject.Find("Canvas").transform, false);
        jobsPopup.GetComponent<Popup>().Open();

        if (GlobalVars.Instance.adminPanelActive > 0)
        {
            adminButtonCoverup.SetActive(true);
            GlobalVars.Instance.isAdminCountPaused = true;
        }

        jobsPopup.GetComponent<ListBox>().setupBox(type);
    }

    public void CloseJobsEnroll()
    {
        ContinueAdminMode();
    }

    public void CameraFlip(int type)
    {
        if (type == 0)
        {
            // horizontal
            GlobalVars.Instance.isHorizonalFlip = !GlobalVars.Instance.isHorizonalFlip;
            GlobalVars.Instance.persist.isHorizonalFlip = GlobalVars.Instance.isHorizonalFlip;
        }
        else
        {
            // vertical
            GlobalVars.Instance.isVerticaleFlip = !GlobalVars.Instance.isVerticaleFlip;
            GlobalVars.Instance.isCaptureNeedVertFlip = !GlobalVars.Instance.isVerticaleFlip;
            GlobalVars.Instance.persist.isVerticaleFlip = GlobalVars.Instance.isVerticaleFlip;
            GlobalVars.Instance.persist.isCaptureNeedVertFlip = GlobalVars.Instance.isCaptureNeedVertFlip;
        }

        quantum.setCameraFlip();
        GlobalVars.Instance.savePersistData(null, true);
        GlobalVars.Instance.adminPanelActive = ADMIN_TIMEOUT;
    }

    public void ToggleAutoCapture()
    {
        GlobalVars.Instance.persist.isAutoCapture = !GlobalVars.Instance.persist.isAutoCapture;
        GlobalVars.Instance.savePersistData(null, true);
        GlobalVars.Instance.adminPanelActive = ADMIN_TIMEOUT;
        if (GlobalVars.Instance.persist.isAutoCapture == true)
        {
            adminCaptureText.text = "Touch Free Mode";
        }
        else
        {
            adminCaptureText.text = "One-Touch Mode";
        }
    }

    public void jumpToLink(string link)
    {
        if (link.Length > 0)
        {
            Application.OpenURL(link);
        }
    }

    public void internalLink(string link)
    {
        if (link.Length > 0)
        {
            Application.OpenURL(urlHandler._URL + link);
        }
    }
}
