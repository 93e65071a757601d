// Stand-in for WMI and the firmware's method: InvokeMethod returns an object whose "Data" is an
// object whose "bytes" are the content of <methodName>.bin in the working directory.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
            set { properties[propertyName] = value; }
        }

        public object GetPropertyValue(string propertyName)
        {
            return this[propertyName];
        }
    }

    public class ManagementObject
    {
        public ManagementObject(string scopeString, string pathString, object options)
        {
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            ManagementBaseObject data = new ManagementBaseObject();
            data["bytes"] = File.ReadAllBytes(methodName + ".bin");
            ManagementBaseObject result = new ManagementBaseObject();
            result["Data"] = data;
            return result;
        }
    }
}
