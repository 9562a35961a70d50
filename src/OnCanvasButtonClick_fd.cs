/*
 * Routes canvas button clicks to the QuantumVisionMain_fd component, which Start finds on the
 * scene object named by its constant. The capture handler asks for a screenshot, and the generic
 * click handler acts only when the clicked object's name matches the switch button.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class OnCanvasButtonClick_fd : MonoBehaviour
{
    /// <summary>
    /// Button GameObject names. OnClickEvent compares the clicked object's name against them with
    /// an exact, case-sensitive Equals.
    /// </summary>
    public static readonly string BUTTON_CAMERA_OPEN = "Button_Open_Camera";
    public static readonly string BUTTON_CAMERA_BACK = "Button_Camera_Back";
    public static readonly string BUTTON_CAMERA_X = "Button_Camera_X";
    public static readonly string BUTTON_CAMERA_SWITCH = "Button_Camera_Switch";
    public static readonly string BUTTON_CAMERA_CAPTURE = "Button_Camera_Capture";
    public static readonly string BUTTON_CAMERA_CAPTURE_GET_FACES = "Button_Camera_Capture_Get_Faces";

    public QuantumVisionMain_fd main = null;

    void Start()
    {
        GameObject config = GameObject.Find(QuantumVisionMain_fd.QUANTUM_VISION_SDK_OBJECT);
        main = config.GetComponent<QuantumVisionMain_fd>();
    }


    public void OnClickCapture()
    {
       main.TakeScreenshot();
    }

    public void OnClickEvent (GameObject gameObj)
    {

        if (gameObj.name.Equals (BUTTON_CAMERA_SWITCH)) {
            main.SwitchCameraDevice();
        }

    }
}
