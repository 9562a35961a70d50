using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The message box and the progress loader shown over the Canvas, made from Prefabs/InfoPanel
/// the first time they are needed.
/// </summary>
public class InfoPanel : MonoBehaviour
{
    public enum WhenDone
    {
        NONE
    }

    public GameObject message;
    public Text title;
    public Text text;
    public GameObject loader;
    public Image loaderBar;
    public Text loaderText;

    private static InfoPanel _instance;

    public static InfoPanel Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject panel = Instantiate(Resources.Load("Prefabs/InfoPanel")) as GameObject;
                panel.transform.SetParent(GameObject.Find("Canvas").transform, false);
                _instance = panel.GetComponent<InfoPanel>();
            }
            return _instance;
        }
    }

    public void showText(string titleText, string messageText, WhenDone whenDone = WhenDone.NONE)
    {
        title.text = titleText;
        text.text = messageText;
        message.SetActive(true);
        gameObject.SetActive(true);
    }

    public void DisplayLoader(float pos)
    {
        loader.SetActive(true);
        gameObject.SetActive(true);
        ChangeLoaderPos(pos);
    }

    public void ChangeLoaderPos(float pos)
    {
        loaderBar.fillAmount = pos;
        loaderText.text = Mathf.RoundToInt(pos * 100) + " %";
    }

    public void close()
    {
        message.SetActive(false);
        loader.SetActive(false);
        gameObject.SetActive(false);
    }
}
