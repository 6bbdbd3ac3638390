/*
 * Starts the application by running the main window through an ApplicationContext, whose message
 * loop is ended on the next idle pass after that window is disposed.
 */
using System;
using System.Windows.Forms;

namespace GeekUninstaller
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Mono: 在模态对话框中调用 Application.Exit 时主窗口先被释放，退出消息发往已销毁的窗口而丢失，
            // 所以主窗口释放后在空闲时结束消息循环
            ApplicationContext context = new ApplicationContext(new MainForm());
            context.MainForm.Disposed += (s, e) =>
            {
                // Detaching the disposed form stops the context from tracking it.
                context.MainForm = null;
                Application.Idle += (s2, e2) => Application.ExitThread();
            };
            Application.Run(context);
        }
    }
}
