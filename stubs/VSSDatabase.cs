// Stand-in for Visual SourceSafe's automation interop: SourceSafe's COM server can't be had here.
// The database is a plain folder (srcsafe.ini, history.txt, data/), described in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Microsoft.VisualStudio.SourceSafe.Interop
{
    /// <summary>
    /// Reads history.txt on Open; every folder part of a file's spec is a project.
    /// </summary>
    public class VSSDatabase
    {
        internal string Folder;
        internal List<VSSVersion> History = new List<VSSVersion>();

        /// <summary>
        /// No password check: sign-in is not rebuilt.
        /// </summary>
        public void Open(string iniPath, string user, string password)
        {
            if (!File.Exists(iniPath))
            {
                throw new FileNotFoundException("srcsafe.ini not found", iniPath);
            }
            Folder = Path.GetDirectoryName(iniPath);

            // spec, version, date, user, comment, label, label comment
            string historyPath = Path.Combine(Folder, "history.txt");
            string[] lines = File.Exists(historyPath) ? File.ReadAllLines(historyPath) : new string[0];
            foreach (string line in lines)
            {
                string[] fields = line.Split('\t');
                History.Add(new VSSVersion
                {
                    Spec = fields[0],
                    VersionNumber = int.Parse(fields[1]),
                    Date = DateTime.ParseExact(fields[2], "yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture),
                    Username = fields[3],
                    Comment = fields[4],
                    Label = fields[5],
                    LabelComment = fields[6]
                });
            }
        }

        /// <summary>
        /// The item for a spec; "$/" is the root, and a spec that the database does not hold throws.
        /// </summary>
        public IVSSItem this[string spec, bool deleted]
        {
            get
            {
                string name = spec.TrimEnd('/');
                if (History.Exists(x => x.Spec == name))
                {
                    return new VSSItem(this, name, 1, 0);
                }
                if (name == "$" || History.Exists(x => x.Spec.StartsWith(name + "/")))
                {
                    return new VSSItem(this, name == "$" ? "$/" : name, 0, 0);
                }
                throw new ArgumentException("not in the database: " + spec);
            }
        }
    }
}
