/*
 * Runs the update check on a background task and, back on the caller's synchronization context,
 * reports the result or opens a dialog describing the new version. The dialog builds its layout in
 * code, and its update button downloads the package on the thread pool while a progress callback
 * pushes percent, size and speed onto the form through Invoke. A shared isDownloading flag ties
 * these steps together: it blocks a second download and is cleared by closing the form or by a
 * reset. When it is cleared, the callback aborts and the continuation drops the result. A finished
 * download is handed to the updater executable and the application exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GeekUninstaller
{
    public class UpdateForm : Form
    {
        private UpdateInfo updateInfo;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Label lblSpeed;
        private Button btnUpdate;
        private Button btnSkip;
        private Button btnClose;
        private Label lblVersionInfo;
        private TextBox txtNotes;
        private bool isDownloading = false;

        #region 更新检查

        /// <summary>
        /// Must be called on the UI thread, because the continuation is scheduled on the current
        /// synchronization context and shows message boxes and a modal dialog there. With silent
        /// set, only a new version that has not been skipped produces any window; errors and the
        /// up-to-date message stay quiet.
        /// </summary>
        public static void Check(bool silent)
        {
            MainForm mainForm = MainForm.GetInstance();

            // 检查时显示进度条
            if (!silent && mainForm != null)
            {
                mainForm.ShowUpdateProgress("正在检查更新...");
            }

            Task.Factory.StartNew<UpdateInfo>(() => UpdateChecker.CheckForUpdate()).ContinueWith(t =>
            {
                if (mainForm != null && !mainForm.IsDisposed)
                {
                    // The progress shown at the start is hidden in every outcome, before any
                    // message. The disposal guard covers a main form closed while the check ran.
                    mainForm.HideUpdateProgress(null);
                }

                if (t.Exception != null)
                {
                    // t.Exception is an AggregateException, so the message shown comes from its
                    // inner exception.
                    if (!silent)
                        MessageBox.Show("检查更新失败:\n" + t.Exception.InnerException.Message,
                            "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    UpdateInfo info = t.Result;
                    // The date is recorded whenever the check itself did not throw, whether or not
                    // an update was found.
                    UpdateSettings.LastCheckDate = DateTime.Now.ToString("yyyy-MM-dd");

                    // A null result from the checker means there is nothing newer to offer.
                    if (info == null)
                    {
                        if (!silent)
                            MessageBox.Show("当前已是最新版本! (v" + AppVersion.Version + ")",
                                "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        // A skipped version is ignored only for silent checks; a manual check
                        // still shows the dialog for it.
                        if (silent && UpdateSettings.IsVersionSkipped(info.Version))
                            return;

                        UpdateForm dlg = new UpdateForm(info);
                        // ShowDialog blocks this continuation until the dialog closes.
                        dlg.ShowDialog();
                    }
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        #endregion

        #region 构造函数和窗口初始化

        public UpdateForm(UpdateInfo info)
        {
            // The info must be stored before InitializeUI, because the label texts and the header
            // paint handler read it.
            this.updateInfo = info;
            InitializeUI();
        }

        private void InitializeUI()
        {
            Text = "发现新版本 - " + AppVersion.DisplayName;
            Size = new Size(500, 440);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(245, 247, 250);
            Font = new Font("Segoe UI", 9f);

            // 加载图标
            try
            {
                // A missing or unreadable icon file leaves the default form icon; any exception
                // here is ignored.
                string icoPath = Path.Combine(Application.StartupPath, "app.ico");
                if (File.Exists(icoPath))
                    this.Icon = new Icon(icoPath);
            }
            catch { }

            // ---- 顶部区域 ----
            Panel topPanel = new Panel();
            topPanel.Dock = DockStyle.Top;
            topPanel.Height = 70;
            topPanel.BackColor = Color.FromArgb(74, 144, 217);
            // Repaints the header each time the panel redraws. It draws a white circle holding a
            // downward arrow in the header blue, then the title and version lines to the right of
            // it.
            topPanel.Paint += (s, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // 绘制图标
                int iconX = 20, iconY = 15, iconSize = 40;
                using (var b = new SolidBrush(Color.White))
                {
                    g.FillEllipse(b, iconX, iconY, iconSize, iconSize);
                }
                using (var pen = new Pen(Color.FromArgb(74, 144, 217), 3))
                {
                    // The vertical shaft and the two diagonals meet at (iconX + 20, iconY + 30),
                    // the arrow's point, inside the 40-pixel circle.
                    g.DrawLine(pen, iconX + 20, iconY + 10, iconX + 20, iconY + 28);
                    g.DrawLine(pen, iconX + 12, iconY + 22, iconX + 20, iconY + 30);
                    g.DrawLine(pen, iconX + 28, iconY + 22, iconX + 20, iconY + 30);
                }

                // 标题文字
                TextRenderer.DrawText(g, "发现新版本!",
                    new Font("Segoe UI", 13f, FontStyle.Bold),
                    new Rectangle(75, 12, 400, 25), Color.White,
                    TextFormatFlags.VerticalCenter);
                // The version line is rebuilt on every repaint from the local version constant and
                // updateInfo.Version.
                TextRenderer.DrawText(g,
                    AppVersion.DisplayName + "  v" + AppVersion.Version + "  ->  v" + updateInfo.Version,
                    new Font("Segoe UI", 9f),
                    new Rectangle(75, 38, 400, 20), Color.FromArgb(220, 230, 245),
                    TextFormatFlags.VerticalCenter);
            };
            Controls.Add(topPanel);

            // ---- 版本信息行 ----
            lblVersionInfo = new Label();
            lblVersionInfo.Dock = DockStyle.Top;
            lblVersionInfo.Height = 30;
            lblVersionInfo.Padding = new Padding(15, 8, 0, 0);
            lblVersionInfo.Font = new Font("Segoe UI", 9f);
            lblVersionInfo.ForeColor = Color.FromArgb(60, 65, 75);
            // The MD5 tag is shown only when the update info carries a hash.
            string md5Tag = string.IsNullOrEmpty(updateInfo.Md5) ? "" : "  [MD5校验]";
            lblVersionInfo.Text = string.Format("最新版本: v{0}    发布日期: {1}{2}",
                updateInfo.Version,
                string.IsNullOrEmpty(updateInfo.ReleaseDate) ? "未知" : updateInfo.ReleaseDate,
                md5Tag);
            Controls.Add(lblVersionInfo);
            // BringToFront moves each Top-docked control to the front of the z-order. Docking is
            // laid out from the back of the z-order forward, so each later row stacks below the
            // previous one. The bottom panel, added last without BringToFront, docks before them.
            lblVersionInfo.BringToFront();

            // ---- 更新内容标签 ----
            Label lblNotesLabel = new Label();
            lblNotesLabel.Dock = DockStyle.Top;
            lblNotesLabel.Height = 22;
            lblNotesLabel.Padding = new Padding(15, 2, 0, 0);
            lblNotesLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            lblNotesLabel.ForeColor = Color.FromArgb(60, 65, 75);
            lblNotesLabel.Text = "更新内容:";
            Controls.Add(lblNotesLabel);
            lblNotesLabel.BringToFront();

            // ---- 更新内容文本框 ----
            txtNotes = new TextBox();
            // Fill gives the notes box whatever space the docked rows leave, so long notes scroll
            // inside it instead of enlarging the dialog.
            txtNotes.Dock = DockStyle.Fill;
            txtNotes.Multiline = true;
            txtNotes.ReadOnly = true;
            txtNotes.ScrollBars = ScrollBars.Vertical;
            txtNotes.BorderStyle = BorderStyle.FixedSingle;
            txtNotes.BackColor = Color.White;
            txtNotes.Font = new Font("Segoe UI", 9f);
            txtNotes.ForeColor = Color.FromArgb(50, 55, 65);
            txtNotes.Text = string.IsNullOrEmpty(updateInfo.ReleaseNotes)
                ? "无更新说明"
                : updateInfo.ReleaseNotes;
            Controls.Add(txtNotes);
            txtNotes.BringToFront();

            // ---- 底部区域 ----
            Panel bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Bottom;
            bottomPanel.Height = 85;

            // 速度标签
            lblSpeed = new Label();
            lblSpeed.Dock = DockStyle.Top;
            lblSpeed.Height = 18;
            lblSpeed.Padding = new Padding(15, 0, 0, 0);
            lblSpeed.ForeColor = Color.FromArgb(120, 125, 135);
            lblSpeed.Font = new Font("Segoe UI", 8.5f);
            lblSpeed.Text = "";
            // The speed label and progress bar stay hidden until a download starts, and
            // ResetDownloadUI hides them again.
            lblSpeed.Visible = false;
            bottomPanel.Controls.Add(lblSpeed);

            // 状态标签
            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 20;
            lblStatus.Padding = new Padding(15, 2, 0, 0);
            lblStatus.ForeColor = Color.FromArgb(120, 125, 135);
            lblStatus.Font = new Font("Segoe UI", 8.5f);
            lblStatus.Text = "点击下方按钮开始更新";
            bottomPanel.Controls.Add(lblStatus);

            // 进度条
            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Top;
            progressBar.Height = 8;
            progressBar.Visible = false;
            bottomPanel.Controls.Add(progressBar);

            // 按钮行 (底部)
            Panel btnPanel = new Panel();
            btnPanel.Dock = DockStyle.Bottom;
            btnPanel.Height = 40;
            btnPanel.Padding = new Padding(15, 5, 15, 5);

            btnSkip = new Button();
            btnSkip.Text = "跳过此版本";
            btnSkip.Size = new Size(90, 30);
            btnSkip.Font = new Font("Segoe UI", 8.5f);
            btnSkip.ForeColor = Color.FromArgb(120, 125, 135);
            btnSkip.FlatStyle = FlatStyle.Flat;
            btnSkip.Click += (s, e) =>
            {
                // The version is written to the settings file so later silent checks skip it. The
                // match is exact apart from case and surrounding spaces, so any other version is
                // still offered.
                UpdateSettings.SkipVersion = updateInfo.Version;
                Close();
            };

            btnUpdate = new Button();
            btnUpdate.Text = "立即更新";
            btnUpdate.Size = new Size(100, 30);
            btnUpdate.BackColor = Color.FromArgb(74, 144, 217);
            btnUpdate.ForeColor = Color.White;
            btnUpdate.FlatStyle = FlatStyle.Flat;
            btnUpdate.FlatAppearance.BorderColor = Color.FromArgb(50, 100, 180);
            btnUpdate.Font = new Font("Segoe UI", 9f);
            btnUpdate.Click += BtnUpdate_Click;

            btnClose = new Button();
            btnClose.Text = "以后再说";
            btnClose.Size = new Size(80, 30);
            btnClose.Font = new Font("Segoe UI", 9f);
            // During a download this button reads as cancel. Closing clears isDownloading through
            // the FormClosed handler, and both the progress callback and the continuation check
            // that flag.
            btnClose.Click += (s, e) => Close();
            // 下载中关闭窗口 (取消) 即停止下载，不再安装
            FormClosed += (s, e) => isDownloading = false;

            FlowLayoutPanel btnLeft = new FlowLayoutPanel();
            btnLeft.Dock = DockStyle.Fill;
            btnLeft.FlowDirection = FlowDirection.LeftToRight;
            btnLeft.Controls.Add(btnSkip);
            btnLeft.Controls.Add(new Label() { Width = 0 });

            FlowLayoutPanel btnRight = new FlowLayoutPanel();
            btnRight.Dock = DockStyle.Right;
            btnRight.FlowDirection = FlowDirection.RightToLeft;
            btnRight.Controls.Add(btnClose);
            btnRight.Controls.Add(btnUpdate);

            btnPanel.Controls.Add(btnRight);
            btnPanel.Controls.Add(btnLeft);
            btnLeft.BringToFront();
            btnRight.BringToFront();

            bottomPanel.Controls.Add(btnPanel);
            Controls.Add(bottomPanel);
        }

        #endregion

        #region 下载更新

        /// <summary>
        /// Repeated clicks during a download do nothing. Setting the flag before the task starts
        /// keeps the progress callback from aborting at once.
        /// </summary>
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            if (isDownloading) return;

            isDownloading = true;
            // Skip and update are disabled and the close button turns into cancel; ResetDownloadUI
            // reverses each of these changes.
            btnUpdate.Enabled = false;
            btnSkip.Enabled = false;
            btnClose.Text = "取消";
            progressBar.Visible = true;
            progressBar.Value = 0;
            lblSpeed.Visible = true;
            lblStatus.Text = "正在下载更新...";
            lblStatus.ForeColor = Color.FromArgb(74, 144, 217);

            string downloadedFile = null;

            // 本对话框在检查更新的后续任务中显示，Task.Factory.StartNew 会沿用界面线程的调度器，下载须放到线程池
            Task.Run<string>(() =>
            {
                return UpdateChecker.DownloadUpdate(updateInfo, p =>
                {
                    // Once the flag is cleared, the callback throws instead of updating the form,
                    // and the continuation then returns without any message or install.
                    if (!isDownloading) throw new OperationCanceledException();
                    // The callback runs off the UI thread, so control updates go through Invoke,
                    // which waits until the form has applied them.
                    this.Invoke(new Action(() =>
                    {
                        progressBar.Value = p.Percent;
                        lblStatus.Text = string.Format("正在下载... {0}%", p.Percent);
                        // A total of zero or less means the size is unknown, so only the
                        // downloaded amount and the speed are shown.
                        if (p.TotalBytes > 0)
                            lblSpeed.Text = string.Format("{0} / {1}    {2}",
                                UpdateChecker.FormatBytes(p.DownloadedBytes),
                                UpdateChecker.FormatBytes(p.TotalBytes),
                                UpdateChecker.FormatSpeed(p.SpeedBytesPerSec));
                        else
                            lblSpeed.Text = string.Format("{0}    {1}",
                                UpdateChecker.FormatBytes(p.DownloadedBytes),
                                UpdateChecker.FormatSpeed(p.SpeedBytesPerSec));
                    }));
                });
            }).ContinueWith(t =>
            {
                // This check comes before the error check, so an exception raised by cancelling is
                // never reported as a failure.
                if (!isDownloading) return; // 已取消

                if (t.Exception != null)
                {
                    ResetDownloadUI();
                    MessageBox.Show("下载更新失败:\n" + t.Exception.InnerException.Message,
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                downloadedFile = t.Result;

                // A null or empty path, or a path with no file on disk, counts as failure. The
                // message chosen depends only on whether a hash was supplied.
                if (string.IsNullOrEmpty(downloadedFile) || !File.Exists(downloadedFile))
                {
                    ResetDownloadUI();
                    if (!string.IsNullOrEmpty(updateInfo.Md5))
                        MessageBox.Show("下载失败或文件校验不通过。\nMD5 校验失败可能意味着文件被篡改或下载不完整。",
                            "校验失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        MessageBox.Show("下载更新文件失败，请稍后重试。",
                            "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // The bar is set to 100 directly, regardless of the last percent the callback
                // reported.
                progressBar.Value = 100;
                lblStatus.Text = "下载完成! MD5 校验通过，正在准备安装...";
                lblStatus.ForeColor = Color.FromArgb(40, 160, 80);
                lblSpeed.Text = "";

                // 启动更新程序
                if (InstallUpdate(downloadedFile))
                {
                    // The application exits only after the updater process was started; otherwise
                    // the dialog returns to its idle state.
                    Application.Exit();
                }
                else
                {
                    ResetDownloadUI();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Restores the dialog to its state before the download and clears the flag, so the update
        /// button works again after a failure.
        /// </summary>
        private void ResetDownloadUI()
        {
            progressBar.Visible = false;
            lblSpeed.Visible = false;
            lblSpeed.Text = "";
            lblStatus.Text = "点击下方按钮开始更新";
            lblStatus.ForeColor = Color.FromArgb(120, 125, 135);
            btnUpdate.Enabled = true;
            btnSkip.Enabled = true;
            btnClose.Text = "以后再说";
            isDownloading = false;
        }

        /// <summary>
        /// Returns true only when updater.exe exists next to the main executable and Process.Start
        /// did not throw. Each failure shows its own message and returns false, so the caller
        /// resets the dialog.
        /// </summary>
        private bool InstallUpdate(string newFilePath)
        {
            try
            {
                string updaterExe = AppVersion.UpdaterPath;
                if (!File.Exists(updaterExe))
                {
                    MessageBox.Show("未找到 updater.exe 更新程序。\n请确保 updater.exe 与主程序在同一目录。",
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // 参数: 新文件路径  旧文件路径
                string args = "\"" + newFilePath + "\" \"" + AppVersion.MainExePath + "\"";
                Process.Start(updaterExe, args);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动更新程序失败:\n" + ex.Message,
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        #endregion
    }

    internal class WebClientEx : WebClient
    {
        public WebClientEx() : base() { }
    }
}
