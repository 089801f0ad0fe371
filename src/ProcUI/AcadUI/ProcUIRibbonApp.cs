/*
 * Adds a custom tab to the AutoCAD ribbon with one panel holding two large buttons, and defines
 * the PROCHELP command. When AutoCAD loads the plug-in, ProcRibbonApp builds the tab right away if
 * the ribbon exists, or else listens for application Idle events until it does and then stops
 * listening. Each button holds a command string in CommandParameter. ProcCommandHandler adds a
 * newline to that string and sends it to the active document, so a click runs PROCACTIVATE or
 * PROCHELP. Button images are read from embedded resources; a missing resource leaves the image
 * null.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Windows;
using System.Windows;
using System.Windows.Input;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace ProcUI.AcadUI
{
    public static class RibbonManager
    {
        /// <summary>
        /// The only shown caller is ProcRibbonApp, which calls this once ComponentManager.Ribbon is
        /// non-null; the last line depends on that.
        /// </summary>
        public static void Initialize()
        {
            Debug.WriteLine("Creating ribbon tab...");

            // Create the button group
            RibbonButton activateButton = new RibbonButton
            {
                Id = "PROCUI_ACTIVATE",
                Text = "Activate License\nEnter or Reactivate\nlicense key",
                ShowText = true,
                CommandParameter = "PROCACTIVATE ",
                CommandHandler = new ProcCommandHandler(),
                Size = RibbonItemSize.Large,
                LargeImage = LoadImage("Activate License"),
                Image = LoadImage("Activate License")
            };

            RibbonButton helpButton = new RibbonButton
            {
                Id = "PROCUI_HELP",
                Text = "Help",
                ShowText = true,
                CommandParameter = "PROCHELP ",
                CommandHandler = new ProcCommandHandler(),
                Size = RibbonItemSize.Large,
                LargeImage = LoadImage("Help"),
                Image = LoadImage("Help")
            };

            // Create a panel for the buttons
            RibbonPanelSource panelSource = new RibbonPanelSource
            {
                Title = "Dallafen License",
                Id = "PROCUI_PANEL"
            };

            // Create a row panel to stack the buttons vertically
            RibbonRowPanel rowPanel = new RibbonRowPanel();
            // Row panels lay items side by side, so the row break below is what puts the help
            // button under the activate button.
            rowPanel.IsTopJustified = true;  // Align items at top
            rowPanel.Items.Add(activateButton);
            // Add a row break to force vertical stacking
            rowPanel.Items.Add(new RibbonRowBreak());
            rowPanel.Items.Add(helpButton);
            panelSource.Items.Add(rowPanel);

            // A tab holds RibbonPanel objects, not sources, so the source is wrapped here before
            // it is added to the tab.
            RibbonPanel panel = new RibbonPanel();
            panel.Source = panelSource;
            panel.Id = "PROCUI_PANEL_CONTAINER";

            // Create the tab
            RibbonTab newTab = new RibbonTab
            {
                Title = "Dallafen",
                Panels = { panel },
                Id = "PROCUI_TAB"
            };

            // Add the tab to the ribbon
            ComponentManager.Ribbon.Tabs.Add(newTab);
        }

        /// <summary>
        /// Builds the resource name by joining the prefix and the given name exactly, with no
        /// extension added; for example, "Help" becomes "ProcUI.Resources.Help". It returns null
        /// when the resource is not found or when anything throws, and the button then shows no
        /// image.
        /// </summary>
        private static BitmapImage LoadImage(string imageName)
        {
            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                string resourceName = "ProcUI.Resources." + imageName;

                using (Stream imageStream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    if (imageStream == null)
                    {
                        return null;
                    }

                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = imageStream;
                    // OnLoad decodes all pixels during EndInit, so the bitmap stays usable after
                    // the using block disposes the stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    // Freezing makes the bitmap read-only, which lets threads other than the one
                    // that created it use it.
                    bitmapImage.Freeze();
                    return bitmapImage;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens a fixed HTML file from a Documentation folder next to the plug-in assembly, using
        /// the program the shell associates with that file type.
        /// </summary>
        [CommandMethod("PROCHELP")]
        public static void ShowHelp()
        {
            // This may be null when no drawing is open; the null-conditional calls below then skip
            // the messages, but the file is still opened.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                string docPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Documentation", "מדריך_טכני.htm");

                if (File.Exists(docPath))
                {
                    doc?.Editor.WriteMessage($"\nOpening technical manual: {docPath}\n");
                    // UseShellExecute must be true to open a document file, rather than an
                    // executable, through its file association.
                    Process.Start(new ProcessStartInfo { FileName = docPath, UseShellExecute = true });
                }
                else
                {
                    doc?.Editor.WriteMessage($"\nTechnical manual not found: {docPath}\n");
                }
            }
            catch (System.Exception ex)
            {
                doc?.Editor.WriteMessage($"\nError opening technical manual: {ex.Message}\n");
            }
        }
    }

    public class ProcRibbonApp : IExtensionApplication
    {
        public void Initialize()
        {
            // AutoCAD may load the plug-in before its ribbon exists; the tab is then built on the
            // first idle after the ribbon is there.
            if (ComponentManager.Ribbon != null)
            {
                RibbonManager.Initialize();
            }
            else
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            }
        }

        /// <summary>
        /// Idle fires again and again. The handler unsubscribes before it builds the tab, so the
        /// tab is added only once.
        /// </summary>
        private void OnIdle(object sender, EventArgs e)
        {
            if (ComponentManager.Ribbon == null) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            RibbonManager.Initialize();
        }

        /// <summary>
        /// Nothing is undone on unload; the tab stays on the ribbon.
        /// </summary>
        public void Terminate()
        {
        }
    }

    /// <summary>
    /// The ribbon calls Execute with the clicked item as its parameter, so the button's own
    /// CommandParameter decides which command runs.
    /// </summary>
    public class ProcCommandHandler : ICommand
    {
        public bool CanExecute(object parameter)
        {
            // Buttons are always enabled, and CanExecuteChanged is never raised.
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // Any parameter that is not a RibbonButton is ignored without a message.
            if (parameter is RibbonButton button)
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // The cast expects CommandParameter to be a string; for example, "PROCHELP "
                    // becomes "PROCHELP " plus a newline.
                    string command = (string)button.CommandParameter + "\n";
                    // The string is queued to the command line, with the document activated and
                    // the command echoed, and runs after this handler returns.
                    doc.SendStringToExecute(command, true, false, true);
                }
            }
        }
    }
}
