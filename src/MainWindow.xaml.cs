/*
 * Main window that collects the VSS repository, project path, credentials and output folder, then
 * runs a migration on a background task. On start-up it fills the path combo boxes from saved
 * settings, and prefills the fields when the clipboard holds exactly three lines. The start button
 * records recent paths, resets the log and progress display, and routes the migrator's events to
 * the UI through the dispatcher. It then checks or prepares the output folder and launches
 * DoMigrate; the continuation re-enables the button and clears read-only flags on the output.
 * Closing saves settings and asks for confirmation while a run is active.
 */
using Microsoft.VisualStudio.SourceSafe.Interop;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VSS2VCS
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the recent-path lists; loaded in the constructor and written back in
        /// Window_Closing.
        /// </summary>
        private Setting gins_setting = new Setting();

        public MainWindow()
        {
            InitializeComponent();

            // Must run before the loops below, which read the loaded history lists.
            gins_setting.LoadSetting(ref gins_setting);

            // vss Repository path
            foreach (string ls_str in gins_setting.RepositoryHistory)
            {
                combobox_VssRepository.Items.Add(ls_str);
            }

            // vcs working dir path
            foreach (string ls_str in gins_setting.OutputHistory)
            {
                combobox_VcsRepositoryPath.Items.Add(ls_str);
            }

            // ビルドバージョン
            DateTime ltim_build = new DateTime(2000, 1, 1).Add(TimeSpan.FromDays(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build));
            ltim_build += TimeSpan.FromSeconds(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Revision * 2);
            Title += string.Format(" (Build:{0})", ltim_build);

            // クリップボードから入力値をロードする
            string[] ls_clip = System.Windows.Clipboard.GetText().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // 3行でなければここで終了
            if (ls_clip.Length != 3)
            {
                return;
            }

            // Clipboard lines map in order to the VSS repository folder, the VSS project path and
            // the output folder; any other line count leaves the fields as loaded.
            combobox_VssRepository.Text = ls_clip[0];
            textbox_VssProjectPath.Text = ls_clip[1];
            combobox_VcsRepositoryPath.Text = ls_clip[2];
        }

        /// <summary>
        /// VSSパス選択ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonVsspath_Click(object sender, RoutedEventArgs e)
        {
            FolderSelect(combobox_VssRepository);
        }

        /// <summary>
        /// VCSパス選択ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonVcspath_Click(object sender, RoutedEventArgs e)
        {
            FolderSelect(combobox_VcsRepositoryPath);
        }

        /// <summary>
        /// フォルダ選択
        /// </summary>
        private void FolderSelect(ComboBox inctrl_textbox)
        {
            // Uses the Windows Forms folder dialog; the chosen path replaces the combo box text
            // only when the result is OK.
            System.Windows.Forms.FolderBrowserDialog lobj_dlg = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult lenm_result = lobj_dlg.ShowDialog();

            if (lenm_result == System.Windows.Forms.DialogResult.OK)
            {
                inctrl_textbox.Text = lobj_dlg.SelectedPath;
            }
        }

        /// <summary>
        /// 変換開始ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {

            // 画面の値を一旦バックアップ
            combobox_VssRepository.Items.Insert(0, combobox_VssRepository.Text);
            // The current text is always inserted first, even if it is already listed, so
            // duplicates can appear; only entries beyond the tenth are dropped.
            if (combobox_VssRepository.Items.Count > 10)
            {
                combobox_VssRepository.Items.RemoveAt(10);
            }

            // The settings lists mirror the combo boxes and are trimmed to ten entries the same
            // way, so the saved history matches what is shown.
            gins_setting.RepositoryHistory.Insert(0, combobox_VssRepository.Text);
            if (gins_setting.RepositoryHistory.Count > 10)
            {
                gins_setting.RepositoryHistory.RemoveRange(10, gins_setting.RepositoryHistory.Count - 10);
            }

            combobox_VcsRepositoryPath.Items.Insert(0, combobox_VcsRepositoryPath.Text);
            if (combobox_VcsRepositoryPath.Items.Count > 10)
            {
                combobox_VcsRepositoryPath.Items.RemoveAt(10);
            }

            gins_setting.OutputHistory.Insert(0, combobox_VcsRepositoryPath.Text);
            if (gins_setting.OutputHistory.Count > 10)
            {
                gins_setting.OutputHistory.RemoveRange(10, gins_setting.OutputHistory.Count - 10);
            }

            logbox_log.Clear();

            progressbar_exec.Value = 0;
            label_progress.Content = "";

            // ストップウォッチ初期化
            Stopwatch sw = new Stopwatch();
            // The stopwatch and timer only drive the elapsed-time label; both are stopped either
            // on the early return below or in the task continuation.
            sw.Start();

            // タイマー初期化
            System.Timers.Timer lins_timer = new System.Timers.Timer();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the label is updated
            // through the dispatcher.
            lins_timer.Elapsed += delegate(object _s, ElapsedEventArgs _e)
            {
                this.Dispatcher.Invoke(
                                   new Action(() =>
                                   {
                                       label_elapsed.Content = sw.Elapsed.ToString(@"hh\:mm\:ss");
                                   }), null);
            };
            lins_timer.Interval = 1000;
            lins_timer.Start();

            // 変換前の初期化
            Button button = sender as Button;
            vssConvert migrator;
            // IsChecked is a nullable bool, hence the comparison with true; unchecked or null both
            // select Vss2Hg.
            if (radiobutton_SVN.IsChecked == true)
            {
                migrator = new Vss2Svn();
            }
            else
            {
                migrator = new Vss2Hg();
            }

            // Migrator events arrive on the worker thread; each handler casts the plain EventArgs
            // to its specific type and then marshals onto the UI thread.
            migrator.ProgressMessage += ((_s, _e) => { this.Dispatcher.Invoke(
                                    new Action(() =>
                                    {
                                        progressbar_exec.Value = ((ProgressMessageEventArgs)_e).Percentage;
                                        label_progress.Content = ((ProgressMessageEventArgs)_e).Message;
                                    }), null);
            });
            migrator.StringMessage += ((_s, _e) => { this.Dispatcher.Invoke(
                                    new Action(() =>
                                    {
                                        logbox_log.LogAdd(((StringMessageEventArgs)_e).Message);
                                        logbox_log.ScrollEnd();
                                     }), null);
            });

            migrator.WorkingDirectory = combobox_VcsRepositoryPath.Text;
            migrator.VssRepositoryPath = combobox_VssRepository.Text;
            migrator.TargetProject = textbox_VssProjectPath.Text;

            // 変換先初期化
            if (!migrator.initCheck(migrator.WorkingDirectory))
            {
                if (!migrator.initDirectory(migrator.WorkingDirectory))
                {
                    logbox_log.LogAdd("変換出力先が異常です 処理を停止します");
                    sw.Stop();
                    lins_timer.Stop();
                    return;
                }
            }

            // 変換開始
            string vssID = textbox_VssID.Text;
            // The credentials and output path are copied into locals on the UI thread, so the task
            // never reads the controls.
            string vssPW = textbox_VssPW.Text;
            string vcspath = combobox_VcsRepositoryPath.Text;
            // ContinueWith runs whether DoMigrate finished normally or threw, so the button is
            // always re-enabled; an exception from DoMigrate stays inside the task and is not
            // shown here.
            Task.Factory.StartNew(() => migrator.DoMigrate(vssID, vssPW))
                .ContinueWith((t) => { 

                    // 完了処理
                    this.Dispatcher.Invoke(
                               new Action(() =>
                               {
                                   button.IsEnabled = true;
                                   sw.Stop();
                                   lins_timer.Stop();
                               }), null);

                    // VSSから読み込みをすると、ファイルが読み込み専用になる
                    RemoveReadOnly(vcspath);

                 });
            // Disabled only after the task is queued; Window_Closing reads the disabled state of
            // button_exec as a sign that a run is active.
            button.IsEnabled = false;
        }

        /// <summary>
        /// 指定されたパス配下のファイルをすべて書き込み可能にする
        /// </summary>
        /// <param name="instr_path"></param>
        private void RemoveReadOnly(string instr_path)
        {
            // 引数がファイルなら、書き込みOKに設定して処理終了
            if (File.Exists(instr_path))
            {
                // Clearing only the ReadOnly bit leaves the file's other attributes, such as
                // Hidden, unchanged.
                File.SetAttributes(instr_path, File.GetAttributes(instr_path) & ~FileAttributes.ReadOnly);
                return;
            }
            else if (!Directory.Exists(instr_path))
            {
                // ディレクトリではないのならば処理終了
                return;
            }

            // ディレクトリ配下のファイルをすべて書き込み可能にする
            string[] allfiles = Directory.GetFiles(instr_path, "*", SearchOption.AllDirectories);
            // Runs on the worker thread after the migration; the search covers every subfolder,
            // and the folders' own attributes are left as they are.
            foreach (string file in allfiles)
            {
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Settings are saved before the prompt, so they are written even when the close is
        /// cancelled.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // アプリケーション終了時に値を保存
            gins_setting.SaveSetting(gins_setting);

            // 実行中に閉じさせない
            if (button_exec.IsEnabled == false)
            {
                // 実行中
                if (MessageBox.Show("変換処理を実行中です。アプリケーションを終了しますか?", "終了確認", MessageBoxButton.YesNo) ==  MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }

        }

        /// <summary>
        /// Toggles the project popup: if it is already open, a click closes it; otherwise it
        /// fetches the VSS items under the entered project, shows them in the popup and writes them
        /// to the log.
        /// </summary>
        private void ButtonVssProject_Click(object sender, RoutedEventArgs e)
        {
            // 表示中なら非表示に
            if (PopupProjectList.IsOpen)
            {
                PopupProjectList.IsOpen = false;
                return;
            }

            // 変換前の初期化
            vssConvert migrator = new vssConvert();
            migrator.ProgressMessage += ((_s, _e) => { });
            migrator.StringMessage += ((_s, _e) => { });
            migrator.WorkingDirectory = combobox_VcsRepositoryPath.Text;
            migrator.VssRepositoryPath = combobox_VssRepository.Text;
            migrator.TargetProject = textbox_VssProjectPath.Text;

            // プロジェクトリスト取得
            string vssID = textbox_VssID.Text;
            string vssPW = textbox_VssPW.Text;
            var task = Task.Factory.StartNew(() => migrator.GetProjects(vssID, vssPW));
            // Reading Result blocks the UI thread until the list arrives; an empty list leaves the
            // popup closed and logs nothing.
            if (task.Result.Count == 0)
            {
                return;
            }

            // 表示
            ProjectList.DataContext = task.Result;
            PopupProjectList.IsOpen = true;

            foreach (string str in task.Result)
            {
                logbox_log.LogAdd(str);
            }
            logbox_log.ScrollEnd();
        }

        /// <summary>
        /// Copies the chosen project path into the text box; SelectedItem is null when the
        /// selection has been cleared, and that case is ignored.
        /// </summary>
        private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // ポップアップ領域をクリックして起こるイベントなので
            // ポップアップ領域外をクリックしたときは無視する
            if (ProjectList.SelectedItem == null)
            {
                return;
            }

            // テキストボックスに反映
            textbox_VssProjectPath.Text = (string)ProjectList.SelectedItem;
        }

        private void ProjectList_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // マウスがポップアップから外れ、かつprojectが選ばれた場合
            // ポップアップを消すことで「消えたけどかきかわってない」ようにみえる
            if (textbox_VssProjectPath.Text.Contains("$"))
            {
                // Closes only once the text contains "$", the prefix of VSS paths, so leaving the
                // popup before picking a project keeps it open.
                PopupProjectList.IsOpen = false;
            }
        }
    }
}
