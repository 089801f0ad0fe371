using System.Windows;
using System.Windows.Controls;

// AutoCAD/Civil 3D specific namespaces
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Windows.Threading;

namespace ProcUI
{
    /// <summary>
    /// Procrustes Transformation User Control for Civil 3D.
    /// Interaction logic for ProcMainControl.xaml
    /// </summary>
    public partial class ProcMainControl : UserControl
    {
        // Event handler for log level selection
        private void cboLogLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = cboLogLevel.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                // The item's displayed text is stored as the configured level name, so the item
                // content must match the names the config expects.
                string level = selectedItem.Content.ToString();
                Proc_Data.DebugLoggerConfig.Instance.LogLevel = level;
                // The index is cast straight to DebugLogger.LogLevel, so the combo box items must
                // stay in the same order as that enum's members; reordering the items would
                // silently select a different level than the text stored on the line above.
                Proc_Data.DebugLogger.Instance.SetLogLevel((Proc_Data.DebugLogger.LogLevel)cboLogLevel.SelectedIndex);
            }
        }

        // A point can be changed only when it is not in its default state and analysis is available
        private bool CanModifyPoint(Proc_Data.PointData point)
        {
            // Both conditions are required: points still in the default status are refused, as are
            // all points while the start-analysis button is disabled.
            return point.Status != default(Proc_Data.PointStatus) && btnStartAnalysis.IsEnabled;
        }

        /// <summary>
        /// Records a tab's enabled, visible and selected flags so they can be restored after being
        /// changed.
        /// </summary>
        private class TabStateInfo
        {
            public TabItem Tab { get; set; }
            public bool WasEnabled { get; set; }
            public bool WasVisible { get; set; }
            public bool WasSelected { get; set; }
            public void SetTab(TabItem tab) => Tab = tab;
            public TabItem GetTab() => Tab;
        }
    }
}
