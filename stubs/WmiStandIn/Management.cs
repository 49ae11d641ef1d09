// Stand-in for Windows' WMI (System.Management with Win32_Share), which can't be had off Windows.
// Only the members that NetworkShareUtils calls. It keeps the machine's table of shares for the
// process's lifetime: Win32_Share's "Create" adds a share, "select * from win32_share" lists them,
// "delete" on a listed share removes it. Other classes (Win32_Trustee, Win32_Ace, ...) only hold values.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath(string Path)
        {
            // The whole path is kept as the class name, whereas System.Management parses a path
            // that has a namespace before the colon and gives only the class part.
            ClassName = Path;
        }

        public string ClassName { get; private set; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _Values;

        internal PropertyDataCollection(Dictionary<string, object> Values)
        {
            _Values = Values;
        }

        public PropertyData this[string PropertyName]
        {
            get
            {
                object value;
                if (!_Values.TryGetValue(PropertyName, out value))
                    throw new ArgumentException("Not found: " + PropertyName);
                return new PropertyData { Value = value };
            }
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> _Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string PropertyName]
        {
            get { return Properties[PropertyName].Value; }
            set { _Values[PropertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(_Values); }
        }

        internal static ManagementBaseObject Result(uint ReturnValue)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = ReturnValue;
            return result;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        //the shares of this machine, by name
        internal static readonly Dictionary<string, ManagementObject> _Shares = new Dictionary<string, ManagementObject>(StringComparer.OrdinalIgnoreCase);

        public virtual ManagementBaseObject InvokeMethod(string MethodName, ManagementBaseObject InParameters, InvokeMethodOptions Options)
        {
            if (!string.Equals(MethodName, "delete", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Method " + MethodName);
            lock (_Shares)
            {
                //25: the share is not there
                return Result(_Shares.Remove((string)this["Name"]) ? 0u : 25u);
            }
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly string _ClassName;

        public ManagementClass(ManagementPath Path, ObjectGetOptions Options)
            : this(Path.ClassName)
        {
        }

        public ManagementClass(string Path)
        {
            _ClassName = Path;
        }

        private bool IsShareClass
        {
            get { return string.Equals(_ClassName, "Win32_Share", StringComparison.OrdinalIgnoreCase); }
        }

        public ManagementBaseObject GetMethodParameters(string MethodName)
        {
            if (!IsShareClass || MethodName != "Create")
                throw new NotSupportedException(_ClassName + "." + MethodName);
            return new ManagementBaseObject();
        }

        public override ManagementBaseObject InvokeMethod(string MethodName, ManagementBaseObject InParameters, InvokeMethodOptions Options)
        {
            if (!IsShareClass || MethodName != "Create")
                throw new NotSupportedException(_ClassName + "." + MethodName);
            string name = (string)InParameters["Name"];
            string path = (string)InParameters["Path"];
            lock (_Shares)
            {
                //as Windows answers: 22 duplicate share, 24 unknown device or directory
                if (_Shares.ContainsKey(name))
                    return Result(22);
                if (!Directory.Exists(path))
                    return Result(24);
                ManagementObject share = new ManagementObject();
                share["Name"] = name;
                share["Path"] = path;
                share["Type"] = Convert.ToUInt32(InParameters["Type"]);
                share["Description"] = InParameters["Description"];
                _Shares.Add(name, share);
                return Result(0);
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _Query;

        public ManagementObjectSearcher(string QueryString)
        {
            _Query = QueryString;
        }

        public IEnumerable<ManagementObject> Get()
        {
            // Only this one query text is accepted, and the result is a copied list rather than a
            // ManagementObjectCollection; System.Management runs any WQL query.
            if (!string.Equals(_Query.Trim(), "select * from win32_share", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(_Query);
            lock (ManagementObject._Shares)
            {
                return ManagementObject._Shares.Values.ToList();
            }
        }
    }
}
