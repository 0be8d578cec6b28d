/*
 * Runs the converters end to end. Each test builds a SourceSafe folder database with VssFolder,
 * runs Vss2Svn or Vss2Hg through Migrate into an svn working copy or an hg folder, then checks the
 * result by parsing svn or hg command output. Migrate sets the paths and subscribes to messages
 * before DoMigrate, so the last message collected is the converter's final status. Other tests
 * check GetProjects against the same kind of database and a save-then-load round trip of Setting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VSS2VCS.Tests
{
    public class ConvertTests
    {
        /// <summary>
        /// Joins the converter as MainWindow.Button_Click does and returns its messages.
        /// </summary>
        static List<string> Migrate(vssConvert migrator, string vss, string project, string output)
        {
            var messages = new List<string>();
            // Subscribed before DoMigrate so every status line is captured, including the final
            // completion or stop message that the tests read with Last().
            migrator.StringMessage += (s, e) => messages.Add(((StringMessageEventArgs)e).Message);
            migrator.WorkingDirectory = output;
            migrator.VssRepositoryPath = vss;
            migrator.TargetProject = project;
            // When the output folder fails initCheck, initDirectory must succeed, so a setup
            // problem fails the test here instead of inside the migration.
            if (!migrator.initCheck(migrator.WorkingDirectory))
            {
                Assert.True(migrator.initDirectory(migrator.WorkingDirectory));
            }
            migrator.DoMigrate("admin", "");
            return messages;
        }

        static string SvnWorkingCopy(VssFolder vss)
        {
            string repo = Path.Combine(vss.Root, "repo");
            string wc = Path.Combine(vss.Root, "wc");
            // The checkout path serves both as the converter's WorkingDirectory and as the folder
            // later svn commands run in.
            VssFolder.Run("svnadmin", "create " + repo, vss.Root);
            VssFolder.Run("svn", "checkout file://" + repo + " " + wc, vss.Root);
            return wc;
        }

        [Fact]
        public void SvnCommitsEachRunOfChangesInDateOrder()
        {
            // Alice's three changes form one commit and bob's forms a second. The proj.vssscc
            // binding file is expected to be skipped and never reach the repository.
            var vss = new VssFolder()
                .Add("$/proj/a.txt", 1, "2020/01/01 10:00", "alice", "first", "a1")
                .Add("$/proj/sub/b.txt", 1, "2020/01/01 10:01", "alice", "first", "b1")
                .Add("$/proj/proj.vssscc", 1, "2020/01/01 10:02", "alice", "first", "scc")
                .Add("$/proj/a.txt", 2, "2020/01/02 09:00", "bob", "second", "a2");
            string wc = SvnWorkingCopy(vss);
            var migrator = new Vss2Svn();
            var progress = new List<ProgressMessageEventArgs>();
            migrator.ProgressMessage += (s, e) => progress.Add((ProgressMessageEventArgs)e);

            List<string> messages = Migrate(migrator, vss.Vss, "$/proj", wc);

            Assert.Equal("変換完了", messages.Last());
            // The range 1:HEAD lists the oldest revision first, so the expected authors follow the
            // history's date order.
            XDocument log = XDocument.Parse(VssFolder.Run("svn", "log --xml -r 1:HEAD file://" + Path.Combine(vss.Root, "repo"), wc));
            Assert.Equal(new[] { "alice:first", "bob:second" },
                log.Descendants("logentry").Select(x => x.Element("author").Value + ":" + x.Element("msg").Value));
            string files = VssFolder.Run("svn", "list -R file://" + Path.Combine(vss.Root, "repo"), wc);
            // Paths are relative to the repository root, and folders carry a trailing slash. There
            // is no proj.vssscc entry because binding files are left out.
            Assert.Equal(new[] { "a.txt", "sub/", "sub/b.txt" }, files.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal("a2", File.ReadAllText(Path.Combine(wc, "a.txt")));

            // done before total, then N / N at 100 percent
            Assert.Equal(new[] { "0 / 4", "1 / 4", "2 / 4", "3 / 4", "4 / 4" }, progress.Select(x => x.Message));
            Assert.Equal(100, progress.Last().Percentage);
        }

        [Fact]
        public void HgCommitsEachRunAndTagsTheChangeBeforeALabel()
        {
            // Version 3 of a.txt carries only the label REL1. The binding file at 07:00 falls
            // between bob's change and alice's third change.
            var vss = new VssFolder()
                .Add("$/proj/a.txt", 1, "2020/01/01 10:00", "alice", "first", "a1")
                .Add("$/proj/b.txt", 1, "2020/01/01 10:05", "alice", "first", "b1")
                .Add("$/proj/a.txt", 2, "2020/01/02 09:00", "bob", "say \"hi\"", "a2")
                .Add("$/proj/a.txt", 3, "2020/01/02 09:30", "bob", "", null, "REL1", "release")
                // a skipped binding file that starts the next group must not commit bob's change twice
                .Add("$/proj/proj.vssscc", 1, "2020/01/03 07:00", "alice", "third", "scc")
                .Add("$/proj/b.txt", 2, "2020/01/03 08:00", "alice", "third", "b2");
            string output = Path.Combine(vss.Root, "hg");

            List<string> messages = Migrate(new Vss2Hg(), vss.Vss, "$/proj", output);

            Assert.Equal("変換完了", messages.Last());
            string log = VssFolder.Run("hg", "log -r 0:2 --template \"{author}|{desc}|{date|isodate}\\n\"", output);
            // The isodate text ends with a space and a zone offset. Cutting at the last space
            // drops the offset before the comparison.
            Assert.Equal(new[] { "alice|first|2020-01-01 00:00", "bob|say \"hi\"|2020-01-02 00:00", "alice|third|2020-01-03 00:00" },
                log.Split('\n').Where(x => x != "").Select(x => x.Substring(0, x.LastIndexOf(' '))));
            // The label tags rev 1, which is bob's change before the labelled version, and no
            // extra commit is made for it.
            Assert.Equal("1", VssFolder.Run("hg", "log -r REL1 --template {rev}", output));
            string files = VssFolder.Run("hg", "files -r 2", output);
            // Rev 2 also holds the .hgignore the converter writes, alongside both files.
            Assert.Equal(new[] { ".hgignore", "a.txt", "b.txt" }, files.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void EmptyProjectPathConvertsIntoTheOutputFolder()
        {
            var vss = new VssFolder().Add("$/proj/a.txt", 1, "2020/01/01 10:00", "alice", "first", "a1");
            string output = Path.Combine(vss.Root, "hg");

            // With an empty project path the whole database is converted, so $/proj/a.txt lands
            // under output/proj.
            Migrate(new Vss2Hg(), vss.Vss, "", output);

            Assert.Equal("a1", File.ReadAllText(Path.Combine(output, "proj", "a.txt")));
        }

        [Fact]
        public void DoMigrateStopsWithItsMessage()
        {
            var vss = new VssFolder();
            string wc = SvnWorkingCopy(vss);

            // An empty repository path stops the run before any connection is tried.
            Assert.Equal("VSSリポジトリフォルダが指定されていません 処理を停止します", Migrate(new Vss2Svn(), "", "$/proj", wc).Last());
            // vss.Root is a folder, and File.Exists returns false for a folder, so Open throws and
            // the converter reports a failed connection.
            Assert.StartsWith("VSS接続 失敗:", Migrate(new Vss2Svn(), vss.Root, "$/proj", wc).Last());
        }

        [Fact]
        public void GetProjectsListsTheTargetAndItsChildren()
        {
            var vss = new VssFolder()
                .Add("$/proj/a.txt", 1, "2020/01/01 10:00", "alice", "first", "a1")
                .Add("$/proj/sub/deep/b.txt", 1, "2020/01/01 10:00", "alice", "first", "b1")
                .Add("$/other/c.txt", 1, "2020/01/01 10:00", "alice", "first", "c1");
            var migrator = new vssConvert { VssRepositoryPath = vss.Vss, TargetProject = "$/proj", WorkingDirectory = vss.Root };

            // The target comes first, then its direct children in ordinal order. The nested deep
            // folder and the other project are absent.
            Assert.Equal(new[] { "$/proj", "$/proj/a.txt", "$/proj/sub" }, migrator.GetProjects("admin", ""));
            migrator.VssRepositoryPath = vss.Root;
            // The same failed Open produces an empty list instead of an exception.
            Assert.Empty(migrator.GetProjects("admin", ""));
        }

        [Fact]
        public void LoadSettingReadsWhatSaveSettingWrote()
        {
            var saved = new Setting();
            saved.RepositoryHistory.AddRange(new[] { @"C:\vss", @"C:\vss2" });
            saved.OutputHistory.Add(@"C:\out");
            Assert.True(saved.SaveSetting(saved));

            var loaded = new Setting();
            Assert.True(loaded.LoadSetting(ref loaded));

            // The comparison is sequence equality, so the history entries must come back in the
            // order they were saved.
            Assert.Equal(saved.RepositoryHistory, loaded.RepositoryHistory);
            Assert.Equal(saved.OutputHistory, loaded.OutputHistory);
        }
    }
}
