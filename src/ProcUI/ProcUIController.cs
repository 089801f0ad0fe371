/*
 * Handles the PROCUI AutoCAD command by showing one modeless WPF window whose content is a
 * ProcMainControl and whose owner is the AutoCAD main window. The static procUIWindow field is the
 * shared state. A loaded window is brought forward instead of rebuilt, and the field is cleared
 * when the window closes or when building it fails. Window activation, window deactivation and
 * AutoCAD document switches all reach the control's HandleFocusChange: activation passes false,
 * and the other two pass true.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ProcUI
{
    public class ProcUIController
    {

        /// <summary>
        /// This is the single live instance for the session, and null means the next PROCUI call
        /// builds a new window.
        /// </summary>
        private static Window procUIWindow;

        [CommandMethod("PROCUI")]
        public static void ShowProcUI()
        {
            // It is declared outside the try so the catch block can still echo the error to the
            // command line; it stays null when no document is active, and every use is
            // null-conditional.
            Editor ed = null;
            try
            {
                // 获取当前编辑器
                ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\nPROCUI 命令已触发");

                // 使用 Proc_Data.Log 进行日志记录
                bool logInitialized = Proc_Data.Log.Initialize(null);
                string logPath = Proc_Data.DebugLogger.Instance.GetLogFilePath();

                ed?.WriteMessage($"\n日志初始化状态: {(logInitialized ? "成功" : "失败")}");
                ed?.WriteMessage($"\n日志文件路径: {logPath}");

                Proc_Data.Log.Info("开始显示proc ui界面", "ProcUIController");

                // 注册事件
                RegisterEvents();

                // 如果窗口已经存在并且已加载，则激活它
                if (procUIWindow != null && procUIWindow.IsLoaded)
                {
                    // Both checks are needed, because a window that exists but is not yet loaded
                    // falls through and is replaced by a new instance.
                    procUIWindow.Activate();
                    Proc_Data.Log.Info("激活已存在的窗口", "ProcUIController");
                    return;
                }

                // 创建新窗口
                ed?.WriteMessage("\n创建 procUIWindow...");
                procUIWindow = new Window
                {
                    Title = "Proc UI",
                    Width = 450,
                    Height = 750,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // 设置 AutoCAD 窗口为父窗口
                IntPtr acadMainWindow = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;

                var helper = new System.Windows.Interop.WindowInteropHelper(procUIWindow);
                // A WPF Owner property only accepts another WPF Window, so the native AutoCAD
                // handle is attached through the interop helper; this keeps the tool window in
                // front of the AutoCAD frame.
                helper.Owner = acadMainWindow;

                // 创建主控制控件
                ed?.WriteMessage("\n创建 ProcMainControl...");
                var mainControl = new ProcMainControl();

                procUIWindow.Content = mainControl;

                Proc_Data.Log.Debug("已将MainControl设置为窗口的Content", "ProcUIController");

                // 注册窗口事件
                procUIWindow.Closed += (s, e) => {
                    Proc_Data.Log.Info("窗口已关闭", "ProcUIController");
                    // Clearing the field lets the next PROCUI call create a fresh window instead
                    // of activating a closed one.
                    procUIWindow = null;
                };

                // 添加激活和停用事件处理
                procUIWindow.Activated += OnWindowActivated;
                procUIWindow.Deactivated += OnWindowDeactivated;

                // 显示非模态窗口
                ed?.WriteMessage("\n显示 procUIWindow...");
                procUIWindow.Show();
                Proc_Data.Log.Info("窗口已显示", "ProcUIController");
            }
            catch (System.Exception ex)
            {
                Proc_Data.Log.Error($"显示procUIWindow时出错: {ex.Message}\n堆栈: {ex.StackTrace}", "ProcUIController");

                // 在命令行中也输出错误，以便用户可以看到
                ed?.WriteMessage($"\n错误: {ex.Message}");
                ed?.WriteMessage($"\n堆栈: {ex.StackTrace}");

                System.Diagnostics.Debug.WriteLine($"ShowProcUI: 错误 {ex.Message}");
                // Reset here so the next call starts from scratch, and the log opened at the start
                // of this call is closed.
                procUIWindow = null;

                // 关闭日志记录器
                Proc_Data.Log.Close();
            }
        }

        private static void OnWindowActivated(object sender, EventArgs e)

        {
            Proc_Data.Log.Debug("窗口激活事件触发", "ProcUIController");
            var mainControl = (procUIWindow?.Content as ProcMainControl);
            // Gaining focus is signalled with false, the opposite of the deactivation and
            // document-switch handlers.
            mainControl?.HandleFocusChange(false);

            // 确保AutoCAD命令行保持活跃
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            // Redraws the active drawing so the AutoCAD view stays current while focus sits in the
            // tool window.
            ed?.UpdateScreen();
        }

        private static void OnWindowDeactivated(object sender, EventArgs e)
        {
            Proc_Data.Log.Debug("窗口停用事件触发", "ProcUIController");

            var mainControl = (procUIWindow?.Content as ProcMainControl);
            mainControl?.HandleFocusChange(true);

            // 不立即刷新AutoCAD，只在需要时由命令触发
            // 窗口停用后自动转移焦点到AutoCAD，无需强制
        }

         private static void RegisterEvents()
        {
            // 使用不同的变量名避免冲突
            var docManager = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;

            // 监听活动文档变更
            docManager.DocumentActivated += (sender, e) => {
                // Errors are caught and logged so a failure here does not escape into AutoCAD's
                // event dispatch.
                try
                {
                    // 在新文档激活时，强制刷新焦点
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    Proc_Data.Log.Debug("文档激活变更为: " + doc.Name, "ProcUIController");

                    // 强制编辑器获取焦点
                    var ed = doc.Editor;
                    if (ed != null)
                    {
                        // 通知mainControl重置键盘状态
                        var mainControl = (procUIWindow?.Content as ProcMainControl);
                        // Sends the same true signal as deactivation, and only when the new
                        // document has an editor; if no window is open, nothing happens.
                        mainControl?.HandleFocusChange(true);
                    }
                }
                catch (System.Exception ex)
                {
                    Proc_Data.Log.Error($"处理文档激活事件时出错: {ex.Message}", "ProcUIController");
                }

            };
        }
    }
}
