// Stand-in for WMI (System.Management), the Windows host's management service, which Mono
// does not implement. It holds only what OsInfo calls and answers from this machine, read below
// the folder that the WMI_ROOT environment variable names (default "/"):
//   Win32_OperatingSystem.Caption  PRETTY_NAME of etc/os-release
//   Win32_BaseBoard.SerialNumber   sys/class/dmi/id/board_serial
//   Win32_DiskDrive.SerialNumber   sys/block/*/device/serial, one instance per drive
// A class whose file is missing has no instance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(string name, object value)
        {
            properties = new Dictionary<string, object> { { name, value } };
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            // A property name that is not set gives null in this stub, unlike System.Management,
            // where asking for an unknown property throws a ManagementException.
            return properties.TryGetValue(propertyName, out value) ? value : null;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(string className)
        {
            string root = Environment.GetEnvironmentVariable("WMI_ROOT") ?? "/";
            instances = new List<ManagementObject>();

            if (className == "Win32_OperatingSystem")
            {
                string release = Path.Combine(root, "etc/os-release");
                if (File.Exists(release))
                {
                    string line = File.ReadAllLines(release).FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                    if (line != null)
                        instances.Add(new ManagementObject("Caption", line.Substring("PRETTY_NAME=".Length).Trim('"')));
                }
            }
            else if (className == "Win32_BaseBoard")
            {
                AddSerial(Path.Combine(root, "sys/class/dmi/id/board_serial"));
            }
            else if (className == "Win32_DiskDrive")
            {
                string block = Path.Combine(root, "sys/block");
                if (Directory.Exists(block))
                    foreach (string drive in Directory.GetDirectories(block).OrderBy(d => d))
                        AddSerial(Path.Combine(drive, "device/serial"));
            }
        }

        private void AddSerial(string file)
        {
            if (File.Exists(file))
                instances.Add(new ManagementObject("SerialNumber", File.ReadAllText(file).TrimEnd('\n')));
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string path)
        {
            className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(className);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string className;

        // Only the "SELECT * FROM <class>" form that OsInfo sends is understood.
        public ManagementObjectSearcher(string queryString)
        {
            className = queryString.Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(className);
        }
    }
}
