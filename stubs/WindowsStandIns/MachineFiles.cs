// Stand-in Windows machine: the plain files under %windir% that every stand-in reads and writes,
// one file a record ($windir/users/<name>, $windir/services/<name>), one Key=Value line a field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsStandIns
{
    internal static class MachineFiles
    {
        internal static string Folder(string kind)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", kind);
        }

        internal static IEnumerable<string> Names(string kind)
        {
            string folder = Folder(kind);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).Select(Path.GetFileName)
                : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Returns null when the record does not exist.
        /// </summary>
        internal static Dictionary<string, string> Read(string kind, string name)
        {
            string file = Path.Combine(Folder(kind), name);
            if (!File.Exists(file))
                return null;

            Dictionary<string, string> record = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split(new char[] { '=' }, 2);
                if (fields.Length == 2)
                    record[fields[0].Trim()] = fields[1].Trim();
            }
            return record;
        }

        internal static void Write(string kind, string name, Dictionary<string, string> record)
        {
            Directory.CreateDirectory(Folder(kind));
            File.WriteAllLines(Path.Combine(Folder(kind), name),
                record.Select(field => field.Key + "=" + field.Value));
        }
    }
}
