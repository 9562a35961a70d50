/*
 * Forwards a button's integer selection type to urlMessages.Instance.select.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;

public class SelectionScript : MonoBehaviour
{
	public void SelectButton(int type)
    {
        urlMessages.Instance.select(type);
    }
}
