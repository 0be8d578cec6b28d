/*
 * Builds a throwaway SourceSafe-style database under a unique temp folder and runs outside
 * programs for tests. The constructor creates the vss folder, its data folder and an empty
 * srcsafe.ini; Add appends history lines and data files and returns this so calls chain; Run
 * asserts a zero exit code and returns standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// DB holds one static connection and DoMigrate sets the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VSS2VCS.Tests
{
    /// <summary>
    /// Builds a stand-in SourceSafe database folder (srcsafe.ini, history.txt, data/) in a temp folder.
    /// </summary>
    public class VssFolder
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vss2vcs-" + Guid.NewGuid().ToString("N"));
        public readonly string Vss;

        public VssFolder()
        {
            Vss = Path.Combine(Root, "vss");
            Directory.CreateDirectory(Path.Combine(Vss, "data"));
            File.WriteAllText(Path.Combine(Vss, "srcsafe.ini"), "");
        }

        /// <summary>
        /// One history line; a null content makes a label line.
        /// </summary>
        public VssFolder Add(string spec, int version, string date, string user, string comment, string content, string label = "", string labelcomment = "")
        {
            // The date must read as yyyy/MM/dd HH:mm, or Open's exact parse throws.
            File.AppendAllText(Path.Combine(Vss, "history.txt"),
                string.Join("\t", spec, version, date, user, comment, label, labelcomment) + "\n");
            if (content != null)
            {
                // For example, spec $/a/b.txt at version 2 becomes data/a/b.txt;2, the path Get
                // reads.
                string data = Path.Combine(Vss, "data", spec.Substring(2) + ";" + version);
                Directory.CreateDirectory(Path.GetDirectoryName(data));
                File.WriteAllText(data, content);
            }
            return this;
        }

        public static string Run(string program, string args, string dir)
        {
            var info = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = dir
            };
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe can't stall the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }
    }
}
