/*
 * Static helpers that probe the runtime environment. One appends the streaming assets folder to
 * the process PATH, one checks for a libpng library of a minimum version, and one looks for AVX in
 * a CPU feature sysctl string. The libpng check loads its library through DllImport, so a missing
 * library raises DllNotFoundException, which it turns into false.
 */
using System.Runtime.InteropServices;
using System;

using UnityEngine;
using UnityEngine.UI;
using Ricimi;

public class SystemChecks : MonoBehaviour
{
    // Declare Global Variables
    private const int GWL_STYLE = -16;
    private const int WS_MAXIMIZEBOX = 65536;
    private const int WS_MINIMIZEBOX = 131072;

    [DllImport("libc", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int sysctlbyname([MarshalAs(UnmanagedType.LPStr)] string property, byte[] output, ref long oldLen, IntPtr newp, uint newlen);
    
	[DllImport("/usr/local/lib/libpng", CallingConvention = CallingConvention.Cdecl)]
    internal static extern uint png_access_version_number();
    
    public static void MyPluginDlls()
    {
        string libDir = System.Environment.GetEnvironmentVariable("PATH", System.EnvironmentVariableTarget.Process);
        string appDir = Application.streamingAssetsPath; //SET DLL PATH TO DEFAULT

        Debug.Log("CURR DIR ---" + libDir);
        Debug.Log("DLL DIR --- " + appDir);

        // Contains is a substring test, so the folder is appended once per process, after the
        // existing entries.
        if (true != libDir.Contains(appDir))
            System.Environment.SetEnvironmentVariable("PATH", libDir + System.IO.Path.PathSeparator + appDir, System.EnvironmentVariableTarget.Process);
    }

    public static void DisableMinimize()
    {
    }

    public static bool HasLibpng()
    {
        bool has = true;
		uint version;
		try
		{
			version = png_access_version_number();
		}
		catch (DllNotFoundException)
		{
			return false;
		}
		Debug.Log("VERSION NUMBER ---- " + version);
		// Versions below 10636 count as too old; the number is logged either way.
		if (version < 10636)
		{
			// TOO OLD
			has = false;
		}
		return has;
    }

    public static bool HasAvxSupport()
    {
        string property = "machdep.cpu.features";
        long property_value_length = 0;
        bool hasAVX = false;

        // The first call passes a null buffer and only reports the needed length into
        // property_value_length. The second call fills a buffer 16 bytes longer. If the first call
        // fails, the result stays false.
        if (sysctlbyname(property, null, ref property_value_length, IntPtr.Zero, 0) != 0)
        {
            Debug.Log("WE HAVE AN ERROR");
        }
        else
        {
            byte[] property_value = new byte[property_value_length + 16];
            if (sysctlbyname(property, property_value, ref property_value_length, IntPtr.Zero, 0) == 0)
            {
                string str = System.Text.Encoding.UTF8.GetString(property_value);
                // The decoded text is searched for the substring in upper case or in lower case.
                if (str.Contains("AVX") || str.Contains("avx"))
                {
                    hasAVX = true;
                }
                else
                {
                    hasAVX = false;
                }
            }
        }

        return hasAVX;
    }
}
