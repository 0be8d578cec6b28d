/*
 * A WPF list control that shows log text line by line and copies each line to the log4net logger
 * "logbox". It keeps at most the 200 newest entries. LogAdd is the entry point; ScrollEnd and
 * Clear move the view, and LogClear does the trimming.
 */
using log4net;
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace VSS2VCS
{
    /// <summary>
    /// Logbox.xaml の相互作用ロジック
    /// </summary>
    public partial class Logbox : UserControl
    {
        private static readonly ILog logger =
           debuglog.LogPool.GetLogger("logbox");

        private object gins_sync = new object();

        public Logbox()
        {
            InitializeComponent();
        }

        public void LogAdd(string instr_log)
        {
            // The lock only keeps LogAdd calls from overlapping each other; the list still belongs
            // to the UI thread, which is why MainWindow calls this through the dispatcher.
            lock(gins_sync)
            {
                // Both CR and LF split the text and empty pieces are dropped, so "a\r\n\r\nb" adds
                // exactly two items.
                string[] ls_list =  instr_log.Split(new char[]{'\n', '\r'}, StringSplitOptions.RemoveEmptyEntries);
                foreach (string ls_str in ls_list)
                {
                    TextBlock text = new TextBlock();
                    text.Text = ls_str.TrimEnd();
                    listview_log.Items.Add(text);

                    logger.Info(text.Text);

                }

                this.LogClear(200);
            }
        }

        public void ScrollEnd()
        {
            // 末端を選択する
            listview_log.Items.MoveCurrentToLast();
            listview_log.ScrollIntoView(listview_log.Items.CurrentItem);
        }

        public void Clear()
        {
            // clear
            listview_log.Items.Clear();
            AutomationPeer p = UIElementAutomationPeer.CreatePeerForElement(listview_log);
            // The ListView does not expose its inner ScrollViewer, so it is reached through the
            // automation peer's scroll pattern.
            ScrollViewer sv = (ScrollViewer)((ScrollViewerAutomationPeer)p.GetPattern(PatternInterface.Scroll)).Owner;
            sv.ScrollToHome();
        }

        public bool LogClear(int inint_Count)
        {
            // Removes from index 0, the oldest entries; with 205 items and a limit of 200, five
            // are removed and true is returned.
            if (listview_log.Items.Count > inint_Count)
            {
                // 超過数を算出
                int ll_over = listview_log.Items.Count - inint_Count;
                for (int ll_inc = 0; ll_inc < ll_over; ll_inc++)
                {
                    listview_log.Items.RemoveAt(0);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Clears any selection at once, so a click never leaves a row highlighted.
        /// </summary>
        private void listview_log_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 選択解除
            listview_log.SelectedItem = null;
        }
    }
}
