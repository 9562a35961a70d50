/*
 * Handles a two-field registration form. Tab switches focus between the fields, and the register
 * button sends both values to urlMessages.Instance.register, or shows a warning if either field is
 * empty.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using SimpleJSON;

public class RegisterSript : MonoBehaviour
{
    public InputField cField;
    public InputField rField;

    void Update()
    {
        // Tab moves to rField only when cField has focus; from any other state it moves to cField.
        // Calling OnPointerClick activates the newly selected field for typing.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (cField.isFocused)
            {
                EventSystem.current.SetSelectedGameObject(rField.gameObject, null);
                rField.OnPointerClick(new PointerEventData(EventSystem.current));
            }
            else
            {
                EventSystem.current.SetSelectedGameObject(cField.gameObject, null);
                cField.OnPointerClick(new PointerEventData(EventSystem.current));
            }
        }
    }

    public void RegisterButton()
    {
        if(cField.text != "" && rField.text != "")
        {
            urlMessages.Instance.register(cField.text, rField.text);
        }
        else
        {
            InfoPanel.Instance.showText("Information Required!", "You must enter a company and code to register this device!", InfoPanel.WhenDone.NONE);
        }
    }
    
    public void setText(string text)
    {
        cField.text = text;
    }
}
