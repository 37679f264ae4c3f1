// Stand-in for System.DirectoryServices: the WinNT computer container of the stand-in Windows
// machine. Its children are the users ($windir/users/<name>: UserFlags, ObjectSid, Groups) and
// the services ($windir/services/<name>: DisplayName, Path, ServiceAccountName).
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

using WindowsStandIns;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        readonly Dictionary<string, string> m_record;

        /// <summary>
        /// Only the computer container "WinNT://&lt;this machine&gt;,computer" is stood in.
        /// </summary>
        public DirectoryEntry(string path)
        {
            // The real DirectoryEntry constructor accepts any path and binds only when the entry
            // is first used. This stub throws NotSupportedException at once for every path except
            // this computer's WinNT container.
            if (path != "WinNT://" + Environment.MachineName + ",computer")
                throw new NotSupportedException("The stand-in knows only this computer's WinNT container, not " + path + ".");
            Name = Environment.MachineName;
            SchemaClassName = "Computer";
            Properties = new PropertyCollection();
        }

        /// <summary>
        /// Wraps one of the objects that Invoke returns.
        /// </summary>
        public DirectoryEntry(object adsObject)
        {
            // The real constructor wraps a native ADSI object, but this stub accepts only a
            // DirectoryEntry, and any other object fails the cast with InvalidCastException.
            DirectoryEntry entry = (DirectoryEntry)adsObject;
            Name = entry.Name;
            SchemaClassName = entry.SchemaClassName;
            Properties = entry.Properties;
        }

        DirectoryEntry(string name, string schemaClassName, Dictionary<string, string> record)
        {
            Name = name;
            SchemaClassName = schemaClassName;
            m_record = record;
            Properties = new PropertyCollection();
            foreach (KeyValuePair<string, string> field in record)
            {
                if (field.Key == "UserFlags")
                    Properties.Add(field.Key, int.Parse(field.Value));
                else if (field.Key == "ObjectSid")
                    Properties.Add(field.Key, SidBytes(field.Value));
                else if (field.Key != "Groups")
                    Properties.Add(field.Key, field.Value);
            }
            if (schemaClassName == "Service")
                Properties.Add("Name", name);
        }

        public string Name { get; private set; }

        public string SchemaClassName { get; private set; }

        public PropertyCollection Properties { get; private set; }

        public IEnumerable<DirectoryEntry> Children
        {
            get
            {
                if (SchemaClassName != "Computer")
                    return Enumerable.Empty<DirectoryEntry>();
                return MachineFiles.Names("users")
                    .Select(name => new DirectoryEntry(name, "User", MachineFiles.Read("users", name)))
                    .Concat(MachineFiles.Names("services")
                    .Select(name => new DirectoryEntry(name, "Service", MachineFiles.Read("services", name))))
                    .ToList();
            }
        }

        /// <summary>
        /// Only a user's "Groups" is stood in: one object for each SID of its Groups line.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "Groups" || SchemaClassName != "User")
                throw new NotSupportedException("The stand-in cannot invoke " + methodName + " on " + SchemaClassName + ".");

            string groups;
            if (!m_record.TryGetValue("Groups", out groups))
                return new object[0];
            return groups.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(sid => (object)new DirectoryEntry(sid.Trim(), "Group",
                    new Dictionary<string, string> { { "ObjectSid", sid.Trim() } }))
                .ToArray();
        }

        public void Dispose()
        {
        }

        static byte[] SidBytes(string sid)
        {
            SecurityIdentifier identifier = new SecurityIdentifier(sid);
            byte[] bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            return bytes;
        }
    }

    public class PropertyCollection
    {
        readonly Dictionary<string, PropertyValueCollection> m_properties =
            new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string propertyName, object value)
        {
            m_properties[propertyName] = new PropertyValueCollection(value);
        }

        public bool Contains(string propertyName)
        {
            return m_properties.ContainsKey(propertyName);
        }

        public PropertyValueCollection this[string propertyName]
        {
            // A name that was never added throws KeyNotFoundException here, whereas the real
            // indexer returns an empty PropertyValueCollection.
            get { return m_properties[propertyName]; }
        }
    }

    /// <summary>
    /// Every property of the stand-in machine holds one value.
    /// </summary>
    public class PropertyValueCollection
    {
        internal PropertyValueCollection(object value)
        {
            Value = value;
        }

        public int Count
        {
            get { return 1; }
        }

        public object Value { get; private set; }
    }
}
