/*
 * Migrates Visual SourceSafe history into a Mercurial or Subversion working directory by replaying
 * file versions as commits through the hg or svn command line. DoMigrate checks the paths, hands
 * them to a VssHistory, loads and builds the history, switches the process's current directory and
 * calls import. import walks the history rows, fetches each file version into the working
 * directory, groups consecutive versions sharing date, user and comment into one commit, and tags
 * labels once all commits exist. The subclasses supply Commit, AddLabel and doCmd; the base
 * versions return empty results.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.SourceSafe.Interop;
using System.IO;
using System.Data;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;
using System.Linq;
using debuglog;
using log4net;

namespace VSS2VCS
{
    public class vssConvert
    {
        /// <summary>
        /// Logger
        /// </summary>
        static readonly ILog logger = LogPool.GetLogger("vssConvert");
        public event EventHandler ProgressMessage;
        public event EventHandler StringMessage;
        /// <summary>
        /// Holds the repository state shared by DoMigrate, GetProjects and import; it is created
        /// once per instance.
        /// </summary>
        protected VssHistory history;

        public string VssRepositoryPath { get; set; }
        public string TargetProject { get; set; }
        public string WorkingDirectory { get; set; }

        public vssConvert()
        {
            history = new VssHistory();
            // Empty handlers give each event a subscriber, so the events are raised below without
            // null checks.
            ProgressMessage += delegate(object s, EventArgs e) { };
            StringMessage += delegate(object s, EventArgs e) { };
        }

        /// <summary>
        /// An empty VssRepositoryPath or WorkingDirectory stops before history is opened; an empty
        /// TargetProject becomes the root $/ and stays in the property. Only the empty string is
        /// tested, so null passes on to history.
        /// </summary>
        public void DoMigrate(string instr_VSSID,string instr_VSSPW)
        {
            StringMessage(this, new StringMessageEventArgs("変換開始"));

            if (VssRepositoryPath == "")
            {
                StringMessage(this, new StringMessageEventArgs("VSSリポジトリフォルダが指定されていません 処理を停止します"));
                return;
            }

            if (TargetProject == "")
            {
                StringMessage(this, new StringMessageEventArgs("VSSプロジェクトパスが指定されていません $/として処理を続行します"));
                TargetProject = @"$/";
            }

            if (WorkingDirectory == "")
            {
                StringMessage(this, new StringMessageEventArgs("変換出力先が指定されていません 処理を停止します"));
                return;
            }

            history.VssRepositoryPath = VssRepositoryPath;
            history.TargetProject = TargetProject;
            history.WorkingDirectory = WorkingDirectory;
            // Messages raised by history are re-raised from this object, so subscribers need to
            // listen only here.
            history.StringMessage += delegate(object s, EventArgs e) { StringMessage(this, e); };

            // When init reports failure the method returns without loading anything and without
            // calling Dispose.
            if (!history.init(instr_VSSID,instr_VSSPW))
            {
                return;
            }

            // The history database is open from here on and is closed even when a step throws.
            try
            {
                StringMessage(this, new StringMessageEventArgs("VSS情報取得開始"));
                history.loadItems(null);
                StringMessage(this, new StringMessageEventArgs("VSS情報取得完了"));

                history.BuildHistory();

                // hg and svn are started without a working directory of their own, so they inherit
                // this one; commands such as add and commit . act on WorkingDirectory because of
                // this line.
                Environment.CurrentDirectory = WorkingDirectory;
                import();
            }
            finally
            {
                history.Dispose();
            }
        }
        /// <summary>
        /// Uses the same defaults as DoMigrate, except an empty WorkingDirectory becomes the
        /// current directory instead of stopping, and an empty repository path yields an empty
        /// list; defaults are written back to the properties.
        /// </summary>
        public List<string> GetProjects(string instr_VSSID,string instr_VSSPW)
        {
            if (VssRepositoryPath == "")
            {
                return new List<string>();
            }

            if (TargetProject == "")
            {
                TargetProject = @"$/";
            }

            if (WorkingDirectory == "")
            {
                WorkingDirectory = Environment.CurrentDirectory;
            }

            history.VssRepositoryPath = VssRepositoryPath;
            history.TargetProject = TargetProject;
            history.WorkingDirectory = WorkingDirectory;

            return history.GetProjects(instr_VSSID,instr_VSSPW);
        }


        /// <summary>
        /// The latest* values describe one open group of fetched versions; it is committed when a
        /// row with a different date, user or comment arrives, or after the loop.
        /// </summary>
        protected void import()
        {
            LabelList labelList = new LabelList();
            List<RevInfo> revInfo = new List<RevInfo>();
            string commitId = "";
           
            List<DataRow> records = history.GetHistory();

            string latestdate = "";
            string latestuser = "";
            string latesttime = "";
            string latestcomment = "";
            // True while fetched files wait in the open group; a commit clears it.
            bool pending = false;

            string date = "";
            string time = "";
            string file = "";
            int version = 0;
            string user = "";
            string comment = "";

            StringMessage(this, new StringMessageEventArgs("VSSからデータ取得開始"));
            StringMessage(this, new StringMessageEventArgs(string.Format("変換対象リビジョン数:{0}件",records.Count) ));

            for (int i = 0; i < records.Count; i++)
            {
                DataRow row = records[i];

                date = row["date"].ToString();
                time = row["time"].ToString();
                file = row["file"].ToString();
                version = int.Parse(row["version"].ToString());
                user = row["user"].ToString();
                comment = row["comment"].ToString();

                // Every row is offered as a label, and rows without one are refused by the
                // empty-name check. A label takes the date and user of the last version fetched
                // before it: after version A (date d1, user u) is fetched, label L gets d1 and u,
                // and later matches the commit made for d1/u. A label met before any fetch gets
                // empty values and matches no commit.
                labelList.AddLabel(row["label"].ToString(), row["labelcomment"].ToString(), latestdate,latestuser);

                // Label rows carry no file version, so nothing more is done for them.
                if (row["label"].ToString() != "")
                {
                    continue;
                }

                // The open group is committed before the current row's file is fetched, so its
                // files are not mixed with the new one. Time is not compared: two versions by u on
                // one date with the same comment form one commit even hours apart, and the commit
                // uses the later time.
                if (latestdate!="" && pending)
                {
                    if (date != latestdate || user != latestuser || comment!=latestcomment){
                        commitId = Commit(latestdate, latesttime, latestuser, latestcomment);
                        revInfo.Add(new RevInfo { Date = latestdate, User = latestuser ,RevHash = commitId});
                        pending = false;
                    }
                }


                // Counts rows handled before this one: row 50 of 200 gives 25.0.
                ProgressMessage(this, new ProgressMessageEventArgs()
                {
                     Percentage = (100.0 * i) / (records.Count ),
                     Message = string.Format("{0} / {1}", i,records.Count)
                });


                string localname  = history.getLocalName(file);
                // Files whose extension ends in scc, such as .scc, are never fetched and neither
                // open nor extend a group.
                if (Path.GetExtension(localname).EndsWith("scc"))
                {
                    continue;
                }

                // A version that could not be fetched is skipped the same way and leaves the group
                // unchanged.
                if (!history.GetVssFile(file, localname, version))
                {
                    continue;
                }


                StringMessage(this, new StringMessageEventArgs(string.Format("{0} {1}", localname,version)));

                latestdate = date;
                latesttime = time;
                latestuser = user;
                latestcomment = comment;
                pending = true;
            }

            // Commits the last group, which no later row could close.
            if (latestdate != "" && pending)
            {
                commitId =  Commit(latestdate, latesttime, latestuser, latestcomment);
                revInfo.Add(new RevInfo { Date = latestdate, User = latestuser ,RevHash = commitId});
            }

            
            // Tagging waits until every commit is made, because a label's matching commit can come
            // after the label row.
            foreach (var item in labelList.label)
            {
                RevInfo revision;

                try
                {
                    // Single throws when no commit or more than one commit has the label's date
                    // and user, for example two commits by u on d1 with different comments; the
                    // label is then logged and reported as not placed.
                    revision = revInfo.Single(x => x.User == item.User && x.Date == item.Date);
                    AddLabel(item.LabelName, item.LabelComment, item.User, revision.RevHash);
                }
                catch (Exception excep)
                {
                    logger.Error(excep);
                    StringMessage(this, new StringMessageEventArgs(string.Format("タグ設定する対象リビジョンが見つかりませんでした {0}", item.LabelName)));
                    continue;
                }
            }

            // Reported as complete, such as "200 / 200", even when labels were skipped.
            ProgressMessage(this, new ProgressMessageEventArgs()
            {
                Percentage = 100,
                Message = string.Format("{0} / {0}", records.Count)
            });

            StringMessage(this, new StringMessageEventArgs("変換完了"));
        }

        /// <summary>
        /// Base hooks: Commit and doCmd return empty strings, AddLabel does nothing and both init
        /// checks report true.
        /// </summary>
        protected virtual string Commit(string date, string time, string user, string comment)
        {
            return "";
        }
        protected virtual void AddLabel(string tagname,string tagcomment,string user,string revhash)
        {

        }
        protected virtual string doCmd(string cmd)
        {
            return "";
        }
        public virtual bool initCheck(string path)
        {
            return true;
        }
        public virtual bool initDirectory(string path)
        {
            return true;
        }

        /// <summary>
        /// Escapes a value for a double-quoted Windows command-line argument: backslashes before a
        /// quote are doubled and the quote escaped, so a\"b becomes a\\\"b. Trailing backslashes
        /// are doubled because callers add a closing quote: C:\dir\ becomes C:\dir\\ and is still
        /// read as C:\dir\. Null becomes an empty string.
        /// </summary>
        protected static string EscapeArg(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value ?? "";
            }
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)$", @"$1$1");
        }

    }

    public class Vss2Hg:vssConvert
    {
        /// <summary>
        /// Logger
        /// </summary>
        static readonly ILog logger = LogPool.GetLogger("vssConvert");


        /// <summary>
        /// Adds every untracked file, commits with the group's comment (or a fixed text when
        /// empty), user and date, then asks hg for the working directory's revision id, which
        /// becomes the RevHash used for tagging.
        /// </summary>
        protected override string Commit(string date, string time, string user, string comment)
        {
            string cmd = "add ";
            doCmd(cmd);

            // Parsed with the current culture; an unparseable value throws out of import, and
            // DoMigrate still disposes history.
            var datetime = DateTime.Parse(date+" "+ time);
            // Only month, day and year reach -d, so the parsed time of day is not recorded.
            cmd = "commit -m \"{0}\" --user \"{1}\" -d {2:MM/dd/yyyy}";
            doCmd(string.Format(cmd, EscapeArg(comment != "" ? comment : "something changed"), EscapeArg(user), datetime));

            var identify = doCmd("identify -i");

            // Trim removes the line break after the id in hg's output.
            return identify.Trim();
        }


        protected override void AddLabel(string tagname, string tagcomment, string user, string revhash)
        {
            // Tags the matched revision with the label's name, comment and user.
            var cmd = string.Format(@"tag -r ""{0}"" -m ""{1}"" -u ""{2}"" ""{3}""", EscapeArg(revhash), EscapeArg(tagcomment), EscapeArg(user), EscapeArg(tagname));
            doCmd(cmd);

        }

        /// <summary>
        /// Runs hg with cmd as its argument string and returns standard output; standard error is
        /// only logged and the exit code is not read, so a failing command still returns normally.
        /// </summary>
        protected override string doCmd(string cmd)
        {
            logger.Info("cmd: " + cmd);
            
            Process p = new Process();

            //起動する実行ファイルのパスを設定する
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.FileName = "hg";
            p.StartInfo.Arguments = cmd;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true;


            try
            {
                // A Start failure, such as hg missing from the PATH, is logged and rethrown to the
                // caller.
                p.Start();
            }
            catch (Exception excep)
            {
                logger.Error(excep);
                throw;
            }
            // stderr is read in the background, so hg cannot block on a full stderr pipe.
            var errorRead = p.StandardError.ReadToEndAsync();
            string results = p.StandardOutput.ReadToEnd();
            string errorM = errorRead.Result;


            //プロセス終了まで待機する
            //WaitForExitはReadToEndの後である必要がある
            //(親プロセス、子プロセスでブロック防止のため)
            p.WaitForExit();
            p.Dispose();

            logger.Info("result: " + results + errorM);
            return results;
        }

        public override bool initCheck(string path)
        {
            // A repository counts as present when a .hg folder exists directly under path.
            var hgpath = Path.Combine(path, ".hg");
            if (Directory.Exists(hgpath))
            {
                return true;
            }
            return false;
        }
        public override bool initDirectory(string path)
        {
            // Creates the repository, writes the ignore file, then reports whether .hg now exists.
            string cmd = string.Format(@"init ""{0}""", EscapeArg(path));
            doCmd(cmd);

            CreateIgnoreFile(path);
            return initCheck(path);
        }


        public void CreateIgnoreFile( string path)
        {
            try
            {
                // Opened for append without a byte-order mark, so each call adds both lines again;
                // write failures are logged and swallowed.
                using (var sw = new StreamWriter(Path.Combine(path,".hgignore"), true, new UTF8Encoding(false)))
                {
                    sw.WriteLine("syntax: glob");
                    sw.WriteLine("*scc");
                }
            }
            catch (Exception excep)
            {
                logger.Error(excep);
            }
        }

    }

    public class Vss2Svn : vssConvert
    {
        /// <summary>
        /// Logger
        /// </summary>
        static readonly ILog logger = LogPool.GetLogger("vssConvert");

        protected override string Commit(string date, string time, string user, string comment)
        {
            // --force also adds unversioned files inside folders already under version control.
            // Date and time are not passed, so svn records the time of commit, and the empty
            // return leaves RevHash empty.
            string cmd = "add . --force ";
            doCmd(cmd);

            cmd = "commit . -m \"{0}\" --username \"{1}\" ";
            doCmd(string.Format(cmd, EscapeArg(comment), EscapeArg(user)));
            return "";
        }



        /// <summary>
        /// Handles the process like Vss2Hg.doCmd, except that a Start failure is not caught here.
        /// </summary>
        protected override string doCmd(string cmd)
        {
            logger.Info("cmd: " + cmd);

            Process p = new Process();

            //起動する実行ファイルのパスを設定する
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.FileName = "svn";
            p.StartInfo.Arguments = cmd;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // stderr is read in the background, so svn cannot block on a full stderr pipe.
            var errorRead = p.StandardError.ReadToEndAsync();
            string results = p.StandardOutput.ReadToEnd();
            string errorM = errorRead.Result;
            //プロセス終了まで待機する
            //WaitForExitはReadToEndの後である必要がある
            //(親プロセス、子プロセスでブロック防止のため)
            p.WaitForExit();
            p.Dispose();

            logger.Info("result: " + results + errorM);
            return results;

        }
        public override bool initCheck(string path)
        {
            // A working copy counts as present when a .svn folder exists directly under path.
            var svnpath = Path.Combine(path,@".svn");
            if (Directory.Exists(svnpath))
            {
                return true;
            }
             return false;
        }
        public override bool initDirectory(string path)
        {
            // Returns false without running svn or touching path.
            return false;
        }
    }
}
