/*
 * Sends the device's requests to the server through urlHandler and copies each JSON reply into
 * GlobalVars. The requests cover clocking employees, uploading face images, loading the employee
 * database, logging in, registering the device, fetching the job list and updating the app. Each
 * public request method builds a Hashtable of form fields, resets status to 0, sets _state to
 * WAIT, posts through urlHandler and starts a coroutine that polls every 0.2 s until urlHandler
 * reports the reply finished. The reply is parsed into the shared field N, its status field
 * becomes _status, and a per-request handler copies the data into GlobalVars. The public status is
 * written only after that handler has run, so a non-zero status tells a poller the request is
 * complete. The database load uses its own coroutine that splits the reply text by hand and may
 * start further loads, and the app update chains a file download and a process launch.
 */
using System.Collections;
using SimpleJSON;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;

public class urlMessages : MonoBehaviour
{

    /// <summary>
    /// Status codes read from the reply's status field. Values with bit 31 clear are successes: 1
    /// is a plain success, and 2 to 5 are successes with a warning that some handlers act on.
    /// </summary>
    public const uint ERROR_NONE_W_OLD_VERSION = 5;
    public const uint ERROR_NONE_W_EMPLOYEE_OVERFLOW = 4;
    public const uint ERROR_NONE_W_DIFF_CHECKSUM = 3;
    public const uint ERROR_NONE_W_REQUEST_PASS = 2;
    public const uint ERROR_NONE = 1;
    /// <summary>
    /// Value that status holds from the moment a request is sent until its reply has been handled.
    /// </summary>
    public const uint ERROR_NULL = 0;
    /// <summary>
    /// Bit 31 marks every failure code below. Handlers test (_status &amp; ERROR_GENERIC), so
    /// 0x80000002 counts as a failure while 4 counts as a success.
    /// </summary>
    public const uint ERROR_GENERIC = 0x80000000;

    // User
    public const uint ERROR_USER_EXISTS = 0x80000001;
    public const uint ERROR_USER_PASS_INVALID = 0x80000002;
    public const uint ERROR_USER_NOT_LOGIN = 0x80000003;
    public const uint ERROR_USER_LOGGED_IN = 0x80000004;
    public const uint ERROR_USER_FB_EMAIL_EXISTS = 0x80000005;
    public const uint ERROR_USER_FB_AUTH_FAILED = 0x80000006;
    public const uint ERROR_USER_EMAIL_EXISTS = 0x80000007;
    public const uint ERROR_USER_REG_KEY_MISMATCH = 0x80000008;
    public const uint ERROR_USER_CANT_DELETE_LAST_MASTER = 0x80000009;
    public const uint ERROR_USER_PASS_NOAUTH = 0x8000000A;
    public const uint ERROR_USER_DUPLICATE_OR_NULL_JOB = 0x8000000B;
    public const uint ERROR_USER_EMAIL_REQ = 0x8000000C;

    // Password
    public const uint ERROR_PASS_HIGH = 0x80000100;
    public const uint ERROR_PASS_SECURE = 0x80000101;
    public const uint ERROR_PASS_SAME = 0x80000102;
    public const uint ERROR_PASS_MEDIUM = 0x80000103;

    // Profile
    public const uint ERROR_USER_NOT_FOUND = 0x8000FFFF;

    // Pass Reset Code
    public const uint ERROR_STAMP_TOOFAST = 0x80010000;
    public const uint ERROR_WRONG_CODE = 0x80010001;
    public const uint ERROR_LOCK_OUT = 0x80010002;

    // Admin
    public const uint ERROR_USER_NOT_IN_HTTPS = 0x80020000;

    // Report
    public const uint ERROR_REPORT_NOT_READY = 0x80030000;
    public const uint ERROR_REPORT_EXISTS = 0x80030001;

    // Company Payroll change
    public const uint ERROR_CANT_MOVE_BACK = 0x80030100;
    public const uint ERROR_CANT_MOVE_FORWARD = 0x80030101;
    public const uint ERROR_CANT_MOVE_TO_FUTURE = 0x80030102;
    public const uint ERROR_NOT_IN_SEQUENCE = 0x80030103;

    // Employee
    public const uint ERROR_EMPID_ALREADY_INUSE = 0x80040001;


    /// <summary>
    /// WAIT while a reply is outstanding. The polling coroutines end once the state is back to OFF.
    /// </summary>
    private enum State
    {
        OFF,
        WAIT,
    };
    private State _state = State.OFF;
    /// <summary>
    /// Last parsed reply, shared by all handlers. LoadDBAsync reassigns it to each employee record
    /// as it parses them.
    /// </summary>
    JSONNode N;

    /// <summary>
    /// Result of the request in flight. It is copied to the public status only after the handler
    /// has run, so a handler can change it first; ClockEmpAsync, for example, turns a locally
    /// stored clock into ERROR_NONE.
    /// </summary>
    uint _status = 0;
    public uint status = 0;
    public string type;

    /// <summary>
    /// Employee key of the last clock or face upload, kept so the reply handler knows which
    /// employee the reply refers to.
    /// </summary>
    private string tempEmployee;
    /// <summary>
    /// Download address returned by the update check, later replaced by the local path of the
    /// downloaded file.
    /// </summary>
    private string tempUrl;

    /// <summary>
    /// Makes the local employee and clock data load from disk only on the first loadDatabase call.
    /// </summary>
    private bool isDBloaded;
    /// <summary>
    /// A handler sets this to make UpdateThread hold back status and run a follow-up step.
    /// "appUpdate" leads to AppExecute; an empty string means no follow-up.
    /// </summary>
    private string isStayInLoop;

    private static urlMessages _instance;

    public QuantumVisionMain_fd quantumMain;

    /// <summary>
    /// Returns the instance registered in Awake, or creates a GameObject carrying this component if
    /// there is none yet.
    /// </summary>
    public static urlMessages Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject container = new GameObject("urlMessages");
                _instance = container.AddComponent<urlMessages>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Registers this component as the singleton and keeps it across scene loads. It needs a
    /// GameObject named Quantum_Vision_SDK with a QuantumVisionMain_fd component, which the update
    /// and database paths call into.
    /// </summary>
    private void Awake()
    {
        _instance = this;
        DontDestroyOnLoad(this.gameObject);
        N = new JSONNode();
        isDBloaded = false;

        GameObject Q_Vision = GameObject.Find("Quantum_Vision_SDK");
        quantumMain = Q_Vision.GetComponent<QuantumVisionMain_fd>();

    }

    /// <summary>
    /// The employee field is empId-face, with ",timeStamp" added when timeStamp is positive. For
    /// example, empId "12", face "3" and timeStamp 500 send "12-3,500". screenCapture and code are
    /// sent only when non-empty.
    /// </summary>
    public void clockEmployee(string empId, string face, double sim = -1, int timeStamp = 0, string code = "", string screenCapture = "")
    {
        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "clock";
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;
        tempEmployee = (timeStamp > 0) ? empId + "-" + face + "," + timeStamp : empId + "-" + face;
        m_jobPost["empId"] = tempEmployee;
        m_jobPost["simVal"] = sim;

        if (screenCapture.Length > 0)
	     {
            m_jobPost["screenCapture"] = screenCapture;
        }

        if (code.Length > 0)
		{
            m_jobPost["code"] = code;
        }
        m_jobPost["checksum"] = GlobalVars.Instance.persist.companyChecksum;


        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());
        isStayInLoop = "";
        urlHandler.Instance.urlPost(m_jobPost, false, 1, 10);
        StartCoroutine(UpdateThread(ClockEmpAsync));
    }

    /// <summary>
    /// When the reply's ret is "error" and tempEmployee has no comma (the clock was sent without a
    /// timestamp), the clock is stored locally with the current Unix time and reported as
    /// ERROR_NONE. A timestamped clock is not stored again. On any other success the server's local
    /// time and timestamp are kept.
    /// </summary>
    void ClockEmpAsync()
    {
        if ( N["ret"].AsBool && String.Equals( N["ret"] , "error") )
        {
            // In the error case the server timestamp falls back to the local current time.
            GlobalVars.Instance.serverTimeStamp = GlobalVars.Instance.localCurrentTime;
            if (tempEmployee.IndexOf(',') < 0)
            {
                _status = ERROR_NONE;
                GlobalVars.Instance.AddClockData(tempEmployee + "," + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }
        }
        else if ((_status & ERROR_GENERIC) != ERROR_GENERIC)
        {
            // A negative localTime is stored as its absolute value with isLocalTimeAmPm set, so
            // -930 becomes 930 and true. A non-negative value clears the flag. LoadDBAsync applies
            // the same rule.
            if (N["localTime"].AsInt < 0)
            {
                GlobalVars.Instance.localTime = 0 - N["localTime"].AsInt;
                GlobalVars.Instance.isLocalTimeAmPm = true;
            }
            else
            {
                GlobalVars.Instance.localTime = N["localTime"].AsInt;
                GlobalVars.Instance.isLocalTimeAmPm = false;
            }
            // Records, in seconds since startup, when the server time was received.
            GlobalVars.Instance.lastTime = Time.realtimeSinceStartup;
                GlobalVars.Instance.serverTimeStamp = N["time"];
        }
    }

    public void SaveEmployeeFace(int empId, int faceSrt, int faceCnt, string[] faceData)
    {
        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "save";
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;
        m_jobPost["empId"] = empId;
        tempEmployee = empId.ToString();
        m_jobPost["faceStart"] = faceSrt;
        m_jobPost["faceCount"] = faceCnt;
        m_jobPost["checksum"] = GlobalVars.Instance.persist.companyChecksum;
        
        // Face numbers run from faceSrt, while faceData is indexed from 0. faceSrt 2 and faceCnt 3
        // send face2, face3 and face4 from faceData[0], [1] and [2], so faceData needs at least
        // faceCnt entries.
        for (int i = faceSrt; i < (faceSrt + faceCnt); i++)
        {        
            m_jobPost["face" + i] = faceData[i - faceSrt];
        }

        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());
        isStayInLoop = "";
        urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
        StartCoroutine(UpdateThread(SaveDBEmpAsync));
    }
    /// <summary>
    /// On success, updates the cached record of the employee whose id was kept in tempEmployee with
    /// the time, code flag and face count from the reply.
    /// </summary>
    void SaveDBEmpAsync()
    {
        if ((_status & ERROR_GENERIC) != ERROR_GENERIC)
        {
            int i = int.Parse(tempEmployee);
            int index = GlobalVars.Instance.ReturnEmployeeIndex(i);
            GlobalVars.Instance.employeeDB[index].time = N["time"].AsUInt;
            GlobalVars.Instance.employeeDB[index].codeFlag = N["code"].AsInt;
            // Face counts above 5 are replaced by GlobalVars._max_faces, so 4 stays 4 and 7
            // becomes _max_faces. LoadDBAsync uses the same rule.
            GlobalVars.Instance.employeeDB[index].faceCount = (N["face"].AsInt <= 5) ? N["face"].AsInt : GlobalVars._max_faces;
            Debug.Log("what is the error --- " + _status);

            // ERROR_NONE_W_DIFF_CHECKSUM leaves the stored company checksum unchanged. Any other
            // success stores the returned checksum and saves the persisted data.
            if (_status != ERROR_NONE_W_DIFF_CHECKSUM)
            {
                GlobalVars.Instance.persist.companyChecksum = N["checksum"].AsInt;
                GlobalVars.Instance.savePersistData(null, true);
            }
        }
    }

    public void AppUpdate()
    {
        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "updateApp";
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;

        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());

        urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
        isStayInLoop = "";
        StartCoroutine(UpdateThread(AppUpdateAsync));
    }
    /// <summary>
    /// On success, keeps the urlMac address and sets isStayInLoop. This makes UpdateThread skip
    /// publishing status and call AppExecute after its loop, so status stays 0 through the
    /// download.
    /// </summary>
    void AppUpdateAsync()
    {
        if ((_status & ERROR_GENERIC) != ERROR_GENERIC)
        {
            tempUrl = N["dounloadFace"]["urlMac"];
            isStayInLoop = "appUpdate";
        }
    }
    /// <summary>
    /// Splits the download address at its last '/': "a/b/c.x" gives the base "a/b/" and the file
    /// "c.x". The file is downloaded into gamePath and AppExecuteAsync waits for it. With no '/',
    /// nothing is downloaded and status becomes ERROR_GENERIC at once.
    /// </summary>
    protected void AppExecute()
    {
        status = _status = 0;
        isStayInLoop = "";
        string s1 = "/";

        int pos = tempUrl.LastIndexOf('/');
        if (pos == -1)
        {
            s1 = "\\";
        }

        if (pos != -1)
        {
            string url = tempUrl.Substring(0, pos) + s1;
            string fn = tempUrl.Substring(pos + 1);

            urlHandler.Instance.downloadFile(GlobalVars.Instance.gamePath, url, fn, 1, 3600);
            // tempUrl now names the local copy, which AppExecuteAsync launches.
            tempUrl = GlobalVars.Instance.gamePath + fn;
            _state = State.WAIT;
            StartCoroutine(UpdateThread(AppExecuteAsync));
        }
        else
        {
            status = _status = ERROR_GENERIC;
        }
    }

    /// <summary>
    /// After a successful download, launches the downloaded file, notifies quantumMain and quits. A
    /// failed download leaves the app running with the failure code in status.
    /// </summary>
    void AppExecuteAsync()
    {
        if ((_status & ERROR_GENERIC) != ERROR_GENERIC)
        {
            Process.Start(tempUrl);
            quantumMain.AppWantToQuit();
            Application.Quit();
        }
    }

    /// <summary>
    /// Sends the device's own employee list as one "time|empId|faceCount" line per employee, for
    /// example "100|7|3", under EmpL0, EmpL1 and so on, plus empCount. With an empty database
    /// neither field is sent. The reply is read as text by LoadDBAsync, not through UpdateThread.
    /// </summary>
    public void loadDatabase()
    {
        if (!isDBloaded)
        {
            GlobalVars.Instance.loadEmployeeDB();
            GlobalVars.Instance.loadClockData();
            isDBloaded = true;
        }
        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "load";
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;

        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());

        if ( GlobalVars.Instance.employeeDB.Count != 0)
        {
            int i = 0;
            foreach (GlobalVars.EmployeeDataBase emp in GlobalVars.Instance.employeeDB)
            {
                string s = (emp.time) + "|" +
                    emp.empId + "|" + emp.faceCount;
                m_jobPost["EmpL" + i] = s;
                i++;
            }
            m_jobPost["empCount"] = i;
        }

        urlHandler.Instance.setPlainJson();
        urlHandler.Instance.urlPost(m_jobPost, false, 3, 15);
        StartCoroutine(LoadDBAsync());
    }
    /// <summary>
    /// Polls like UpdateThread, but parses the reply by hand. Only the header before "empArray" is
    /// parsed as JSON; then each employee record is cut out and parsed in turn, with a short wait
    /// between records.
    /// </summary>
    IEnumerator LoadDBAsync()
    {
        // This local flag hides the string field of the same name. It is set by
        // ERROR_NONE_W_EMPLOYEE_OVERFLOW and makes the coroutine call loadDatabase again at the
        // end.
        bool isStayInLoop = false;

        do
        {
            yield return new WaitForSeconds(0.2f);
            switch (_state)
            {
                case State.WAIT:
                    if (urlHandler.Instance.isUrlFinished)
                    {

                        // A null reply becomes an empty string so the IndexOf calls can run.
                        string json = urlHandler.Instance.getTextData(true) ?? "";
                        int pos1 = json.IndexOf("empArray");

                        string stemp;

                        if (pos1 == -1)
                        {
                            N = JSONNode.Parse(json);
                        }
                        else
                        {
                            // Cuts the header before the comma and quote that precede the key,
                            // then closes it. {"status":1,"empArray":[...]} gives {"status":1}.
                            stemp = json.Substring(0, pos1 - 2) + "}";
                            N = JSONNode.Parse(stemp);
                            // pos1 moves to the '[' that opens the employee array.
                            pos1 = json.IndexOf("[", pos1);
                        }
                        // A missing reply or a falsy status counts as ERROR_GENERIC; otherwise the
                        // numeric status is kept.
                        _status = N == null || !N["status"].AsBool ? ERROR_GENERIC : N["status"].AsUInt;
                        if ((_status & ERROR_GENERIC) != ERROR_GENERIC)
                        {
                            // On overflow another load round follows. status is not published, so
                            // it stays 0 until a round ends without overflow.
                            if (_status == urlMessages.ERROR_NONE_W_EMPLOYEE_OVERFLOW)
                            {
                                isStayInLoop = true;
                            }
                            else if (_status == urlMessages.ERROR_NONE_W_OLD_VERSION)
                            {
                                GlobalVars.Instance.isOldVersion = true;
                            }
                            GlobalVars.Instance.persist.faces = (N["face"].AsInt <= 5) ? N["face"].AsInt : GlobalVars._max_faces;
                            GlobalVars.Instance.persist.farn = N["farn"].AsFloat;
                            GlobalVars.Instance.persist.farnHybrid = N["farnHybrid"].AsInt;
                            GlobalVars.Instance.persist.jobsProject = N["jobsProject"].AsInt;
                            GlobalVars.Instance.persist.verify = N["verify"].AsInt;
                            GlobalVars.Instance.persist.isNotCompVerify = N["isNotCompVerify"].AsInt != 0 ? true : false;
                            GlobalVars.Instance.persist.companyChecksum = N["checksum"].AsInt;

                            GlobalVars.Instance.savePersistData(null, true);

                            if (N["localTime"].AsInt < 0)
                            {
                                GlobalVars.Instance.localTime = 0 - N["localTime"].AsInt;
                                GlobalVars.Instance.isLocalTimeAmPm = true;
                            }
                            else
                            {
                                GlobalVars.Instance.localTime = N["localTime"].AsInt;
                                GlobalVars.Instance.isLocalTimeAmPm = false;
                            }
                            GlobalVars.Instance.lastTime = Time.realtimeSinceStartup;

                            // Employee records are processed only when empArray was present in the
                            // reply.
                            if (pos1 != -1)
                            {

                                int empCount = N["empCount"].AsInt;
                                // Each record moves the loader by 1/empCount, so 4 employees place
                                // it at 0, 0.25, 0.5 and 0.75.
                                float moveUnit = (float)1 / empCount;
                                float pos = 0;

                                int pos2;
                                int pos3 = 0;

                                // A record ends at a "},{" separator. The last record is found by
                                // a plain "}" more than one character past pos1, and that
                                // condition stops the loop at the array's closing brace.
                                while ((pos2 = json.IndexOf("},{", pos1)) != -1 ||
                                    ((pos2 = json.IndexOf("}", pos1)) != -1 && pos2 - pos1 > 1))
                                {

                                    // stemp runs from the '{' after '[' or after the comma up to
                                    // the record's closing '}'. pos1 then lands on the next
                                    // separator comma.
                                    stemp = json.Substring(pos1 + 1, pos2 - pos1);
                                    pos3 = stemp.IndexOf("faceimage");
                                    pos1 = pos2 + 1;

                                    // A record containing faceimage is parsed only up to that key,
                                    // cut the same way as the header. pos3 then moves to the '{'
                                    // where the images start.
                                    if (pos3 == -1)
                                    {

                                        N = JSONNode.Parse(stemp);
                                    }
                                    else
                                    {

                                        N = JSONNode.Parse(stemp.Substring(0, pos3 - 2) + "}");
                                        pos3 = stemp.IndexOf("{", pos3);
                                    }

                                    InfoPanel.Instance.ChangeLoaderPos(pos);
                                    GlobalVars.EmployeeDataBase emp = new GlobalVars.EmployeeDataBase();
                                    // A negative time marks a deleted employee, and its magnitude
                                    // gives the image count. Time -3 for empId 9 removes employee
                                    // 9 and deletes its images 1 to 3.
                                    if (N["time"].AsInt < 0)
                                    {
                                        int nDelete = 0 - N["time"].AsInt;
                                        int empDel = N["empId"].AsInt;
                                        GlobalVars.Instance.RemoveEmployee(empDel);
                                        for (int i = 0; i < nDelete; i++)
                                        {
                                            GlobalVars.Instance.DeleteImage(empDel, i + 1);
                                        }
                                    }
                                    else
                                    {
                                        emp.time = N["time"].AsUInt;
                                        emp.empId = N["empId"].AsInt;
                                        emp.codeFlag = N["code"].AsInt;
                                        emp.faceCount = (N["face"].AsInt <= 5) ? N["face"].AsInt : GlobalVars._max_faces;
                                        emp.fullName = N["fullName"];
                                        emp.empNumber = N["empNumber"];
                                        emp.empCode = N["empCode"].AsInt;
                                        emp.jobCodeCount = N["jobListCount"].AsInt;
                                        // emp.jobCodeList must already hold at least jobListCount
                                        // entries.
                                        if (emp.jobCodeCount > 0)
                                        {
                                            for( int i = 0; i < emp.jobCodeCount; i++)
                                            {
                                                emp.jobCodeList[i] = N["jobList"][i].AsInt;
                                            }
                                        }

                                        GlobalVars.Instance.AddEmployee(emp);

                                        // Images are read only when the record had a faceimage
                                        // section.
                                        if (emp.faceCount > 0 && pos3 > -1)
                                        {
                                            string stemp2;
                                            for (int j = 1; j <= emp.faceCount; j++)
                                            {
                                                // pos3 lands on the opening quote after the next
                                                // colon, and pos4 on the closing quote. "1":"ab\/c"
                                                // yields ab\/c, which becomes ab/c once backslashes
                                                // are removed. A face with no closing quote is
                                                // skipped.
                                                pos3 = stemp.IndexOf(":", pos3) + 1;
                                                int pos4 = stemp.IndexOf("\"", pos3 + 1);

                                                if (pos4 != -1)
                                                {
                                                    stemp2 = stemp.Substring(pos3 + 1, pos4 - pos3 - 1);
                                                    stemp2 = stemp2.Replace("\\", "");
                                                    // The image is written through updateImage, and the
                                                    // returned path is passed to quantumMain.JPGToXML.
                                                    string imgPath = GlobalVars.Instance.updateImage(emp.empId, j, stemp2);
                                                    quantumMain.JPGToXML(imgPath, 0, GlobalVars.Instance.isCaptureNeedVertFlip, false);

                                                    pos3 = pos4 + 1;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Without an image section, faceCount is set to 0
                                            // after the record has already been handed to
                                            // AddEmployee.
                                            emp.faceCount = 0;
                                        }
                                    }
                                    pos += moveUnit;
                                    // Waits about one 60 Hz frame between records so the loader
                                    // position can update.
                                    yield return new WaitForSeconds(0.0166f);
                                }
                                // The employee database is saved once, after all records.
                                GlobalVars.Instance.saveEmployeeDB();


                            }
                        }

                        // Set to OFF on failure too, which ends the polling loop.
                        _state = State.OFF;
                    }
                    break;
            }
        } while (_state != State.OFF);


        // On overflow, loadDatabase runs again and sends the list including the employees just
        // added. Otherwise the final code is published.
        if (isStayInLoop)
        {
                loadDatabase();
        }
        else
            status = _status;
    }

    /// <summary>
    /// Nothing is sent when isCompany is false, and status then stays 0. validateAsync does
    /// nothing, so only status reports the result.
    /// </summary>
    public void validateDevice(bool isCompany = true)
    {
        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "validate";
        if (isCompany)
        {
            m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;
            _state = State.WAIT;
            urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());
            urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
            isStayInLoop = "";
            StartCoroutine(UpdateThread(validateAsync));
        }

    }

    void validateAsync()
    {

    }


    //DEALER CODE
    public void register(string company, string register)
    {

        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "init";
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;
        // A key shorter than 32 characters gets a new uppercase GUID, sent as keyGuid and added to
        // the key header, so "ABC" becomes "ABC-" followed by the GUID.
        if (register.Length < 32)
        {
            m_jobPost["keyGuid"] = Guid.NewGuid().ToString().ToUpper();
            register += "-" + m_jobPost["keyGuid"];
        }
        // When company differs from the stored value it must be numeric, or int.Parse throws
        // before anything is sent.
        if (GlobalVars.Instance.persist.company.ToString() != company)
        {
            GlobalVars.Instance.persist.company = int.Parse(company);
        }
        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", register, "company", company);
        urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
        isStayInLoop = "";

        StartCoroutine(UpdateThread(registerAsync));
    }

    /// <summary>
    /// A truthy key in the reply means the device was registered. Its device id, key and dealer
    /// name are stored with type "admin" and persisted.
    /// </summary>
    void registerAsync()
    {
        if (N["key"].AsBool)
        {
            GlobalVars.Instance.persist.device = N["device"].AsInt;
            GlobalVars.Instance.persist.registrationId = N["key"];
            GlobalVars.Instance.persist.dealerName = N["dealerName"];
            GlobalVars.Instance.persist.type = "admin";
            GlobalVars.Instance.savePersistData(null, true);
        }
    }

    /// <summary>
    /// Credentials are sent as Base64 of their ASCII bytes, where non-ASCII characters become '?',
    /// with an empty key header. isAutoRegister is cleared first; loginAsync sets it again if a key
    /// comes back.
    /// </summary>
    public void init(string company = "", string user = "", string pass = "")
    {
        GlobalVars.Instance.isAutoRegister = false;
        Hashtable m_jobPost = new Hashtable();
        byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(pass);
        byte[] usernameBytes = System.Text.Encoding.ASCII.GetBytes(user);
        status = _status = 0;

        m_jobPost["action"] = "login";
        m_jobPost["password"] = Convert.ToBase64String(passwordBytes);
        m_jobPost["username"] = Convert.ToBase64String(usernameBytes);
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;

        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", "", "company", company);
        urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
        isStayInLoop = "";
        StartCoroutine(UpdateThread(loginAsync));
    }
    /// <summary>
    /// A returned type sets the company and the user type. A returned key registers the device
    /// exactly as registerAsync does.
    /// </summary>
    void loginAsync()
    {
        if (N["type"].AsBool)
        {
            GlobalVars.Instance.persist.company = N["company"].AsInt;
            GlobalVars.Instance.persist.isLoaded = true;
            type = N["type"];
        }
        if (N["key"].AsBool)
        {
            GlobalVars.Instance.isAutoRegister = true;
            GlobalVars.Instance.persist.device = N["device"].AsInt;
            GlobalVars.Instance.persist.registrationId = N["key"];
            GlobalVars.Instance.persist.dealerName = N["dealerName"];
            GlobalVars.Instance.persist.type = "admin";
            GlobalVars.Instance.savePersistData(null, true);
        }
    }
    /// <summary>
    /// Returns false and sends nothing when dealerName is empty. Otherwise it points urlHandler at
    /// _URL + "/www" and requests the dealer's png.
    /// </summary>
    public bool IconFetch()
    {
        bool flag = false;
        status = _status = 0;
        if (GlobalVars.Instance.persist.dealerName != "")
        {
            _state = State.WAIT;
            urlHandler.Instance.setUrl(urlHandler._URL + "/www");
            urlHandler.Instance.urlGet("www=bio/" + GlobalVars.Instance.persist.dealerName + ".png"
                , 3, 10);
            flag = true;

            StartCoroutine(IconFetchAsync());
        }
        return flag;
    }

    /// <summary>
    /// Same polling as UpdateThread but without a handler, so status is published as soon as the
    /// reply is parsed.
    /// </summary>
    IEnumerator IconFetchAsync()
    {
        do
        {
            yield return new WaitForSeconds(0.2f);
            switch (_state)
            {
                case State.WAIT:
                    if (urlHandler.Instance.isUrlFinished)
                    {
                        N = urlHandler.Instance.getJsonData(true);
                        _status = N == null || !N["status"].AsBool ? ERROR_GENERIC : N["status"].AsUInt;
                        status = _status;

                        _state = State.OFF;
                    }
                    break;
                default:
                    break;
            }
        } while (_state != 0);
    }

    public void jobsList()
    {
        Hashtable m_jobPost = new Hashtable();
        status = _status = 0;

        m_jobPost["action"] = "jobs";
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;

        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());
        urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
        isStayInLoop = "";
        StartCoroutine(UpdateThread(jobsListAsync));
    }

    /// <summary>
    /// list alternates job id and name: with jobCount 2, [10,"A",11,"B"] fills job 0 with 10 and A,
    /// and job 1 with 11 and B.
    /// </summary>
    void jobsListAsync()
    {
        if (N["maxCount"].AsBool)
        {
            // The job memory is sized from maxCount before filling, so jobCount must not exceed
            // maxCount.
            GlobalVars.Instance.createJobMemory(N["maxCount"].AsInt);
            int n;
            int jobCount = N["jobCount"].AsInt;
            for (int i = 0; i < (jobCount * 2); i++)
            {
                n = (i >> 1);
                if ((i & 0x01) == 0)
                {
                    GlobalVars.Instance.listOfJobsObj[n].jobId = N["list"][i].AsInt;
                }
                else
                {
                    GlobalVars.Instance.listOfJobsObj[n].jobName = N["list"][i];
                }
            }
            GlobalVars.Instance.currentJobCount = jobCount;
        }
    }

    public void adminLogin(string user = "", string pass = "")
    {
        Hashtable m_jobPost = new Hashtable();
        byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(pass);
        byte[] usernameBytes = System.Text.Encoding.ASCII.GetBytes(user);
        status = _status = 0;

        m_jobPost["action"] = "admin";
        m_jobPost["password"] = Convert.ToBase64String(passwordBytes);
        m_jobPost["username"] = Convert.ToBase64String(usernameBytes);
        m_jobPost["cpuid"] = GlobalVars.Instance.cpuId;

        _state = State.WAIT;
        urlHandler.Instance.setGUIDnUser("key", GlobalVars.Instance.persist.registrationId, "company", GlobalVars.Instance.persist.company.ToString());
        urlHandler.Instance.urlPost(m_jobPost, false, 3, 10);
        isStayInLoop = "";
        StartCoroutine(UpdateThread(adminLoginAsync));
    }

    void adminLoginAsync()
    {
        if ((_status & ERROR_GENERIC) != ERROR_GENERIC)
        {
            GlobalVars.Instance.adminPanelActive = 150;
            // Permissions are copied only when the reply has permList; otherwise the earlier value
            // remains.
            if (N["permList"].AsBool)
            {
                GlobalVars.Instance.adminPanelPermissions = N["permList"];
            }
        }
    }

    /// <summary>
    /// Sets type locally without contacting the server, and resets status to 0.
    /// </summary>
    public void select(int a)
    {

        status = _status = 0;
        type = a.ToString();
    }

    /// <summary>
    /// Shared polling loop for the requests above. When the reply arrives it parses it, runs
    /// callback, publishes status unless the callback set isStayInLoop, and then runs the follow-up
    /// that isStayInLoop names.
    /// </summary>
    IEnumerator UpdateThread(Action callback)
    {
        do
        {
            yield return new WaitForSeconds(0.2f);
            switch (_state)
            {
                case State.WAIT:
                    if (urlHandler.Instance.isUrlFinished)
                    {
                        N = urlHandler.Instance.getJsonData(true);
                        _status = N == null || !N["status"].AsBool ? ERROR_GENERIC : N["status"].AsUInt;

                        callback();

                        // A handler that sets isStayInLoop keeps status at 0 while its follow-up
                        // runs.
                        if (isStayInLoop == "")
                        {
                            status = _status;
                        }

                        _state = State.OFF;
                    }
                    break;
                default:
                    break;
            }
        } while (_state != 0);

        // Runs after the loop ends, so AppExecute can start its own UpdateThread with _state
        // already OFF.
        switch(isStayInLoop)
        {
            case "appUpdate":
                AppExecute();
                break;
            default:
                break;
        }
    }
};
