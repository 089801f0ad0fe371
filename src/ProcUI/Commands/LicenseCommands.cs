/*
 * Defines four AutoCAD commands for managing the license. Each one is a thin wrapper over the
 * static LemonSqueezyLicense class or an ActivationDialog window. The status and diagnostics
 * commands only print what LemonSqueezyLicense reports to the active document's command line.
 * Activation shows a modal dialog and reports the result. Deactivation asks for Yes/No
 * confirmation and then deletes the license file. Every command except activation returns at once
 * when no drawing is open.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using ProcUI.Licensing;

namespace ProcUI.Commands
{
    /// <summary>
    /// The command methods are instance methods, so AutoCAD creates an instance of this class to
    /// call them.
    /// </summary>
    public class LicenseCommands
    {
        [CommandMethod("PROCLICENSESTATUS")]
        public void ShowLicenseStatus()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            doc.Editor.WriteMessage("\n=== ProcUI License Status ===");
            // The flag prints as True or False.
            doc.Editor.WriteMessage($"\nLicensed: {LemonSqueezyLicense.IsLicensed}\n");
            doc.Editor.WriteMessage($"\nStatus: {LemonSqueezyLicense.StatusMessage}\n");
            doc.Editor.WriteMessage($"\nLicense File: {LemonSqueezyLicense.GetLicenseFilePath()}\n");
        }

        [CommandMethod("PROCLICENSEDIAG")]
        public void ShowDiagnostics()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            string diagnosticInfo = LemonSqueezyLicense.GetDiagnosticInfo();
            doc.Editor.WriteMessage($"\n{diagnosticInfo}\n");
        }
        
        [CommandMethod("PROCACTIVATE")]
        public void ActivateLicense()
        {
            try
            {
                // Use the activation dialog
                var activationDialog = new ActivationDialog();
                // ShowDialog blocks until the window closes and gives true only when the dialog
                // sets a true DialogResult.
                bool? result = activationDialog.ShowDialog();
                
                // The active document is read after the dialog closes, so messages go to whichever
                // drawing is current at that point.
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // Check if activation succeeded
                    if (result == true && activationDialog.ActivationSucceeded)
                    {
                        doc.Editor.WriteMessage("\nLicense has been successfully activated.");
                        
                        // Show a message to the user
                        doc.Editor.WriteMessage("\nPlease restart AutoCAD if ProcUI functionality doesn't work.");
                    }
                    else
                    {
                        // Activation failed or was canceled
                        doc.Editor.WriteMessage("\nLicense activation was canceled or failed.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // This covers exceptions from creating or showing the dialog; they are printed,
                // not thrown to AutoCAD.
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage($"\nError during license activation: {ex.Message}\n");
                }
            }
        }

        [CommandMethod("PROCDEACTIVATE")]
        public void DeactivateLicense()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The modal WPF box blocks the command until the user answers.
            var result = System.Windows.MessageBox.Show(
                "Ready to deactivate ProcUI license?\n\nClick Yes to remove license and move to new machine.\nYou can then activate with the same key on another machine.",
                "ProcUI License Deactivation",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning
            );

            // Answering No does nothing and prints no message.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                LemonSqueezyLicense.DeleteLicenseFile();

                doc.Editor.WriteMessage("\nLicense has been deactivated locally. You can now use it on another machine.");
            }
        }
    }
}
