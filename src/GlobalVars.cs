/*
 * Holds app-wide state in one Unity component and keeps it in files under
 * Application.persistentDataPath, with settings, registration, employees and queued clock entries
 * each stored as a separate BinaryFormatter file in "data/" and face pictures as JPEG files in
 * "images/". Awake creates both folders and then tries to read persist.dat. If that read fails, it
 * builds default settings and, when an older register.dat exists, copies its registration fields
 * into them. A persist.dat that is corrupt or carries a different save_version is deleted along
 * with employ.dat and clock.dat, so the three files are reset together. Other code reaches the
 * component through Instance, which creates a host GameObject on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;

public class GlobalVars : MonoBehaviour
{
    public string version = "1.08";
    /// <summary>
    /// Stamped into every persist.dat written. On startup a file holding any other value is
    /// discarded together with the employee and clock files, so changing this number resets all
    /// stored data.
    /// </summary>
    public static int _save_version = 706;
    public int userId;
    public bool isHorizonalFlip = true;
    public bool isVerticaleFlip = false;
    public bool isCaptureNeedVertFlip = true;
    /// <summary>
    /// Sets the length of jpegStringBase64, giving 5 slots.
    /// </summary>
    public static int _max_faces = 5;
    /// <summary>
    /// Assigned only at the end of Awake, so Instance returns whatever Awake stored.
    /// </summary>
    private static GlobalVars _instance = null;

    [Serializable]
    public class ListOfJobs
    {
        public int jobId;
        public string jobName;
    }
    public ListOfJobs[] listOfJobsObj;
    /// <summary>
    /// -1 means listOfJobsObj has not been allocated yet; createJobMemory checks for this value
    /// before it grows the array.
    /// </summary>
    public int listOfJobCount;
    public int currentJobCount;

    [Serializable]
    public class RegisterClass
    {
        public string guid;
        public string registrationId;
        public string type;
        public string dealerName;
        public int company;
        public int device;
    }

    [Serializable]
    public class PersistClass
    {
        public bool isLoaded;                         
        public int userId;                    // user id
        public string guid;                  
        public string type;                  
        public int company;
        public int device;
        public string registrationId;
        public int faces;                       
        public float farn;
        public int farnHybrid;
        public int jobsProject;
        public int verify;                  
        public bool isNotCompVerify;        
        public int companyChecksum;
        public bool isHorizonalFlip;
        public bool isVerticaleFlip;
        public bool isCaptureNeedVertFlip;
        public bool isAutoCapture;          
        public int camera;
        public string dealerName;
        public bool isLogoLoad;
        public int save_version;
    }

    [Serializable]
    public class EmployeeDataBase
    {
        public int empId;
        public string fullName;
        public string empNumber;
        public int empCode;
        public uint time;
        /// <summary>
        /// New records start with 32 slots. A record read back from employ.dat carries whatever
        /// array was serialized with it.
        /// </summary>
        public int[] jobCodeList = new int[32];
        public int codeFlag;
        public int jobCodeCount;
        public int faceCount;
    }
    public string[] jpegStringBase64 = new string[_max_faces];

    public List<EmployeeDataBase> employeeDB = new List<EmployeeDataBase>();
    public List<string> clockLocalData = new List<string>();

    public int playMenuTimer;           
    public bool isLocalTimeOn = false;       
    public bool isLocalTimeAmPm = false;
    public double localTime;
    public double lastTime;
    public string localCurrentTime;
    public string serverTimeStamp;
    public float searchTimerElapse;

    public int adminPanelActive;      // 0 => inactive, 1 => scanning face, 2 => login, 3 => display admin options, 4 => Enroll person, 5 => Accept Job Code
    public bool isAdminCountPaused;   // temporily pause the scanning of the pin code - since it overlaps
    public string adminPanelPermissions; // this should be a hex number that contains info about what should true and false
    public bool isNumberPadInteractable;  // used to enable/disable to pin code & job number
    public int adminEnrollPos;   // saves the location that you selected when enrolling - so you can add to lis
    public List<Color32[]> adminEnrollList = new List<Color32[]>();
    public int adminEnrollEmpId;    // saves the employe id for the person being enrolled
    public bool isReEnroll;

    public string fbImage;
    public string gamePath;
    public string rootPath;
    public RegisterClass register;
    public PersistClass persist;

    public string pinCode;
    public string jobCode;
    public string jobNameSelected;
    
    public bool isOldVersion = false;
    public bool isAutoRegister = false;

    /// <summary>
    /// When no instance exists yet, a new GameObject gets this component. Unity runs Awake during
    /// AddComponent, and Awake sets _instance, so the return on the next lines already sees the new
    /// component.
    /// </summary>
    public static GlobalVars Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject go = new GameObject("GlobalVars");
                go.AddComponent<GlobalVars>();

            }

            return _instance;
        }
    }

    private void Awake()
    {
        // Marks the job array as unallocated, so the first createJobMemory call creates it from
        // scratch.
        listOfJobCount = -1;
        register = new RegisterClass();

        adminPanelActive = 0;
        adminEnrollPos = -1;
        isAdminCountPaused = false;
        adminPanelPermissions = "";
        currentJobCount = 0;

        // Keeps the component, and all state held here, alive across scene loads.
        DontDestroyOnLoad(gameObject);

        urlHandler.Instance.setVersion(version);
        jobCode = "";
        pinCode = "";
        isOldVersion = false;

        // Every branch of GetPathBasedOnOS gives the same result, so the folders are always
        // persistentDataPath/images and persistentDataPath/data.
        rootPath = GetPathBasedOnOS();
        fbImage = System.IO.Path.Combine(rootPath, "images");
        if (!Directory.Exists(fbImage)) Directory.CreateDirectory(fbImage);

        gamePath = System.IO.Path.Combine(rootPath, "data");
        if (!Directory.Exists(gamePath)) Directory.CreateDirectory(gamePath);

        // The slash is added only after the directories are checked. All later file names are
        // built by plain concatenation onto these two paths.
        fbImage = fbImage + "/";
        gamePath = gamePath + "/";

        isLocalTimeOn = false;
        isLocalTimeAmPm = false;
        localTime = 0;
        lastTime = Time.realtimeSinceStartup;

        // userId must be reset first, because clearVarsPersist copies it into persist.userId when
        // the load below fails.
        clearVars();

        if (!loadPersistData())
        {
            persist = new PersistClass();
            // The flip flags in the fresh record are taken from this component's fields, which
            // still hold their default or inspector values at this point.
            clearVarsPersist();

            // Handle if this is an existing Register client - try to upgrade
            if (File.Exists(gamePath + "register.dat"))
            {
                // Fallback for installs that only have register.dat. Its registration fields are
                // copied into the new persist record, which is marked loaded but not saved here.
                BinaryFormatter bf = new BinaryFormatter();
                using FileStream fsReg = File.OpenRead(gamePath + "register.dat");

                register = (RegisterClass)bf.Deserialize(fsReg);
                fsReg.Close();
                persist.guid = register.guid;
                persist.registrationId = register.registrationId;
                persist.type = register.type;
                persist.company = register.company;
                persist.device = register.device;
                persist.dealerName = register.dealerName;
                persist.isLoaded = true;
            }
        }
        else
        {
            // Handle the load things
            isHorizonalFlip = persist.isHorizonalFlip;
            // When a saved record loads, its camera flip settings replace the defaults held by the
            // component.
            isVerticaleFlip = persist.isVerticaleFlip;
            isCaptureNeedVertFlip = persist.isCaptureNeedVertFlip;
        }

        _instance = this;
        Debug.Log("then here?" + _instance);
    }

    private void Start()
    {
    }

    void OnApplicationFocus(bool hasFocus)
    {
    }

    /// <summary>
    /// Takes the 16-bit pair checksum of the device's unique identifier and keeps its low 24 bits.
    /// For example, an id of "AB" gives 65 + 66*256 = 16961, which is unchanged by the mask.
    /// </summary>
    public uint cpuId
    {
        get
        {
            uint modifier = Checksum16(getUniqueId());

            return modifier & 16777215;
        }
    }

    /// <summary>
    /// Resets registration and recognition settings in memory only and writes nothing to disk.
    /// isLogoLoad is left untouched.
    /// </summary>
    public void clearVarsPersist()
    {
        persist.save_version = _save_version;
        persist.userId = userId;
        persist.guid = "";
        persist.registrationId = "";
        persist.company = 0;
        persist.device = 0;
        persist.type = "";
        persist.camera = -1;
        persist.dealerName = "";
        persist.isLoaded = false;

        persist.isHorizonalFlip = isHorizonalFlip;
        persist.isVerticaleFlip = isVerticaleFlip;
        persist.isCaptureNeedVertFlip = isCaptureNeedVertFlip;
        persist.isAutoCapture = true;
        persist.faces = 0;
        persist.farn = 0.0f;
        persist.farnHybrid = 0;
        persist.jobsProject = 0;
        persist.verify = 0;
        persist.isNotCompVerify = false;
        persist.companyChecksum = 0;
    }

    public void clearVars()
    {
        userId = 0;
    }

    private string GetPathBasedOnOS()
    {
        string adapterPath;

        if (Application.isEditor)
        {
            adapterPath = Application.persistentDataPath + "/";
        }
        else if (Application.isMobilePlatform)
        {
            adapterPath = Application.persistentDataPath + "/";
        }
        else if (Application.isConsolePlatform)
        {
            adapterPath = Application.persistentDataPath + "/";
        }
        else
        {
            adapterPath = Application.persistentDataPath + "/";
        }

        return adapterPath;
    }

    /// <summary>
    /// Replaces the whole in-memory list with the file's contents. When employ.dat is absent it
    /// returns false and leaves the current list as it is. A deserialization error is not caught
    /// here.
    /// </summary>
    public bool loadEmployeeDB()
    {
        if (File.Exists(gamePath + "employ.dat"))
        {
            BinaryFormatter bf = new BinaryFormatter();
            using FileStream fsReg = File.OpenRead(gamePath + "employ.dat");

            employeeDB = (List<EmployeeDataBase>)bf.Deserialize(fsReg);
            fsReg.Close();

            return true;
        }
        return false;
    }

    /// <summary>
    /// Removes only the first record whose empId matches; an unknown id changes nothing.
    /// </summary>
    public void RemoveEmployee(int empid)
    {
        int index = -1;

        // The predicate passed to FindIndex reads this field, so it must be set before each
        // search.
        employeeToFind = empid;
        if (employeeDB.Count > 0)
        {
            index = employeeDB.FindIndex(findEmployee);
        }

        if (index >= 0)
            employeeDB.RemoveAt(index);
    }

    /// <summary>
    /// Adds or replaces a record by empId, so at most one record per id is created through this
    /// method. The change stays in memory until saveEmployeeDB is called.
    /// </summary>
    public void AddEmployee(EmployeeDataBase empToAdd)
    {
        employeeToFind = empToAdd.empId;

        int index = -1;
        if (employeeDB.Count > 0)
        {
            index = employeeDB.FindIndex(findEmployee);
        }

        if (index == -1) // add
        {
            employeeDB.Add(empToAdd);
        }
        else // update
        {
            employeeDB[index] = empToAdd;
        }
    }

    public int ReturnEmployeeIndex(int empid)
    {
        int index = -1;

        employeeToFind = empid;
        if (employeeDB.Count > 0)
        {
            index = employeeDB.FindIndex(findEmployee);
        }

        return index;
    }

    /// <summary>
    /// Search key shared by both predicates. findEmployee compares it with empId and
    /// findEmployeeCode compares it with empCode.
    /// </summary>
    private int employeeToFind;
    private bool findEmployee(EmployeeDataBase emp)
    {
        if (emp.empId == employeeToFind)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Same lookup as ReturnEmployeeIndex but matches empCode; it returns -1 for an empty list or
    /// no match.
    /// </summary>
    public int ReturnEmployeeIndexByCode(int empCode)
    {
        int index = -1;

        employeeToFind = empCode;
        if (employeeDB.Count > 0)
        {
            index = employeeDB.FindIndex(findEmployeeCode);
        }

        return index;
    }

    private bool findEmployeeCode(EmployeeDataBase emp)
    {
        if (emp.empCode == employeeToFind)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Serializes the entire employee list into employ.dat on each call.
    /// </summary>
    public void saveEmployeeDB()
    {
        BinaryFormatter bf = new BinaryFormatter();
        FileStream fs = File.Open(gamePath + "employ.dat", FileMode.OpenOrCreate);

        bf.Serialize(fs, employeeDB);
        fs.Close();
    }
    public bool loadClockData()
    {
        if (File.Exists(gamePath + "clock.dat"))
        {
            BinaryFormatter bf = new BinaryFormatter();
            using FileStream fsReg = File.OpenRead(gamePath + "clock.dat");

            clockLocalData = (List<string>)bf.Deserialize(fsReg);
            fsReg.Close();

            return true;
        }
        return false;
    }

    private void saveClockData()
    {
        BinaryFormatter bf = new BinaryFormatter();
        FileStream fs = File.Open(gamePath + "clock.dat", FileMode.OpenOrCreate);

        bf.Serialize(fs, clockLocalData);
        fs.Close();
    }

    /// <summary>
    /// Returns the newest queued entry without removing it, or null when the queue is empty.
    /// RemoveClockData drops that same last entry.
    /// </summary>
    public string FetchClockData()
    {
        int count = clockLocalData.Count;

        if (count>0)
        {
            return(clockLocalData[count-1]);
        }

        return null;
    }

    /// <summary>
    /// With more than one entry, it drops the last one and rewrites the file. With exactly one, it
    /// drops it and deletes clock.dat instead of saving an empty list. With none, it just deletes
    /// the file; File.Delete does not throw when the file is missing.
    /// </summary>
    public void RemoveClockData()
    {
        int count = clockLocalData.Count;
        string fileName = gamePath + "clock.dat";
        if (count>1)
        {
            clockLocalData.RemoveAt(count - 1);
            saveClockData();
        }
        else if (count > 0)
        {
            clockLocalData.RemoveAt(count - 1);
            File.Delete(fileName);
        }
        else
        {
            File.Delete(fileName);
        }
    }
    /// <summary>
    /// Each new entry is written to disk straight away by re-serializing the whole list.
    /// </summary>
    public void AddClockData(string data)
    {
        clockLocalData.Add(data);
        saveClockData();
    }
    /// <summary>
    /// Only grows the array and keeps existing entries. For example, a first call with 10 allocates
    /// 10 slots and fills indexes 0 to 9. A later call with 15 resizes the array and fills 10 to
    /// 14. A call with 5 after that does nothing.
    /// </summary>
    public void createJobMemory(int maxJobs)
    {
        if (listOfJobCount < maxJobs)
        {
            if (listOfJobCount == -1)
            {
                listOfJobsObj = new ListOfJobs[maxJobs];
                listOfJobCount = 0;
            }
            Array.Resize(ref listOfJobsObj, maxJobs);

            for (int j = listOfJobCount; j < maxJobs; j++)
            {
                listOfJobsObj[j] = new ListOfJobs();
                listOfJobCount++;
            }
        }
    }

    /// <summary>
    /// Returns true only when persist.dat exists, deserializes, and carries the current
    /// save_version. In every other case where the file exists, persist.dat, employ.dat and
    /// clock.dat are deleted.
    /// </summary>
    private bool loadPersistData()
    {
        bool returnValue = false;

        if (File.Exists(gamePath + "persist.dat"))
        {
            BinaryFormatter bf = new BinaryFormatter();
            FileStream fsReg = File.OpenRead(gamePath + "persist.dat");

            try
            {
                persist = (PersistClass)bf.Deserialize(fsReg);
                returnValue = true;
            }
            catch
            {
				// A corrupt file is replaced in memory by defaults, and the three data files are
				// removed. Because returnValue is false, the check below also falls into its
				// delete branch.
				UnityEngine.Debug.Log("Load Persist was Corrupt, correcting!");

				persist = new PersistClass();
                clearVarsPersist();

                fsReg.Close();
                File.Delete(gamePath + "persist.dat");
                File.Delete(gamePath + "employ.dat");
                File.Delete(gamePath + "clock.dat");
                returnValue = false;
            }

            fsReg.Close();

            // userId is restored only when the saved value is positive; otherwise it keeps the 0
            // set by clearVars.
            if ((persist.save_version == _save_version) && returnValue)
            {
                persist.isLoaded = true;
                if (persist.userId > 0)
                {
                    userId = persist.userId;
                    Debug.Log("user ids " + userId + " " + persist.userId);
                }
            }
            else
            {
                returnValue = false;

                File.Delete(gamePath + "persist.dat");
                File.Delete(gamePath + "employ.dat");
                File.Delete(gamePath + "clock.dat");
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Deletes persist.dat, then fbImage files 0.dat, 1.dat and onward, stopping at the first
    /// number that is missing. For example, if 0.dat and 1.dat exist and 2.dat does not, both are
    /// deleted. It then resets the in-memory settings.
    /// </summary>
    public void closePersist()
    {
        string path = gamePath + "persist.dat";
        int face = -1;

        if (File.Exists(path))
        {
            File.Delete(path);
        }

        do
        {
            face++;
            path = fbImage + face + ".dat";

            if (File.Exists(path))
            {
                File.Delete(path);
            }
            else
                face = -1;
        }
        while(face != -1);
        clearVarsPersist();
    }

    /// <summary>
    /// File.ReadAllBytes throws when logo.dat is absent. persist.isLogoLoad records whether a logo
    /// existed at the last save.
    /// </summary>
    public byte[] LoadLogoData()
    {
        return(File.ReadAllBytes(gamePath+"logo.dat"));
    }

    /// <summary>
    /// Writes persist.dat and, unless isRegister is false, mirrors the registration fields into
    /// register.dat. A logo passed in overwrites logo.dat through FileMode.Create.
    /// </summary>
    public void savePersistData(byte[] logo = null, bool isRegister = true)
    {
        BinaryFormatter bf = new BinaryFormatter();

        // save Main settings
        FileStream fs = File.Open(gamePath + "persist.dat", FileMode.OpenOrCreate);

        // True when a logo is passed now or logo.dat already exists. For example, a null logo with
        // no logo.dat on disk gives false.
        persist.isLogoLoad = ((logo == null) && (!File.Exists(gamePath + "logo.dat"))) ? false : true;
        persist.save_version = _save_version; 
        bf.Serialize(fs, persist);
        fs.Close();

        // save registration
        if (isRegister)
        {
            register.guid = persist.guid;
            register.registrationId = persist.registrationId;
            register.company = persist.company;
            register.device = persist.device;
            register.type = persist.type;
            register.dealerName = persist.dealerName;

            FileStream fsReg = File.Open(gamePath + "register.dat", FileMode.OpenOrCreate);
            bf.Serialize(fsReg, register);
            fsReg.Close();
        }
        
        if (logo != null)
        {
            FileStream fsLogo = File.Open(gamePath + "logo.dat", FileMode.Create);
            fsLogo.Write(logo,0,logo.Length);
            fsLogo.Close();
        }
    }

    /// <summary>
    /// Adds up the character codes, for example "AB" gives 65 + 66 = 131. A null string gives 0,
    /// and under C#'s default unchecked arithmetic the sum wraps modulo 2^32.
    /// </summary>
    public uint Checksum(string image)
    {
        uint sum = 0;

        if (image != null)
        {
            for (int i = 0; i < image.Length; i++)
            {
                sum += (uint)image[i];
            }
        }

        return sum;
    }

    /// <summary>
    /// Reads characters in pairs, counting the second of each pair as the high byte. For example,
    /// "ABC" gives 65 + 66*256 + 67 = 17028. A null or empty string gives 0.
    /// </summary>
    public uint Checksum16(string image)
    {
        uint sum = 0;

        if (image != null)
        {
            int length = image.Length;
            if (length > 1)
            {
                for (var i = 0; i + 1 < length; i += 2)
                {
                    sum += (uint)image[i] + (((uint)image[i + 1]) * 256);
                }
            }

            // if we have odd number of characters
            if ((length & 1) == 1)
            {
                sum += image[length - 1];
            }
        }

        return sum;
    }

    private string getUniqueId()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }

    /// <summary>
    /// Returns null when the file id-filenum.jpg is missing. The 2x2 texture is only a placeholder
    /// that Texture2D.LoadImage resizes to the decoded image.
    /// </summary>
    public Texture2D LoadImage(string id, string filenum)
    {
        Texture2D Tex2D = null;

        string filename = fbImage + id + "-" + filenum + ".jpg";
        if (File.Exists(filename))
        {
            byte[] FileData = File.ReadAllBytes(filename);

            Tex2D = new Texture2D(2, 2);           // Create new "empty" texture
            Tex2D.LoadImage(FileData);             // Load the imagedata into the texture (size is set automatically)
        }

        return (Tex2D);
    }

    /// <summary>
    /// Encodes at JPEG quality 60, overwrites images/id-face.jpg, and returns the same bytes as
    /// Base64.
    /// </summary>
    public string saveImage(int id, int face, Texture2D image)
    {
        // Encode texture into JPG
        byte[] bytes = image.EncodeToJPG(60);

        string filename = fbImage + id + "-" + face + ".jpg";
        FileStream fs = File.Open(filename, FileMode.Create);
        fs.Write(bytes, 0, bytes.Length);
        fs.Close();

        return(Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Decodes Base64 data into images/id-face.jpg and returns that path without its ".jpg"
    /// extension. Invalid Base64 makes Convert.FromBase64String throw before any file is touched.
    /// </summary>
    public string updateImage(int id, int face, string imageData)
    {
        int strlen = imageData.Length;
        string filename;
        FileStream fs;

        byte[] bytes = Convert.FromBase64String(imageData);

        filename = fbImage + id + "-" + face + ".jpg";
        fs = File.Open(filename, FileMode.Create);
        fs.Write(bytes, 0, bytes.Length);
        fs.Close();

        return (fbImage + id + "-" + face);
    }
    
    /// <summary>
    /// Removes both the JPEG and any ".xml" file with the same base name; either file may be
    /// missing.
    /// </summary>
    public void DeleteImage(int id, int face)
    {
        
        string filename;

        filename = fbImage + id + "-" + face;
        if (File.Exists(filename + ".jpg"))
        {
            File.Delete(filename + ".jpg");
        }

        if (File.Exists(filename + ".xml"))
        {
            File.Delete(filename + ".xml");
        }
    }

    public Sprite ImageOfYou;
}
