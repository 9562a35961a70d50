/*
 * A toggleable list entry that shows a title, recolours itself when selected, and reports each
 * toggle to its owning ListBox along with its position.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Ricimi;

public class SetButton : MonoBehaviour
{
    public Text thisName;
    public Image thisImage;

    private ListBox listBox;
    private string id;
    private bool isSelected;
    private int offset;

    // Start is called before the first frame update
    void Start()
    {
        isSelected = false;
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// setValues must run first, because listBox and offset come from it. The flag is already
    /// flipped here, so Select is told not to write it again.
    /// </summary>
    public void ToggleSelected()
    {
        isSelected = isSelected == false;
        Select(isSelected, false);
        listBox.notifyParent(offset, isSelected);
    }

    /// <summary>
    /// Passing update as true lets the owner set the state from outside. Selected means white text
    /// on an opaque fill; unselected means text in the fill colour over the same fill at alpha 34.
    /// </summary>
    public void Select(bool select, bool update = true)
    {
        if (select == true)
        {
            thisName.color = new Color32(255, 255, 255, 255);
            thisImage.color = new Color32(61,84,108, 255);
        }
        else
        {
            thisName.color = new Color32(61, 84, 108, 255);
            thisImage.color = new Color32(61, 84, 108, 34);
        }
        if (update == true)
        {
            isSelected = select;
        }
    }

    public void setValues(string title, string value, int off, ListBox lb)
    {
        thisName.text = title;
        id = value;
        offset = off;
        listBox = lb;
    }
}
