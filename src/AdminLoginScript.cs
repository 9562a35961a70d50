using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Ricimi;

public class AdminLoginScript : MonoBehaviour
{
    public InputField uField;
    public InputField pField;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            InputField next = uField.isFocused ? pField : uField;
            EventSystem.current.SetSelectedGameObject(next.gameObject, null);
            next.OnPointerClick(new PointerEventData(EventSystem.current));
        }
    }

    public void LoginButton()
    {
        if (uField.text != "" && pField.text != "")
        {
            urlMessages.Instance.adminLogin(uField.text, pField.text);
            GetComponent<Popup>().Close();
        }
        else
        {
            InfoPanel.Instance.showText("Information Required!", "You must enter a user and password to log in!", InfoPanel.WhenDone.NONE);
        }
    }

    public void CloseButton()
    {
        GameObject.Find("Canvas").GetComponent<MainScript>().CloseAdminPanel();
        GetComponent<Popup>().Close();
    }
}
