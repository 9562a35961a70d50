/*
 * Drives a two-button prompt. setupBox fills the title and question and records a type. The chosen
 * button either acts on that type or tells the MainScript on the object named Canvas to close, and
 * then closes this object's Ricimi.Popup.
 */
using UnityEngine;
using UnityEngine.UI;

public class AlertScript : MonoBehaviour
{
	public Text textQuestion;

	public GameObject cancel;
	public GameObject save;
	public Text textName;
	public int _type;

	void Start ()
	{
		cancel.SetActive(true);
		save.SetActive(true);
	}

	public void setupBox(string title, string question, int type = 1)
	{
		textName.text = title;
		textQuestion.text = question;
		_type = type;
    }

    public void JustContinue()
    {
		GameObject obj = GameObject.Find("Canvas");
		obj.GetComponent<MainScript>().CloseUpdateInfo();

		GameObject obj2 = this.gameObject;
		obj2.GetComponent<Ricimi.Popup>().Close();
	}

	public void SelectionMade (bool isSave)
	{
		GameObject obj = GameObject.Find("Canvas");
		if (isSave == true)
		{
			// Only type 1 has a save action (AppUpdate). Any other type just closes the popup.
			switch (_type)
			{
				case 1:
                    urlMessages.Instance.AppUpdate();
					break;
			}
		}
		else
		{
			obj.GetComponent<MainScript>().CloseUpdatePopup();
		}
		GameObject myObj = this.gameObject;
		myObj.GetComponent<Ricimi.Popup>().Close();
	}
}
