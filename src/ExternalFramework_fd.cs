/*
 * Runs face recognition on a worker thread fed by camera frames from the main thread. initialize
 * must come first. StartProcessing is then called once per camera frame: it converts the pixels
 * into lastTextureFrame under frameLock, signals the worker through Synchronize, and starts the
 * thread on its first call. The worker recognizes the newest frame, stores faceResult, then waits
 * for the next Synchronize, so at most one recognition runs per main-thread frame. GetFaceData
 * returns whichever result finished last, and StopProcessing ends both the loop and any wait.
 */
using System;
using System.Threading;
using UnityEngine;
using Caltaro_fd;

public class ExternalFramework_fd
{
    volatile bool isProcessing = false;
    volatile bool isPaused = false;
    bool applicationQuit = false;
    volatile bool synchronized = false;
    volatile bool mainThreadInitialized = false;

    private Thread thread;

    private KFaceForUnityExample_fd KFaceForUnityExample;
    private Color32[] colorSet;
    private int camWidth, camHeight;

    private byte[] lastTextureFrame;
    private readonly object frameLock = new object();

    private FaceRecognitionResult faceResult;

    public KFaceForUnityExample_fd initialize()
    {
        KFaceForUnityExample = new KFaceForUnityExample_fd();
        KFaceForUnityExample.initialize();

        return KFaceForUnityExample;
    }

    /// <summary>
    /// Start processing everytime you refresh your camera
    /// </summary>
    /// <param name="width">camera width</param>
    /// <param name="height">camera height</param>
    /// <param name="colors">color array from the camera</param>
    public void StartProcessing(int width, int height, Color32[] colors)
    {
        lock (frameLock)
        {
            camWidth = width;
            camHeight = height;

            GetFaceData(colors);
        }

        // A thread is started only while none is running. After StopProcessing, the next call
        // starts a new one.
        if (!isProcessing)
        {
            thread = new Thread(Processing);

            isProcessing = true;

            thread.Start();
        }
    }


    public FaceRecognitionResult colorFrame(bool isVertFlipped=false, bool isHorzFlipped = false)
    {
        byte[] frame;
        int width, height;
        // Frame reference and size are read together under the lock, so recognition, which runs
        // outside it, gets a matching width and height.
        lock (frameLock)
        {
            frame = lastTextureFrame;
            width = camWidth;
            height = camHeight;
        }
        return KFaceForUnityExample.color32Frame(ref frame, width, height, isVertFlipped, isHorzFlipped);
    }

    /// <summary>
    /// The function, run on the other thread. Gets face detection results and syncronize it 
    /// </summary>
    private void Processing()
    {
        Debug.Log("THREAD IS STARTED!!!");

        while (isProcessing)
        {
            if (KFaceForUnityExample.isInitialized)
            {
                // When paused, or before the first frame arrives, no recognition runs, but the
                // handshake below still does.
                if (!isPaused && isProcessing && lastTextureFrame != null)
                {
                    faceResult = colorFrame(GlobalVars.Instance.isCaptureNeedVertFlip);
                }
                if (isProcessing)
                {
                    ThreadSafety();
                }
            }
            else
            {
                if (isProcessing)
                {
                    Thread.Sleep(4);
                }
            }
        }

        Debug.Log("THREAD IS ENDED!!!");
    }

    private void ThreadSafety()
    {
        synchronized = false;
        // Waits only once the main thread has called Synchronize at least once; before that the
        // worker loops without waiting. Setting isProcessing to false also releases it.
        while(!synchronized && mainThreadInitialized && isProcessing)
        {
            Thread.Sleep(4);
        }
    }

    public void Synchronize()
    {
        synchronized = true;
        if(!mainThreadInitialized)
        {
            mainThreadInitialized = true;
        }
    }

    public bool GetSyncronize()
    {
        return synchronized;
    }

    public string ConvertScreenToBase64JPG()
    {
        string encodedText = "";
        // Uses the last colors passed to GetFaceData at camWidth x camHeight, encoded as JPG at
        // quality 13; an empty array gives an empty string. Texture2D is a Unity object, so this
        // belongs on the main thread.
        if (colorSet.Length > 0)
        {
            Texture2D tex2D = new Texture2D(camWidth, camHeight, TextureFormat.RGBA32, false);
            tex2D.SetPixels32(colorSet);
            tex2D.Apply(false);

            encodedText = System.Convert.ToBase64String(tex2D.EncodeToJPG(13));
            UnityEngine.Object.Destroy(tex2D);
        }
        return encodedText;
    }

    /// <summary>
    /// Get face detection results from the function, run on the other thread
    /// </summary>
    /// <param name="colors">color array from the camera</param>
    /// <returns></returns>
    public FaceRecognitionResult GetFaceData(Color32[] colors)
    {
        lock (frameLock)
        {
            colorSet = colors;
            // When called from StartProcessing, frameLock is already held here. The lock is
            // reentrant for the same thread, so this does not block.
            KFaceForUnityExample.ConvTexture(ref lastTextureFrame, ref colorSet);
        }
        Synchronize();
        return faceResult;
    }

    public bool SearchThePerson(int index, FaceRecognitionResult frrTex)
    {
        return KFaceForUnityExample.SearchThePerson(index, frrTex);
    }

    public void JPGToXML(string filename, int index, bool isVertFlipped = false, bool isHorzFlipped=false)
    {
        KFaceForUnityExample.JPGToXML(filename, index, isVertFlipped, isHorzFlipped);
    }

    public void LoadFaceLibrary()
    {
        KFaceForUnityExample.LoadFaceLibrary();
    }


    /// <summary>
    /// Stop processing
    /// </summary>
    public void StopProcessing()
    {
        
        isProcessing = false;
    }
    /// <summary>
    /// Pause thread
    /// </summary>
    /// <param name="status">pass true to pause, or false</param>
    public void SetPauseStatus(bool status)
    {
        isPaused = status;
    }
}
