/*
 * Builds the main window: installed programs in an upper list, a checkable list of registry
 * residuals below, a menu and a status bar. Menu commands act on the program selected in the upper
 * list. Deleting an entry reloads that list from the registry. A residual search runs on a worker
 * task, and its results are added back on the UI thread. Each residual item carries its
 * RegistryResidual in Tag, with the check box and the Selected flag kept equal. The open window is
 * exposed through GetInstance, and the status bar methods are public so update code can report
 * progress there.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GeekUninstaller
{
    /// <summary>
    /// 主窗口 — 已安装程序列表、注册表残留列表和状态栏
    /// </summary>
    public class MainForm : Form
    {
        private const string ReadyText = "就绪";

        /// <summary>
        /// Set by the constructor and cleared when this form closes, so GetInstance returns null
        /// while no main window is open.
        /// </summary>
        private static MainForm instance;

        private ListBox lstPrograms;
        private ListView lvResiduals;
        private ToolStripStatusLabel lblStatus;
        private ToolStripProgressBar progressBar;
        private ToolStripMenuItem mnuAutoCheck;

        #region 构造函数和窗口初始化

        public MainForm()
        {
            instance = this;
            InitializeUI();
            LoadPrograms();

            Shown += (s, e) =>
            {
                // Runs once the window is first shown rather than in the constructor, and skips
                // the check when it is turned off or already done today; the menu command passes
                // false where this passes true.
                if (UpdateSettings.AutoCheckOnStartup && !UpdateSettings.AlreadyCheckedToday)
                    UpdateForm.Check(true);
            };
            FormClosed += (s, e) =>
            {
                // Clears the field only while it still points at this form, so closing an older
                // window does not drop a newer one.
                if (instance == this) instance = null;
            };
        }

        /// <summary>
        /// 获取当前打开的主窗口
        /// </summary>
        public static MainForm GetInstance()
        {
            return instance;
        }

        private void InitializeUI()
        {
            Text = AppVersion.DisplayName + " v" + AppVersion.Version;
            Size = new Size(860, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(245, 247, 250);
            Font = new Font("Segoe UI", 9f);

            // ---- 已安装程序列表 ----
            lstPrograms = new ListBox();
            lstPrograms.Dock = DockStyle.Fill;
            lstPrograms.IntegralHeight = false;
            // Items are InstalledProgram objects bound through DataSource, shown by their
            // DisplayName property.
            lstPrograms.DisplayMember = "DisplayName";

            // ---- 注册表残留列表 ----
            lvResiduals = new ListView();
            lvResiduals.Dock = DockStyle.Fill;
            lvResiduals.View = View.Details;
            lvResiduals.CheckBoxes = true;
            lvResiduals.FullRowSelect = true;
            lvResiduals.Columns.Add("键路径", 330);
            lvResiduals.Columns.Add("值名称", 120);
            lvResiduals.Columns.Add("值数据", 220);
            lvResiduals.Columns.Add("匹配类型", 90);
            // Keeps the residual's Selected flag equal to the check box, which
            // DeleteSelectedResiduals and the tests rely on; every item must carry a
            // RegistryResidual in Tag or this cast throws.
            lvResiduals.ItemChecked += (s, e) => ((RegistryResidual)e.Item.Tag).Selected = e.Item.Checked;
            lvResiduals.DoubleClick += (s, e) =>
            {
                // FocusedItem can be null, so the editor is opened only when an item has focus.
                if (lvResiduals.FocusedItem != null)
                    RegistryCleaner.OpenInRegistryEditor(((RegistryResidual)lvResiduals.FocusedItem.Tag).KeyPath);
            };

            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.Panel1.Controls.Add(lstPrograms);
            split.Panel2.Controls.Add(lvResiduals);
            // The Fill container is added before the menu and status strip, so those later-added
            // docked controls take the top and bottom edges and the split fills what remains.
            Controls.Add(split);
            // Set after the split is docked into the form, so its height already allows a
            // 230-pixel upper panel.
            split.SplitterDistance = 230;

            // ---- 菜单 ----
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem mnuRegistry = new ToolStripMenuItem("注册表");
            mnuRegistry.DropDownItems.Add("删除注册表项", null, (s, e) => DeleteProgramEntry());
            mnuRegistry.DropDownItems.Add("搜索注册表残留", null, (s, e) => SearchResiduals());
            mnuRegistry.DropDownItems.Add("删除选中残留", null, (s, e) => DeleteSelectedResiduals());

            ToolStripMenuItem mnuUpdate = new ToolStripMenuItem("更新");
            mnuUpdate.DropDownItems.Add("检查更新", null, (s, e) => UpdateForm.Check(false));
            mnuAutoCheck = new ToolStripMenuItem("启动时自动检查更新");
            mnuAutoCheck.CheckOnClick = true;
            mnuAutoCheck.Checked = UpdateSettings.AutoCheckOnStartup;
            // Each toggle writes the setting back through UpdateSettings at once, with no separate
            // save step.
            mnuAutoCheck.CheckedChanged += (s, e) => UpdateSettings.AutoCheckOnStartup = mnuAutoCheck.Checked;
            mnuUpdate.DropDownItems.Add(mnuAutoCheck);

            menu.Items.Add(mnuRegistry);
            menu.Items.Add(mnuUpdate);
            MainMenuStrip = menu;
            Controls.Add(menu);

            // ---- 状态栏 ----
            StatusStrip statusStrip = new StatusStrip();
            lblStatus = new ToolStripStatusLabel(ReadyText);
            // Spring lets the label take the free width, so the progress bar sits at the right
            // end.
            lblStatus.Spring = true;
            lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            progressBar = new ToolStripProgressBar();
            // Marquee shows motion without a percentage, so callers pass only text.
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.Visible = false;
            statusStrip.Items.Add(lblStatus);
            statusStrip.Items.Add(progressBar);
            Controls.Add(statusStrip);
        }

        #endregion

        #region 状态栏

        /// <summary>
        /// 在状态栏显示文字和滚动进度条
        /// </summary>
        public void ShowUpdateProgress(string text)
        {
            lblStatus.Text = text;
            progressBar.Visible = true;
        }

        /// <summary>
        /// 隐藏进度条并显示文字，text 为 null 时显示就绪
        /// </summary>
        public void HideUpdateProgress(string text)
        {
            progressBar.Visible = false;
            // Example: HideUpdateProgress(null) hides the bar and shows the ready text.
            lblStatus.Text = text ?? ReadyText;
        }

        #endregion

        #region 已安装程序

        private void LoadPrograms()
        {
            // Replacing the DataSource rebuilds the list from the registry, which is how a deleted
            // entry disappears.
            lstPrograms.DataSource = InstalledProgram.GetInstalledPrograms();
        }

        private void DeleteProgramEntry()
        {
            InstalledProgram program = lstPrograms.SelectedItem as InstalledProgram;
            if (program == null) return;

            // The status reports success or failure from the returned flag, and the list is
            // reloaded either way.
            lblStatus.Text = RegistryCleaner.DeleteProgramRegistryEntry(program)
                ? "已删除注册表项: " + program.DisplayName
                : "删除注册表项失败: " + program.DisplayName;
            LoadPrograms();
        }

        #endregion

        #region 注册表残留

        private void SearchResiduals()
        {
            InstalledProgram program = lstPrograms.SelectedItem as InstalledProgram;
            if (program == null) return;

            // Old results are cleared first, so after a failed search the list stays empty.
            lvResiduals.Items.Clear();
            ShowUpdateProgress("正在搜索注册表残留...");

            // The registry scan runs on a pool thread so the window stays responsive; the marquee
            // stays visible until the continuation hides it.
            Task.Factory.StartNew<List<RegistryResidual>>(() =>
            {
                // Progress messages arrive on the worker thread, so they are posted to the UI
                // thread with BeginInvoke; the current and total counts are not used.
                return RegistryCleaner.SearchResiduals(new string[] { program.DisplayName },
                    (message, current, total) => BeginInvoke(new Action(() => lblStatus.Text = message)));
            }).ContinueWith(t =>
            {
                // The continuation runs through the synchronization context current when this
                // method is called, which must exist; this check keeps it from touching controls
                // after the window is gone.
                if (IsDisposed) return;

                // A faulted task wraps the thrown exception in an AggregateException, so the
                // message shown is the inner one's.
                if (t.Exception != null)
                {
                    HideUpdateProgress("搜索注册表残留失败: " + t.Exception.InnerException.Message);
                    return;
                }

                foreach (RegistryResidual residual in t.Result)
                {
                    ListViewItem item = new ListViewItem(new string[]
                    {
                        residual.KeyPath, residual.ValueName, residual.ValueData, residual.MatchType
                    });
                    // Tag is set before Checked so the ItemChecked handler always finds a residual
                    // to update.
                    item.Tag = residual;
                    item.Checked = residual.Selected;
                    lvResiduals.Items.Add(item);
                }
                HideUpdateProgress(string.Format("找到 {0} 项注册表残留", t.Result.Count));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void DeleteSelectedResiduals()
        {
            int deleted = 0, failed = 0;
            // Checked items are copied into an array first because Remove changes CheckedItems
            // while it is being walked.
            ListViewItem[] checkedItems = new ListViewItem[lvResiduals.CheckedItems.Count];
            lvResiduals.CheckedItems.CopyTo(checkedItems, 0);
            foreach (ListViewItem item in checkedItems)
            {
                // Only successfully deleted items are removed; failed ones stay listed and
                // checked. Example: four checked with one failure reports 3 deleted, 1 failed.
                if (RegistryCleaner.DeleteResidual((RegistryResidual)item.Tag))
                {
                    item.Remove();
                    deleted++;
                }
                else
                {
                    failed++;
                }
            }
            lblStatus.Text = string.Format("已删除 {0} 项残留，失败 {1} 项", deleted, failed);
        }

        #endregion
    }
}
