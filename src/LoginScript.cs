using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class LoginScript : MonoBehaviour
{
    public InputField cField;
    public InputField uField;
    public InputField pField;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            InputField next = cField.isFocused ? uField : uField.isFocused ? pField : cField;
            EventSystem.current.SetSelectedGameObject(next.gameObject, null);
            next.OnPointerClick(new PointerEventData(EventSystem.current));
        }
    }

    public void LoginButton()
    {
        if (cField.text != "" && uField.text != "" && pField.text != "")
        {
            urlMessages.Instance.init(cField.text, uField.text, pField.text);
        }
        else
        {
            InfoPanel.Instance.showText("Information Required!", "You must enter a company, user and password to log in!", InfoPanel.WhenDone.NONE);
        }
    }
}
