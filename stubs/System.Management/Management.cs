// Stand-in for WMI (System.Management), with only what WarrantyObjectChecker calls. The instance of
// a class is the registry key HKLM\SOFTWARE\WMI\<class name>, its values the instance's properties;
// with no key the class has no instance.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        internal readonly string QueryText;

        public ObjectQuery(string query)
        {
            QueryText = query;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(query.QueryText) { }

        /// <summary>
        /// The instances of the class named after FROM in the query.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            string className = Regex.Match(query, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            List<ManagementObject> instances = new List<ManagementObject>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WMI\" + className))
            {
                if (key != null)
                    instances.Add(new ManagementObject(key));
            }
            return new ManagementObjectCollection(instances);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection
    {
        readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(RegistryKey key)
        {
            foreach (string name in key.GetValueNames())
                properties[name] = key.GetValue(name);
        }

        /// <summary>
        /// The property's value, or null when the instance has no such property.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                object value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
