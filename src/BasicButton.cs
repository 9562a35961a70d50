using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lets a key press the Button on this object, as a tap would.
/// </summary>
public class BasicButton : MonoBehaviour
{
    public void buttonClick()
    {
        GetComponent<Button>().onClick.Invoke();
    }
}
