/*
 * Drives the main window in-process against registry entries made for each test. It clicks menu
 * items by their text and reads results from the list controls and the first status bar item. The
 * constructor adds two uninstall entries with a display name and one without, and deletes
 * update.cfg so settings start at their defaults; Dispose removes all of it again. Asynchronous
 * work is awaited by pumping Windows Forms messages until a condition holds. The update tests
 * share a local update server through the class fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GeekUninstaller;
using Microsoft.Win32;
using Xunit;

namespace GeekUninstaller.Tests
{
    /// <summary>
    /// 主窗口的各项操作，在测试用的临时 Mono 注册表上 (MONO_REGISTRY_PATH 与 HOME 指向临时目录)
    /// </summary>
    public class MainFormTests : IClassFixture<UpdateServer>, IDisposable
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private static readonly string SettingsPath = Path.Combine(AppVersion.AppDirectory, "update.cfg");
        private readonly UpdateServer server;

        public MainFormTests(UpdateServer server)
        {
            this.server = server;
            File.Delete(SettingsPath);
            // Two named entries in different hives test sorting across hives; NoName has no
            // DisplayName and must not be listed.
            Registry.LocalMachine.CreateSubKey(Uninstall + "PrisaliaTest").SetValue("DisplayName", "Prisalia Test App");
            Registry.LocalMachine.CreateSubKey(Uninstall + "NoName").SetValue("Publisher", "无名");
            Registry.CurrentUser.CreateSubKey(Uninstall + "AaaTool").SetValue("DisplayName", "Aaa Tool");
        }

        public void Dispose()
        {
            File.Delete(SettingsPath);
            // Passing false lets cleanup skip keys a test already deleted or never created.
            foreach (string path in new[] { Uninstall + "PrisaliaTest", Uninstall + "NoName", @"SOFTWARE\Prisalia Test App",
                @"SOFTWARE\PrisaliaRun", @"SOFTWARE\PrisaliaData", @"SOFTWARE\PrisaliaFile" })
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            Registry.CurrentUser.DeleteSubKeyTree(Uninstall + "AaaTool", false);
        }

        private static MainForm Open()
        {
            // The search continuation is scheduled with
            // TaskScheduler.FromCurrentSynchronizationContext, which throws when the thread has no
            // context, so one is installed before each form.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return new MainForm();
        }

        private static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                // Depth-first: each child is tested, then searched into, so the first match in
                // control order is returned.
                T found = c is T && (match == null || match((T)c)) ? (T)c : Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        private static void Click(MainForm form, string text)
        {
            // Looks only one level into each top menu's drop-down; Single fails the test if no
            // item, or more than one, has the text.
            form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>())
                .Single(i => i.Text == text).PerformClick();
        }

        private static string Status(MainForm form)
        {
            // Item 0 is the status label, the first item added to the strip.
            return Find<StatusStrip>(form).Items[0].Text;
        }

        private static void Pump(Func<bool> done, Func<string> state)
        {
            // Waits at most 400 rounds of 50 ms, about 20 seconds, letting queued BeginInvoke
            // calls and the search continuation run; on timeout the state text becomes the failure
            // message.
            for (int i = 0; i < 400 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(done(), state());
        }

        private static void Select(MainForm form, string name)
        {
            ListBox list = Find<ListBox>(form);
            list.SelectedItem = list.Items.Cast<InstalledProgram>().Single(p => p.DisplayName == name);
        }

        [Fact]
        public void Start_ShowsTitleAndInstalledProgramsByName()
        {
            using (MainForm form = Open())
            {
                Assert.Equal("淘米汁 v1.0.1", form.Text);
                // NoName is absent, and the current user entry sorts before the local machine one
                // by name.
                Assert.Equal(new[] { "Aaa Tool", "Prisalia Test App" },
                    Find<ListBox>(form).Items.Cast<InstalledProgram>().Select(p => p.DisplayName));
                Assert.Equal("就绪", Status(form));
            }
        }

        [Fact]
        public void DeleteRegistryEntry_RemovesProgramFromRegistryAndList()
        {
            using (MainForm form = Open())
            {
                Select(form, "Prisalia Test App");
                Click(form, "删除注册表项");

                Assert.Null(Registry.LocalMachine.OpenSubKey(Uninstall + "PrisaliaTest"));
                Assert.Equal(new[] { "Aaa Tool" }, Find<ListBox>(form).Items.Cast<InstalledProgram>().Select(p => p.DisplayName));
                Assert.Equal("已删除注册表项: Prisalia Test App", Status(form));
            }
        }

        [Fact]
        public void SearchResiduals_ListsMatchesThenDeletesOnlyChecked()
        {
            // One key per kind of match: a key named after the program, a value named after it,
            // and two values whose data contain it, one of them a default value.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Prisalia Test App").SetValue("Dir", "x");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PrisaliaRun").SetValue("Prisalia Test App", "run.exe");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PrisaliaData").SetValue("Path", @"C:\Prisalia Test App\a.exe");
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PrisaliaFile").SetValue("", "Prisalia Test App 文件");
            // This subkey matches nothing and must survive deleting its parent's default value.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PrisaliaFile\shell").SetValue("", "open");

            using (MainForm form = Open())
            {
                // Turns the startup update check off before Show, so Shown does not start one
                // during this test.
                UpdateSettings.AutoCheckOnStartup = false;
                form.Show();
                ListView residuals = Find<ListView>(form);
                Select(form, "Prisalia Test App");
                Click(form, "搜索注册表残留");
                // The search runs on a worker task; pumping until the status shows the found count
                // waits for its continuation.
                Pump(() => Status(form).StartsWith("找到"), () => Status(form));

                // Sorted ordinally because search order is not fixed; expects one value-name, two
                // value-data and one key-name match.
                Assert.Equal(new[] { "值名匹配", "值数据匹配", "值数据匹配", "键名匹配" },
                    residuals.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).OrderBy(t => t, StringComparer.Ordinal));
                ListViewItem dataMatch = residuals.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "Path");
                // Unchecking must reach the residual through the ItemChecked handler.
                dataMatch.Checked = false;
                Assert.False(((RegistryResidual)dataMatch.Tag).Selected);

                Click(form, "删除选中残留");

                // The three residuals still checked are deleted, and only the unchecked Path item
                // stays listed.
                Assert.Equal("已删除 3 项残留，失败 0 项", Status(form));
                Assert.Equal(new[] { dataMatch }, residuals.Items.Cast<ListViewItem>());
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Prisalia Test App"));
                Assert.Empty(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PrisaliaRun").GetValueNames());
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PrisaliaData").GetValue("Path"));
                // A default-value match removes only that value; the key and its shell subkey
                // remain.
                Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PrisaliaFile").GetValue(""));
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\PrisaliaFile\shell"));
            }
        }

        [Fact]
        public void AutoCheckMenu_TurnsStartupCheckOffAndOn()
        {
            using (MainForm form = Open())
            {
                // Settings start at their defaults, so the first click turns the startup check off
                // and writes 0, and the second writes 1.
                Click(form, "启动时自动检查更新");
                Assert.Contains("auto_check=0", File.ReadAllLines(SettingsPath));
                Click(form, "启动时自动检查更新");
                Assert.Contains("auto_check=1", File.ReadAllLines(SettingsPath));
            }
        }

        [Fact]
        public void Shown_ChecksForUpdateOnceADay()
        {
            // The server offers the running version, so nothing newer is found; the test only
            // waits for the once-a-day flag to be set.
            server.Write("update.txt", "version=" + AppVersion.Version + "\n");
            using (MainForm form = Open())
            {
                form.Show();
                Pump(() => UpdateSettings.AlreadyCheckedToday, () => Status(form));
            }
        }

        [Fact]
        public void UpdateDialog_CancelDuringDownload_StopsWithoutMessageOrInstall()
        {
            // Two million bytes, so the download is still running when cancel is clicked right
            // after it starts.
            server.Write("cancel.exe", new string('x', 2000000));
            UpdateForm dlg = new UpdateForm(new UpdateInfo { Version = "9.0.0", DownloadUrl = "https://updates.example/down/xiazai/xiezai/cancel.exe" });
            List<string> shown = new List<string>();
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 50 };
            // Every 50 ms, any form other than the dialog is recorded and closed, so another
            // window opened by the dialog fails the test instead of blocking it.
            closer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != dlg).ToList())
                {
                    shown.Add(f.Text);
                    f.Close();
                }
            };
            dlg.Shown += (s, e) =>
            {
                // Both buttons are clicked within the Shown handler, so cancel comes right after
                // the download starts.
                Find<Button>(dlg, b => b.Text == "立即更新").PerformClick();
                Find<Button>(dlg, b => b.Text == "取消").PerformClick();
            };
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            closer.Start();
            dlg.ShowDialog();
            // After the dialog returns, messages are pumped for about two more seconds to catch
            // anything that opens late.
            for (int i = 0; i < 40; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            closer.Stop();

            Assert.Empty(shown);
        }
    }
}
