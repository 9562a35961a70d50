/*
 * Sets the EventSystem drag threshold to 5 pixels times the canvas scale below 163 dpi, or times
 * dpi/326 otherwise. For example, 489 dpi gives 7.5, cast to 7.
 */
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.UI;

public class EventDragScript : MonoBehaviour
{
	public GameObject eventSystem; 

	void Awake()
	{
		float dpi = Screen.dpi;

		Canvas canvasCom = gameObject.GetComponent<Canvas>();
		EventSystem eventSysCom = eventSystem.GetComponent<EventSystem>();

		if(dpi < 163)
        {
			eventSysCom.pixelDragThreshold = (int)(5 * canvasCom.scaleFactor);
        }
        else
        {
			eventSysCom.pixelDragThreshold = (int)(5 * (dpi / 326));
        }
	}
}
