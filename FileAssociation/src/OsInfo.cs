/*
 * Builds a readable Windows name from Environment.OSVersion and uses the WMI Win32_OperatingSystem
 * caption to tell 8, 8.1 and 10 apart when the major version is 6. It also reads the first
 * available serial number from the WMI baseboard and disk-drive classes. DefaultProgramManager
 * checks the getOSInfo result by substring.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;

public static class OsInfo
{
    public  static string getOSInfo()
    {        

        // Takes the Caption of the first Win32_OperatingSystem instance.
        string os_name = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get().OfType<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault().ToString();
        var os = Environment.OSVersion;
        Version vs = os.Version;
        string operatingSystem = "";

        if (os.Platform == PlatformID.Win32Windows)
        {
           
            // The 9x family is told apart by minor version, and build 2222 marks 98 Second
            // Edition.
            switch (vs.Minor)
            {
                case 0: operatingSystem = "95"; break;
                case 10:
                    if (vs.Build == 2222) operatingSystem = "98SE";
                    else operatingSystem = "98";
                    break;
                case 90: operatingSystem = "Me"; break;
                default: break;
            }
        }
        else if (os.Platform == PlatformID.Win32NT)
        {
            switch (vs.Major)
            {
                
                case 3: operatingSystem = "NT 3.51"; break;
                case 4: operatingSystem = "NT 4.0"; break;
                case 5:
                    if (vs.Minor == 0) operatingSystem = "2000"; else operatingSystem = "XP"; break;
                // Major 6 means Vista for 6.0 and 7 for 6.1; higher minors are resolved from the
                // caption. The trailing space in "Windows 8 " keeps it from matching "Windows
                // 8.1". If no caption matches, the result stays empty.
                case 6:
                    if (vs.Minor == 0)
                        operatingSystem = "Vista";
                    else if (vs.Minor == 1)
                        operatingSystem = "7";
                    else if (os_name.Contains("Windows 8.1"))
                        operatingSystem = "8.1";
                    else if (os_name.Contains("Windows 8 "))
                        operatingSystem = "8";
                    else if (os_name.Contains("Microsoft Windows 10"))
                        operatingSystem = "10";

                    break;
                case 10: operatingSystem = "10"; break;
                default: break;
            }
        }
        // An empty result gets no prefix. For example, 6.1 with a service pack of "Service Pack 1"
        // becomes "Windows 7 Service Pack 1".
        if (operatingSystem != "")
        {
            operatingSystem = "Windows " + operatingSystem;
            if (os.ServicePack != "")
            {
                operatingSystem = operatingSystem + " " + os.ServicePack;
            }
        }
        return operatingSystem;
    }

    /// <summary>
    /// Returns the property from the first instance whose read succeeds. Instances whose read
    /// throws are skipped, and the method returns "" when none succeeds.
    /// </summary>
    private static String identifier(string wmiClass, string wmiProperty)
    {
        string result = "";
        ManagementClass mc = new ManagementClass(wmiClass);
        ManagementObjectCollection moc = mc.GetInstances();
        foreach (ManagementObject mo in moc)
            if (result == "")
            {
                try
                {
                    result = mo[wmiProperty].ToString();
                    break;
                }
                catch
                {
                }
            }
        mc.Dispose();
        moc.Dispose();
        return result;
    }
    public static string BaseBoardId()
    {        
        // Removes hyphens and spaces, so "AB-12 34" becomes "AB1234".
        return identifier("Win32_BaseBoard", "SerialNumber").Replace("-", "").Replace(" ", "").Trim();
    }

    public static string GetHddSerial()
    {
        return identifier("Win32_DiskDrive", "SerialNumber").Replace("-", "").Replace(" ", "").Trim();
    }
}
