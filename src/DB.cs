/*
 * Keeps one SQLite connection in a static field and wraps a history table that holds one row per
 * VSS file version. Open must run before any other member, because each one builds its command
 * from that shared connection, and Close ends it for every caller. A caller opens the file, then
 * uses GetTableNum to choose between CreateTable and ClearHistory. It then fills rows with
 * InsertHistory and reads them back in time order through GetHistory.
 */
using System;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using Microsoft.VisualStudio.SourceSafe.Interop;

namespace VSS2VCS
{
    public static class DB
    {
        /// <summary>
        /// Shared by every method and null until Open runs, so calling any other member first
        /// throws a NullReferenceException.
        /// </summary>
        static SQLiteConnection _conn;
        public static void Open(string instr_DbPath)
        {
            _conn = new SQLiteConnection();
            _conn.ConnectionString = string.Format("Data Source={0};Version=3;", instr_DbPath);
            _conn.Open();
        }

        public static void CreateTable()
        {
            SQLiteCommand cmd = _conn.CreateCommand();
            // There is no IF NOT EXISTS, so running this on a database that already holds the
            // table raises an error; callers check GetTableNum first.
            cmd.CommandText = "CREATE TABLE history (date TEXT, time TEXT, file TEXT, version NUMERIC, user TEXT, comment TEXT, label TEXT, labelcomment TEXT, gcount NUMERIC);";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 指定されたアイテムのバージョンを履歴テーブルに登録する
        /// </summary>
        /// <param name="item"></param>
        /// <param name="ver"></param>
        public static void InsertHistory(IVSSItem item, IVSSVersion ver)
        {
            SQLiteCommand cmd = _conn.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "insert into history values(@date,@time,@file,@version,@user,@comment,@label,@labelcomment,@gcount)";
            cmd.Parameters.Add("@date", DbType.String, 10);
            cmd.Parameters.Add("@time", DbType.String, 5);
            cmd.Parameters.Add("@file", DbType.String, 1024);
            cmd.Parameters.Add("@version", DbType.UInt64);
            cmd.Parameters.Add("@user", DbType.String, 256);
            cmd.Parameters.Add("@comment", DbType.String);
            cmd.Parameters.Add("@label", DbType.String);
            cmd.Parameters.Add("@labelcomment", DbType.String);
            cmd.Parameters.Add("@gcount", DbType.UInt64);

            // Date and time are stored as zero-padded text so that sorting them as strings in
            // GetHistory matches time order; for example, month 03 sorts before month 11.
            cmd.Parameters["@date"].Value = ver.Date.ToString("yyyy/MM/dd");
            cmd.Parameters["@time"].Value = ver.Date.ToString("HH:mm");
            cmd.Parameters["@file"].Value = item.Spec;
            cmd.Parameters["@version"].Value = ver.VersionNumber;
            cmd.Parameters["@user"].Value = ver.Username;
            cmd.Parameters["@comment"].Value = ver.Comment;
            cmd.Parameters["@label"].Value = ver.Label;
            cmd.Parameters["@labelcomment"].Value = ver.LabelComment;
            // Every row is written with gcount 0, and nothing in this class changes it afterwards.
            cmd.Parameters["@gcount"].Value = 0L;

            cmd.ExecuteNonQuery();

        }

        public static void ClearHistory()
        {
            SQLiteCommand cmd = _conn.CreateCommand();
            cmd.CommandText = "delete from history";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 移行対象のプロジェクトのVSS上の履歴をすべて取得する
        /// </summary>
        /// <returns></returns>
        public static DataSet GetHistory()
        {
            SQLiteCommand cmd = _conn.CreateCommand();
            // Rows are ordered by date, then minute, file, user and version, so several versions
            // of one file made in the same minute keep their version order.
            cmd.CommandText = "select * from history order by date, time, [file] ,user, version";
            SQLiteDataAdapter db = new SQLiteDataAdapter(cmd);
            DataSet ds = new DataSet();
            db.Fill(ds);
            return ds;
        }
        public static int GetTableNum()
        {
            SQLiteCommand cmd = _conn.CreateCommand();
            // Counts every schema object, not only tables, so zero means a fresh, empty database
            // file.
            cmd.CommandText = "select * from sqlite_master";
            SQLiteDataAdapter db = new SQLiteDataAdapter(cmd);
            DataSet ds = new DataSet();
            db.Fill(ds);
            return ds.Tables[0].Rows.Count;
        }
        public static void Close()
        {
            _conn.Close();
        }
    }
}
