/*
 * Reads the VSS history of one project into the SQLite history table, and fetches single file
 * versions back out. init opens the VSS database and the SQLite file, so it must come first.
 * loadItems then walks the project tree into the items list, BuildHistory writes one row per
 * version of each collected file, and GetHistory returns those rows in time order. GetVssFile and
 * getLocalName let a caller replay each row into the working directory, and Dispose closes the
 * shared SQLite connection. GetProjects opens its own VSS connection to list the target and its
 * direct children.
 */
using debuglog;
using log4net;
using Microsoft.VisualStudio.SourceSafe.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VSS2VCS
{
    public class VssHistory
    {
        public string VssRepositoryPath;
        public string TargetProject;
        public string WorkingDirectory;

        /// <summary>
        /// Set by init or GetProjects; every later VSS lookup goes through it.
        /// </summary>
        VSSDatabase db;                     // VSSコネクション
        /// <summary>
        /// Filled only by loadItems, with file items and never folders; read by BuildHistory.
        /// </summary>
        List<IVSSItem> items;                   // 処理対象

        // イベント定義
        public event EventHandler StringMessage;

        private static readonly ILog logger =
           debuglog.LogPool.GetLogger("vssConvert");

        public VssHistory()
        {
            // An empty subscriber keeps the event non-null, so the direct StringMessage(...) calls
            // never fail when no listener is attached.
            StringMessage += ((s, e) => { });
        }

        /// <summary>
        /// 初期化
        /// </summary>
        public bool init(string instr_username, string instr_password)
        {
            // vssに接続する
            db = new VSSDatabase();
            StringMessage(this, new StringMessageEventArgs(string.Format("VSS接続 リポジトリ:{0} user:{1}", this.VssRepositoryPath, instr_username)));
            try
            {
                // Expects the folder that holds srcsafe.ini; on failure, the message is reported
                // and false is returned before SQLite is touched.
                db.Open(Path.Combine(VssRepositoryPath, "srcsafe.ini"), instr_username, instr_password);
            }
            catch (Exception ex)
            {
                StringMessage(this, new StringMessageEventArgs(string.Format("VSS接続 失敗:{0}", ex.Message)));
                return false;
            }

            // 作業ディレクトリのパスを分割し
            // 最後のディレクトリ名を取得
            // そのあとにsqliteの拡張子をつけて、insertできる枠を作る
            StringMessage(this, new StringMessageEventArgs("VSS接続成功"));
            items = new List<IVSSItem>();
            string directorypath = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            directorypath = directorypath.Remove(directorypath.LastIndexOf("/") + 1).Replace("file:///", "");
            // Empty pieces are dropped, so "C:\work\proj\" still yields "proj", and the database
            // becomes "proj_vsshistory.db" beside the executable; working directories with the
            // same last folder name share one file.
            string[] WorkingDirectory_List = WorkingDirectory.Split(new string[] { "\\" }, System.StringSplitOptions.RemoveEmptyEntries);
            string projectName = WorkingDirectory_List.Last();

            // dbを開く
            DB.Open(Path.Combine(directorypath, projectName + "_vsshistory.db"));
            StringMessage(this, new StringMessageEventArgs("sqlite接続成功"));
            // テーブルが存在しない場合は作成する
            if (DB.GetTableNum() == 0)
            {
                // A new file gets the table; an existing file has its rows deleted instead, since
                // CreateTable would fail on it.
                DB.CreateTable();
                StringMessage(this, new StringMessageEventArgs("historyテーブル作成"));
            }
            else
            {
                // 中身は毎回作るのでクリアしておく
                DB.ClearHistory();
                StringMessage(this, new StringMessageEventArgs("historyテーブルクリア"));
            }

            return true;
        }

        public void Dispose()
        {
            // dbを閉じる
            DB.Close();
        }

        /// <summary>
        /// 移行対象のVssItemを一覧化する(再起呼び出し)
        /// </summary>
        public void loadItems(IVSSItem item)
        {
            // 一番最初の場合
            // (最初の指定アイテム) (pin状態)
            if (item == null)
            {
                // A null argument starts the walk at TargetProject; recursive calls pass each
                // child in turn.
                item = db[TargetProject, false];
            }

            // Type 0 is treated as a folder and descended into; anything else is collected as a
            // file, so items ends up holding files in depth-first order.
            if (item.Type == 0)
            {
                // ディレクトリならすべての中を精査
                // (pin状態)
                IVSSItems vssItems = item.get_Items(false);
                IEnumerator ie = vssItems.GetEnumerator();
                while (ie.MoveNext())
                {
                    IVSSItem vssItem = (IVSSItem)ie.Current;
                    loadItems(vssItem);
                }
            }
            else
            {
                // 最後の場合
                items.Add(item);
            }
        }

        /// <summary>
        /// 各pin付リビジョンの履歴をログ出力して、sqliteのhistoryテーブルに登録する
        /// </summary>
        public void BuildHistory()
        {
            StringMessage(this, new StringMessageEventArgs("VSSデータをsqliteへ登録開始"));
            // 一覧化したアイテムの履歴を登録する
            for (int i = 0; i < items.Count; i++)
            {
                // 履歴適用
                AddHistory(items[i]);
            }
            StringMessage(this, new StringMessageEventArgs("VSSデータsqlite登録完了"));
        }

        /// <summary>
        /// 指定されたアイテムが持つバージョンを全て出力
        /// </summary>
        /// <param name="item"></param>
        private void AddHistory(IVSSItem item)
        {
            // Each version the enumerator yields becomes one row, and the log line repeats the
            // same date, time, spec, number, user and label.
            IVSSVersions vssVersions = item.Versions[0];
            IEnumerator ve = vssVersions.GetEnumerator();
            while (ve.MoveNext())
            {
                IVSSVersion version = (IVSSVersion)ve.Current;
                DB.InsertHistory(item, version);

                StringMessage(this, new StringMessageEventArgs(string.Format("{0} {1} {2} {3} {4} {5}",
                                                                version.Date.ToString("yyyy/MM/dd"),
                                                                version.Date.ToString("HH:mm"),
                                                                item.Spec,
                                                                version.VersionNumber,
                                                                version.Username,
                                                                version.Label)));
            }
        }

        /// <summary>
        /// VSSのリビジョンを指定して作業ディレクトリへ同期する
        /// </summary>
        /// <param name="spec">VSSのSpec形式 $で始まるVSS上でのファイルパス</param>
        /// <param name="localFileName">対象となるファイルのローカルパス</param>
        /// <param name="versionNumber">PIN状態にし、抽出したいバージョンを番号で指定する</param>
        /// <returns></returns>
        public bool GetVssFile(string spec, string localFileName, int versionNumber)
        {
            try
            {
                logger.Info(string.Format("Spec:LocalFilename:VersionNumber {0}:{1}:{2}", spec, localFileName, versionNumber));

                // ファイルを一回すべて引っ張て来てからの選別
                IVSSItem item = db[spec, false];
                List<IVSSVersion> versions = new List<IVSSVersion>();
                foreach (IVSSVersion version in item.Versions[0])
                {
                    versions.Add(version);
                }

                // バージョン一致を引っ張て来る
                IVSSItem resultItem = item.get_Version(versionNumber);

                // ローカルファイルの作成先ディレクトリが存在しない場合
                var fileinfo = new FileInfo(localFileName);
                string directoryname = fileinfo.DirectoryName;
                // Any missing folders along the local path are created before the fetch.
                if (!Directory.Exists(directoryname))
                {
                    Directory.CreateDirectory(directoryname);
                }

                // 出力先へ取得
                resultItem.Get(ref localFileName, 50331648);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from lookup to write, is logged and reported to the caller only as
                // false.
                logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// 
        /// VSS上のリビジョン時のローカルパスを求める
        /// 
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public string getLocalName(string spec)
        {
            // Replace swaps every occurrence of TargetProject, not only the prefix; with
            // TargetProject "$/p" and WorkingDirectory "C:\w", "$/p/a/b.c" becomes "C:\w\a\b.c",
            // and with "$/" the trailing separator is kept, so "$/p/a.c" becomes "C:\w\p\a.c".
            string rpath = spec.Replace(TargetProject, WorkingDirectory + (TargetProject.EndsWith("/") ? "/" : ""));
            rpath = rpath.Replace("/", "\\");

            return rpath;
        }

        /// <summary>
        /// Rows arrive in the order DB.GetHistory gives them: date, time, file, user, version.
        /// </summary>
        public List<DataRow> GetHistory()
        {
            DataTable table = DB.GetHistory().Tables[0];
            List<DataRow> lst_DataRow = table.AsEnumerable().ToList();
            return lst_DataRow;
        }

        /// <summary>
        /// Opens its own VSS connection and replaces db, so it does not depend on init having run.
        /// </summary>
        public List<string> GetProjects(string instr_username, string instr_password)
        {
            List<string> projects = new List<string>();

            List<IVSSItem> items = new List<IVSSItem>();

            // vssに接続する
            try
            {
                db = new VSSDatabase();
                db.Open(Path.Combine(VssRepositoryPath, "srcsafe.ini"), instr_username, instr_password);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // A failed login or an unknown project returns an empty list instead of throwing.
                return projects;
            }

            IVSSItem item;
            try
            {
                item = db[TargetProject, false];
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return projects;
            }

            // Only a folder is expanded, and only one level deep: it is listed first, followed by
            // its direct children, files included; a file target yields an empty list.
            if (item.Type == 0)
            {
                items.Add(item);

                // ディレクトリならすべての中を精査
                // (pin状態)
                IVSSItems vssItems = item.get_Items(false);
                IEnumerator ie = vssItems.GetEnumerator();
                while (ie.MoveNext())
                {
                    IVSSItem vssItem = (IVSSItem)ie.Current;
                    items.Add(vssItem);
                }
            }

            // 探索されたItemをリストに保持
            foreach (IVSSItem vssItem in items)
            {
                projects.Add(vssItem.Spec);
            }

            return projects;
        }
    }
}
