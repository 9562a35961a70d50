/*
 * Drives a confirmation popup for saving a face enrollment. setupBox must run first: it stores the
 * employee id and the QuantumVisionMain_fd instance, shows the employee's name, and previews
 * captures from GlobalVars.Instance.adminEnrollList. Choosing save shows a spinner and runs
 * SaveImages, which encodes each capture to JPEG, writes it to disk and passes it to JPGToXML
 * before reporting success to MainScript. Choosing cancel reports false at once. Both outcomes
 * close the popup, except a save error, which leaves it open with its buttons partly re-enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
using Ricimi;

public class enrollScript : MonoBehaviour {
    public Text textQuestion;
    public Image face1;
    public Image face2;
    public Image face3;
    public Image face4;
    public Image face5;
    public GameObject cancel;
    public GameObject save;
    public Text textName;

    private bool _isReEnroll;
    private int _maxEnrollSize;
    private int _empId;
    private QuantumVisionMain_fd _quantum;
    private GameObject Spinner;

    private void Start()
    {
        cancel.SetActive(true);
        save.SetActive(true);
    }

    public void setupBox(bool isReEnroll, int empId, QuantumVisionMain_fd quantum)
    {
        _isReEnroll = isReEnroll;
		// Each captured pixel array is treated as a square with this many pixels per side.
		_maxEnrollSize = quantum.maxEnrollSize;
        _empId = empId;
        _quantum = quantum;

        if (_isReEnroll)
        {
            textQuestion.text = "Do you wish to re-save with this enrollment?";
        }
        else
        {
            textQuestion.text = "Do you wish to save this enrollment?";
        }

        int _indx = GlobalVars.Instance.ReturnEmployeeIndex(empId);
        String _name = GlobalVars.Instance.employeeDB[_indx].fullName;
        // The employee number is appended in parentheses unless it is empty or the literal text
        // "null". For example, fullName "A" with empNumber "42" gives "A (42)".
        _name += (GlobalVars.Instance.employeeDB[_indx].empNumber != "" && GlobalVars.Instance.employeeDB[_indx].empNumber != "null") ? " (" + GlobalVars.Instance.employeeDB[_indx].empNumber + ")" : "";
        textName.text = _name;

        // Only min(list count, _max_faces) captures are previewed. Five images exist, so indices
        // above 4 build a texture that no image shows.
        int count = (GlobalVars.Instance.adminEnrollList.Count < GlobalVars._max_faces) ? GlobalVars.Instance.adminEnrollList.Count : GlobalVars._max_faces;
        for (int i = 0; i < count; i++)
        {
            Texture2D tex = new Texture2D(_maxEnrollSize, _maxEnrollSize, TextureFormat.RGBA32, false);
            tex.SetPixels32(GlobalVars.Instance.adminEnrollList[i]);
            tex.Apply(false);
            switch (i)
            {
                case 0: face1.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, _maxEnrollSize, _maxEnrollSize), new Vector2(0.5f, 0.5f), 100.0f); break;
                case 1: face2.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, _maxEnrollSize, _maxEnrollSize), new Vector2(0.5f, 0.5f), 100.0f); break;
                case 2: face3.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, _maxEnrollSize, _maxEnrollSize), new Vector2(0.5f, 0.5f), 100.0f); break;
                case 3: face4.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, _maxEnrollSize, _maxEnrollSize), new Vector2(0.5f, 0.5f), 100.0f); break;
                case 4: face5.sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, _maxEnrollSize, _maxEnrollSize), new Vector2(0.5f, 0.5f), 100.0f); break;
            }
        }
    }

    /// <summary>
    /// used to create and XML that can be used the main script into the database
    /// - at this stage the data will be the best to get results based on the assumption that the data is at its highest quality
    /// - lighting
    /// - angle to camera
    /// - perfect pose
    /// </summary>
    /// <param name="isSave"></param>
    public void SelectionMade(bool isSave)
    {
        // Hiding both buttons first stops a second choice while the save runs.
        cancel.SetActive(false);
        save.SetActive(false);

        if (isSave)
        {
            createSpinner();
            textQuestion.text = "SAVING ... PLEASE WAIT ...";
            StartCoroutine(SaveImages());
        }
        else
        {
            GameObject.Find("Canvas").GetComponent<MainScript>().AdminSaveEmployee(false);
            GetComponent<Popup>().Close();
        }
    }

    private IEnumerator SaveImages()
    {
        // Waiting for the end of the frame lets the spinner and the saving text render before the
        // loop below blocks.
        yield return new WaitForEndOfFrame();
        bool isFail = false;

		// One texture is reused for every capture and destroyed after the loop.
		Texture2D _web = new Texture2D(_maxEnrollSize, _maxEnrollSize, TextureFormat.RGBA32, false);
        int count = (GlobalVars.Instance.adminEnrollList.Count < GlobalVars._max_faces) ? GlobalVars.Instance.adminEnrollList.Count : GlobalVars._max_faces;
        for (int i = 0; i < count; i++)
        {
            try
            {

                _web.SetPixels32(GlobalVars.Instance.adminEnrollList[i]);
                _web.Apply(false, false);
                byte[] bytes = _web.EncodeToJPG();
                // The base64 copy goes into the slot matching the capture index, so
                // jpegStringBase64 needs a slot for each index.
                GlobalVars.Instance.jpegStringBase64[i] = Convert.ToBase64String(bytes);
                string modeInd = "-";
                // Files are numbered from 1. For _empId 7, the first capture becomes fbImage +
                // "7-1.jpg", and JPGToXML receives the same path without the extension.
                String tempFileName = GlobalVars.Instance.fbImage + _empId + modeInd + (i + 1) + ".jpg";

                System.IO.File.WriteAllBytes(tempFileName, bytes);
                tempFileName = GlobalVars.Instance.fbImage + _empId + modeInd + (i + 1);
           
                _quantum.JPGToXML(tempFileName, 0, GlobalVars.Instance.isCaptureNeedVertFlip, false);
            }
            catch (Exception e)
            {
                // An IndexOutOfRangeException gets a fixed message about distance from the camera
                // and leaves save hidden. Any other exception shows its type and message and
                // re-enables save for another attempt.
                if(e.GetType().Name == "IndexOutOfRangeException")
                {
                    InfoPanel.Instance.showText("ENROLLMENT ERROR", "One or more images were at the borderline of too close or too far from the camera, enroll again and adjust yourself accordingly.", InfoPanel.WhenDone.NONE);
                }
                else
                {
                    InfoPanel.Instance.showText(e.GetType().Name, e.Message, InfoPanel.WhenDone.NONE);
                    save.SetActive(true);
                }
                cancel.SetActive(true);
                isFail = true;
                // The loop stops at the first failure; files already written for earlier captures
                // stay on disk.
                break;
            }
        }
        Destroy(Spinner);
        Destroy(_web);
        // MainScript is told of success only when every capture went through.
        if (!isFail)
        {
            GameObject.Find("Canvas").GetComponent<MainScript>().AdminSaveEmployee(true);
            GetComponent<Popup>().Close();
        }
        yield return null;
    }

    private void createSpinner()
    {
        // The spinner is parented to the object named "Canvas" without keeping its world position,
        // and its background is sized to the canvas's sizeDelta.
        Spinner = Instantiate(Resources.Load("Prefabs/SpinnerGroup")) as GameObject;
        GameObject go = Spinner.transform.Find("background").gameObject;

        GameObject MainCanvas = GameObject.Find("Canvas"); ;

        Spinner.transform.SetParent(MainCanvas.transform, false);
        go.GetComponent<RectTransform>().sizeDelta = MainCanvas.GetComponent<RectTransform>().sizeDelta;
        Spinner.SetActive(true);
    }

    // Update is called once per frame
    void Update () {
		
	}
}
