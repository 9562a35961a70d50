using System.Collections.Generic;
using UnityEngine;
using Ricimi;

/// <summary>
/// The list popup: type 0 lists the jobs to choose from, 1 the employees to enroll (no faces yet),
/// 2 the employees to re-enroll (with faces). Each entry is a copy of the item template.
/// </summary>
public class ListBox : MonoBehaviour
{
    public GameObject item;
    public GameObject list;

    private int _type;
    private List<int> ids = new List<int>();

    public void setupBox(int type)
    {
        _type = type;
        ids.Clear();

        if (type == 0)
        {
            for (int i = 0; i < GlobalVars.Instance.currentJobCount; i++)
            {
                addItem(GlobalVars.Instance.listOfJobsObj[i].jobName, GlobalVars.Instance.listOfJobsObj[i].jobId);
            }
        }
        else
        {
            foreach (GlobalVars.EmployeeDataBase emp in GlobalVars.Instance.employeeDB)
            {
                if ((type == 2) == (emp.faceCount > 0))
                {
                    addItem(emp.fullName, emp.empId);
                }
            }
        }
    }

    private void addItem(string title, int id)
    {
        GameObject entry = Instantiate(item);
        entry.name = title;
        entry.transform.SetParent(list.transform, false);
        entry.SetActive(true);
        entry.GetComponent<SetButton>().setValues(title, id.ToString(), ids.Count, this);
        ids.Add(id);
    }

    public void notifyParent(int offset, bool isSelected)
    {
        if (!isSelected)
        {
            return;
        }
        MainScript main = GameObject.Find("Canvas").GetComponent<MainScript>();
        GetComponent<Popup>().Close();

        if (_type == 0)
        {
            GlobalVars.Instance.jobCode = ids[offset].ToString();
            GlobalVars.Instance.jobNameSelected = GlobalVars.Instance.listOfJobsObj[offset].jobName;
            if (GlobalVars.Instance.adminPanelActive > 0)
            {
                main.setBottomStats();
            }
            else
            {
                main.CloseAdminPanel();
            }
        }
        else
        {
            main.AdminEnrollEmployee(ids[offset], _type == 2);
        }
    }

    public void closeBox()
    {
        MainScript main = GameObject.Find("Canvas").GetComponent<MainScript>();
        if (GlobalVars.Instance.adminPanelActive > 0)
        {
            main.CloseJobsEnroll();
        }
        else
        {
            main.CloseAdminPanel();
        }
        GetComponent<Popup>().Close();
    }
}
