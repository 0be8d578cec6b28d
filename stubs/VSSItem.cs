// Stand-in for Visual SourceSafe's automation interop: SourceSafe's COM server can't be had here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.VisualStudio.SourceSafe.Interop
{
    public interface IVSSItem
    {
        /// <summary>
        /// 0 for a project, 1 for a file.
        /// </summary>
        int Type { get; }
        string Spec { get; }
        IVSSItems get_Items(bool IncludeDeleted);
        VSSVersionsByFlags Versions { get; }
        IVSSItem get_Version(int Version);
        void Get(ref string Local, int iFlags);
    }

    public interface IVSSItems : IEnumerable
    {
    }

    public interface IVSSVersions : IEnumerable
    {
    }

    public interface IVSSVersion
    {
        DateTime Date { get; }
        int VersionNumber { get; }
        string Username { get; }
        string Comment { get; }
        string Label { get; }
        string LabelComment { get; }
    }

    /// <summary>
    /// Versions[flags], as the interop's indexed property reads; the flags are not used.
    /// </summary>
    public class VSSVersionsByFlags
    {
        readonly VSSItem item;

        internal VSSVersionsByFlags(VSSItem initem)
        {
            item = initem;
        }

        public IVSSVersions this[int iFlags]
        {
            get { return new VSSCollection(item.db.History.Where(x => x.Spec == item.Spec).ToList()); }
        }
    }

    class VSSItem : IVSSItem
    {
        internal readonly VSSDatabase db;
        readonly int version;

        public int Type { get; private set; }
        public string Spec { get; private set; }

        internal VSSItem(VSSDatabase indb, string spec, int type, int versionNumber)
        {
            db = indb;
            Spec = spec;
            Type = type;
            version = versionNumber;
        }

        /// <summary>
        /// The direct children: the next part of every spec below this project.
        /// </summary>
        public IVSSItems get_Items(bool IncludeDeleted)
        {
            string prefix = Spec.TrimEnd('/') + "/";
            List<IVSSItem> children = db.History.Select(x => x.Spec)
                .Where(x => x.StartsWith(prefix))
                .Select(x => prefix + x.Substring(prefix.Length).Split('/')[0])
                .Distinct()
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => db[x, false])
                .ToList();
            return new VSSCollection(children);
        }

        public VSSVersionsByFlags Versions
        {
            get { return new VSSVersionsByFlags(this); }
        }

        public IVSSItem get_Version(int Version)
        {
            return new VSSItem(db, Spec, Type, Version);
        }

        /// <summary>
        /// Writes this version's content to Local, replacing a file that is there, and like
        /// SourceSafe leaves it read-only.
        /// </summary>
        public void Get(ref string Local, int iFlags)
        {
            string source = Path.Combine(db.Folder, "data", Spec.Substring(2) + ";" + version);
            if (File.Exists(Local))
            {
                File.SetAttributes(Local, FileAttributes.Normal);
            }
            // Written anew rather than copied, so the file's time is now and a change of the same
            // size is still seen by hg and svn.
            File.WriteAllBytes(Local, File.ReadAllBytes(source));
            File.SetAttributes(Local, FileAttributes.ReadOnly);
        }
    }

    class VSSVersion : IVSSVersion
    {
        internal string Spec;
        public DateTime Date { get; set; }
        public int VersionNumber { get; set; }
        public string Username { get; set; }
        public string Comment { get; set; }
        public string Label { get; set; }
        public string LabelComment { get; set; }
    }

    class VSSCollection : IVSSItems, IVSSVersions
    {
        readonly IEnumerable list;

        internal VSSCollection(IEnumerable inlist)
        {
            list = inlist;
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }
}
