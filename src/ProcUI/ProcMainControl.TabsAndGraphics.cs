/*
 * Handles the control's tab switching, its report, guide and about buttons, and the switch for
 * temporary point graphics in the drawing. Tab changes are routed by the selected tab's title. The
 * REF tab checks the point counts and refreshes its header, while the processing tab loads the
 * model list and, when correlation results exist, sets the start button and an initial hint text.
 * The start button is decided in two places: UpdateStartAnalysisButtonState looks only at the REF
 * count and _protectionActive, while the processing tab combines ValidateAnalysisConditions with
 * CanStartAnalysis. _graphicsEnabled is the shared graphics flag: SetGraphicsVisibility and the
 * checkbox handlers set it and persist it as ShowGraphics, DisplayAnalysisGraphics draws nothing
 * while it is false, and turning it off or switching tabs while it is off clears the viewports.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using static PointPairing.PointCorrelationCoordinator;
using PointPairing.PointCorrelationModels;
using Proc;
using Proc_Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// בדיקת תנאים להפעלת הניתוח
        /// </summary>
        private bool ValidateAnalysisConditions()
        {
            // Returns true only when both checks pass, and any exception is logged and treated as
            // failure. The first check needs three points in each list of _correlationResult, so 5
            // reference and 2 test points fail. The second only needs the control's own
            // _referencePoints and _testPoints to be non-empty.
            try
            {
                // בדיקה 1: האם יש לפחות 3 נקודות התחלה ב-REF וב-TEST
                if (_correlationResult == null ||
                    _correlationResult.ReferencePoints == null ||
                    _correlationResult.TestPoints == null ||
                    _correlationResult.ReferencePoints.Count < 3 ||
                    _correlationResult.TestPoints.Count < 3)
                {
                    Log.Warning("לא נמצאו מספיק נקודות התחלה (ברירת מחדל 3) ב-REF", "ValidateAnalysisConditions");
                    return false;
                }

                // בדיקה 2: האם נבחרו נקודות התחלה בשני הצדדים
                if (_referencePoints == null || _referencePoints.Count == 0 ||
                    _testPoints == null || _testPoints.Count == 0)
                {
                    Log.Warning("לא ניתן לבצע ניתוח - אין מספיק נקודות מתאימות", "ValidateAnalysisConditions");
                    return false;
                }

                Log.Info("כל תנאי ההפעלה מתקיימים", "ValidateAnalysisConditions");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"בעיה בבדיקת תנאי ההפעלה: {ex.Message}", "ValidateAnalysisConditions");
                return false;
            }
        }

        /// <summary>
        /// Builds a plain-text report from the current correlation result and writes it to a file
        /// the user picks. Nothing is written when there is no result or the dialog is cancelled.
        /// </summary>
        private void BtnExportReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_correlationResult == null)
                {
                    MessageBox.Show("לא ניתן להפיק דוח ללא תוצאות ניתוח",
                        "שגיאה", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The default file name embeds the current local time as yyyyMMdd_HHmmss, so two
                // exports within the same second propose the same name.
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "קובץ טקסט (*.txt)|*.txt",
                    DefaultExt = ".txt",
                    FileName = $"דוח_כיול_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                    Title = "שמירת דוח כיול"
                };

                // ShowDialog returns a nullable bool, and comparing it with true treats both false
                // and null as no save.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // The rows are read with "as", so if the grid's ItemsSource is not a sequence
                    // of PointGridItem the generator receives null instead of rows.
                    var dataItems = dgPoints.ItemsSource as IEnumerable<PointGridItem>;

                    // The report combines the controller, the correlation result, the options last
                    // saved in ModelRegistry and the grid rows.
                    var reportGenerator = new CompReportGenerator(
                        _procController,
                        _correlationResult,
                        ModelRegistry.LastUsedOptions,
                        dataItems);

                    string report = reportGenerator.GenerateReport();

                    // WriteAllText replaces an existing file of that name, so the save dialog's
                    // own overwrite prompt is the only check before that happens.
                    File.WriteAllText(saveFileDialog.FileName, report);

                    MessageBox.Show($"הדוח נשמר בהצלחה ל:\n{saveFileDialog.FileName}",
                        "שמירת דוח", MessageBoxButton.OK, MessageBoxImage.Information);

                    Log.Info($"דוח נשמר בהצלחה ל: {saveFileDialog.FileName}", "BtnExportReport_Click");
                }
            }
            catch (Exception ex)
            {
                // Errors from generating the report or writing the file are logged and shown to
                // the user, and the success message is skipped.
                Log.Error($"שגיאה בהפקת דוח: {ex.Message}", "BtnExportReport_Click");
                MessageBox.Show($"אירעה שגיאה בהפקת הדוח: {ex.Message}",
                    "שגיאה", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// מאפשר הפעלת ניתוח אם יש לפחות 3 נקודות בצד REF
        /// </summary>
        private void UpdateStartAnalysisButtonState()
        {
            // Enables the start button from the REF count and the _protectionActive flag alone.
            // Test points are not counted here, unlike in ValidateAnalysisConditions. For example,
            // 3 REF points with no active protection enable it, while 2 points disable it and post
            // a status asking for at least 3.
            try
            {
                // Leaves the button untouched when it does not exist yet or there are no results,
                // so it keeps whatever state it had before.
                if (btnStartAnalysis == null || _correlationResult == null) return;

                // ספירת נקודות התחלה ב-REF, ללא תלות בסטטוס
                int refPointsCount = _correlationResult.ReferencePoints.Count;

                // הכפתור מופעל רק אם יש 3+ נקודות ואין ניתוח פעיל
                bool isEnabled = refPointsCount >= 3 && !_protectionActive;
                btnStartAnalysis.IsEnabled = isEnabled;

                // הגדרת טקסט לטולטיפ בהתאם למצב
                if (refPointsCount < 3)
                {
                    // The shortage tooltip and status apply only below 3 points. With 3 or more
                    // points but _protectionActive set, the button is disabled while the tooltip
                    // still shows the normal start text.
                    btnStartAnalysis.ToolTip = "לא ניתן להפעיל ניתוח - אין מספיק נקודות התחלה";
                    UpdateStatus($"נמצאו {refPointsCount} נקודות התחלה. נדרשות לפחות 3 נקודות להפעלת ניתוח.");
                }
                else
                {
                    btnStartAnalysis.ToolTip = "התחל ניתוח נקודות";
                }

                Log.Debug($"updateUI: כפתור המשך מופעל: {isEnabled}, נקודות התחלה: {refPointsCount}", "UpdateStartAnalysisButtonState");
            }
            catch (Exception ex)
            {
                Log.Error($"שגיאה בעדכון מצב כפתור ההתחלה: {ex.Message}", "UpdateStartAnalysisButtonState");
            }
        }

        /// <summary>
        /// Opens the technical guide from a Documentation folder beside the executing assembly, and
        /// shows a warning box when the file is not there.
        /// </summary>
        private void BtnTechnical_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // הנתיב היחסי לקובץ המדריך
                string docPath = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "Documentation", "מדריך_טכני.htm");

                if (File.Exists(docPath))
                {
                    // UseShellExecute must be true for Process.Start to open an .htm document with
                    // its associated program rather than try to run it as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = docPath,
                        UseShellExecute = true
                    });
                    Log.Info($"נפתח מדריך טכני: {docPath}", "BtnTechnical_Click");
                }
                else
                {
                    MessageBox.Show($"המדריך הטכני לא נמצא בנתיב:\n{docPath}",
                        "מידע", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Log.Warning($"המדריך הטכני לא נמצא בנתיב: {docPath}", "BtnTechnical_Click");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"שגיאה בפתיחת המדריך הטכני: {ex.Message}", "BtnTechnical_Click");
                MessageBox.Show($"שגיאה בפתיחת המדריך הטכני: {ex.Message}",
                    "שגיאה", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // הצגת חלון אודות
                var aboutDialog = new AboutDialog();
                // Window.GetWindow finds the window hosting this control so the dialog opens owned
                // by it. With no host Window it returns null and the dialog has no owner.
                aboutDialog.Owner = Window.GetWindow(this);
                // ShowDialog blocks until the dialog closes, so the log entry below is written
                // only after it is dismissed.
                aboutDialog.ShowDialog();

                Log.Info("נפתח חלון אודות", "BtnAbout_Click");
            }
            catch (Exception ex)
            {
                Log.Error($"שגיאה בפתיחת חלון אודות: {ex.Message}", "BtnAbout_Click");
                MessageBox.Show($"שגיאה בפתיחת חלון אודות: {ex.Message}",
                    "שגיאה", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Drives per-tab setup on every selection change. SelectionChanged bubbles in WPF, so
        /// selectors inside a tab also raise it here, and the tab is therefore always read from
        /// mainTabControl itself.
        /// </summary>
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // אם הגרפיקה מושבתת, מחק גרפיקה זמנית
                if (!_graphicsEnabled)
                {
                    // While graphics are off, every tab switch clears the viewports, so no
                    // temporary points remain from an earlier display.
                    ClearViewports();
                    Log.Debug("updateUI: מחיקת גרפיקה זמנית בהחלפת טאב", "MainTabControl_SelectionChanged");
                }

                // קבלת הטאב הנבחר
                var selectedTab = mainTabControl.SelectedItem as TabItem;
                // For example, the header "✓ נקודות REF (5)" is trimmed to "נקודות REF (5)" and
                // split at " (" into "נקודות REF", which lands on the REF case. A header without a
                // mark or count passes through unchanged.
                if (selectedTab != null)
                {
                    // Routing is by the header's title, without the "✓ " mark and " (n)" count that
                    // UpdateRefPointsTabHeader adds. A header that is not a string matches no case.
                    string tabName = (selectedTab.Header as string ?? string.Empty).TrimStart('✓', ' ').Split(" (")[0];

                    // טיפול בהחלפת טאבים
                    switch (tabName)
                    {
                        // The settings tab only asks ShowTabHelp for the "Settings" help key.
                        case "הגדרות":
                            ShowTabHelp("Settings");
                            break;

                        case "נקודות REF": // טאב המקור
                            // The status here needs at least 3 points on each side in the
                            // control's own lists, a higher bar than the non-empty check in
                            // ValidateAnalysisConditions.
                            if (_referencePoints == null || _referencePoints.Count < 3 ||
                                _testPoints == null || _testPoints.Count < 3)
                            {
                                UpdateStatus("יש לבחור לפחות 3 נקודות התחלה ב-REF וב-TEST");
                            }
                            else
                            {
                                UpdateStatus("נבחרו מספיק נקודות התחלה");
                            }

                            // עדכון ספירת נקודות בטאב המקור
                            UpdateRefPointsTabHeader();
                            // Initialization is requested before AvailableModels so the model list
                            // is built from an initialized registry. The processing tab runs the
                            // same pair.
                            ModelInitializer.EnsureInitialized();
                            AvailableModels();
                            break;

                        case "עיבוד נקודות מידע": // טאב העיבוד
                            // טעינת רשימת מודלים זמינים
                            ModelInitializer.EnsureInitialized();
                            AvailableModels();

                            // Without results, the status is reset through
                            // SetStatusAfterAnalyze(false) and a message asks the user to run an
                            // analysis first. The button and hint text keep their previous state.
                            if (_correlationResult == null)
                            {
                                Log.Info("אין תוצאות ניתוח לתצוגה", "MainTabControl_SelectionChanged");
                                SetStatusAfterAnalyze(false);
                                MessageBox.Show("לא בוצע ניתוח. יש להפעיל ניתוח קודם.",
                                    "עיבוד נקודות מידע", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                // On this tab the start button needs both
                                // ValidateAnalysisConditions and CanStartAnalysis, which can
                                // disagree with the REF-count rule in
                                // UpdateStartAnalysisButtonState.
                                Log.Info("יש תוצאות ניתוח לתצוגה", "MainTabControl_SelectionChanged");

                                // בדיקת תנאים להפעלת ניתוח
                                bool isValidConditions = ValidateAnalysisConditions();

                                // עדכון כפתור המשך בהתאם לניתוח
                                btnStartAnalysis.IsEnabled = isValidConditions && CanStartAnalysis();

                                // הגדרת תוצאת ניתוח ראשוני
                                var results = _procController.GetIterationResults();
                                // The hint text is written only while no iteration results exist.
                                // Once iterations have run, txtInitialResults keeps its current
                                // text.
                                bool resultInitiated = HasIterationResults();

                                if (!resultInitiated)
                                {
                                    // עדכון תוצאת ניתוח כאשר לא בוצע ניתוח ראשוני
                                    var testPoints = _procController.GetCorelTestPoints();
                                    // A null list from the controller counts the same as an empty
                                    // one.
                                    bool hasTestPoints = testPoints != null && testPoints.Count > 0;

                                    if (hasTestPoints)
                                    {
                                        // ישנם נקודות אך אין עדיין איטרציה
                                        txtInitialResults.Text = "נמצאו נקודות מידע. ניתן להתחיל בתהליך עיבוד.";
                                    }
                                    else
                                    {
                                        // With no test points from the controller, the text
                                        // depends only on isValidConditions. Valid conditions
                                        // invite classifying the TEST points; otherwise the user
                                        // is told to pick at least 3 REF points by hand.
                                        txtInitialResults.Text = isValidConditions ? "נקודות ה-REF תקינות, ניתן לסווג את נקודות ה-TEST" : "נקודות ה-REF לא מספיקות. ניתן לבחור ידנית לפחות 3 נקודות REF";
                                    }
                                }
                            }
                            break;
                    }

                    Log.Debug($"updateUI: בוצעה החלפת טאב ל: {tabName}", "MainTabControl_SelectionChanged");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"שגיאה בטיפול בהחלפת טאב: {ex.Message}", "MainTabControl_SelectionChanged");
                System.Diagnostics.Debug.WriteLine($"שגיאה בטיפול בהחלפת טאב: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the REF point count into the REF tab's header, in the format that
        /// MainTabControl_SelectionChanged strips off again when routing.
        /// </summary>
        private void UpdateRefPointsTabHeader()
        {
            try
            {
                // חיפוש הטאב המתאים
                var refTab = mainTabControl.Items.Cast<TabItem>()
                    .FirstOrDefault(t => (t.Header as string)?.Contains("נקודות REF") == true);

                // The header is changed only when both the tab and the results exist. The tab is
                // found by its title whether or not a "✓" mark and a count were added.
                if (refTab != null && _correlationResult != null)
                {
                    // ספירת נקודות REF
                    int refPointsCount = _correlationResult.ReferencePoints.Count;

                    // For example, 4 reference points give a ✓ mark, the title and "(4)". Zero
                    // points restore the bare title, so an emptied result also removes the mark.
                    if (refPointsCount > 0)
                    {
                        refTab.Header = $"✓ נקודות REF ({refPointsCount})";
                    }
                    else
                    {
                        refTab.Header = "נקודות REF";
                    }
                }
            }
            catch (Exception ex)
            {
                // A null ReferencePoints list surfaces here as an exception and is only logged, so
                // the header stays as it was.
                Log.Error($"שגיאה בעדכון כותרת טאב REF: {ex.Message}", "UpdateRefPointsTabHeader");
            }
        }

        /// <summary>
        /// מציג גרפיקה זמנית של נקודות REF ו-TEST
        /// </summary>
        private void DisplayAnalysisGraphics()
        {
            // Draws the controller's test and reference points as temporary graphics, then
            // regenerates the active drawing. It does nothing while _graphicsEnabled is false or
            // when either list is null or empty.
            try
            {
                if (!_graphicsEnabled)
                {
                    Log.Info("updateUI: הגרפיקה מושבתת - לא מוצגות נקודות", "DisplayAnalysisGraphics");
                    return;
                }

                Log.Info("updateUI: מציג גרפיקה זמנית לנקודות", "DisplayAnalysisGraphics");

                var refPoints = _procController.GetCorelRefPoints();
                var testPoints = _procController.GetCorelTestPoints();

                // Both lists must hold points, so reference points alone, or test points alone,
                // draw nothing.
                if (refPoints == null || testPoints == null || refPoints.Count == 0 || testPoints.Count == 0)
                {
                    Log.Warning("לא קיימות נקודות TEST/REF להצגה", "DisplayAnalysisGraphics");
                    return;
                }

                // הצגת נקודות ה-TEST לפי הסטטוס שלהן
                foreach (var point in testPoints)
                {
                    // Only X and Y are used, and each point is drawn at Z = 0.
                    var point3d = new Point3d(point.Coordinates.X, point.Coordinates.Y, 0.0);
                    // Each status maps to its own category string, with the point's Id as label. A
                    // status other than Included, Removed or Forced is skipped and not drawn.
                    switch (point.Status)
                    {
                        case PointStatus.Included:
                            GraphicsCoordinator.Instance.DisplayPoint(point3d, "SYSTEM_GRAPHICS", "INCLUDED_POINTS", point.Id.ToString());
                            break;
                        case PointStatus.Removed:
                            GraphicsCoordinator.Instance.DisplayPoint(point3d, "SYSTEM_GRAPHICS", "REMOVED_POINTS", point.Id.ToString());
                            break;
                        case PointStatus.Forced:
                            GraphicsCoordinator.Instance.DisplayPoint(point3d, "SYSTEM_GRAPHICS", "FORCED_POINTS", point.Id.ToString());
                            break;
                    }
                }

                // הצגת נקודות ה-REF
                foreach (var point in refPoints)
                {
                    // Reference points are drawn after the test points, all in one category
                    // whatever their status.
                    var point3d = new Point3d(point.Coordinates.X, point.Coordinates.Y, 0.0);
                    GraphicsCoordinator.Instance.DisplayPoint(point3d, "SYSTEM_GRAPHICS", "REF_POINTS", point.Id.ToString());
                }

                // עדכון תצוגת הגרפיקה
                Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                // The drawing is regenerated once, after all points are passed on and before this
                // count is logged. If there is no active document, that access throws and ends in
                // the catch below.
                Log.Info($"updateUI: הוצגה גרפיקה זמנית: {refPoints.Count} נקודות REF, {testPoints.Count} נקודות TEST", "DisplayAnalysisGraphics");
            }
            catch (Exception ex)
            {
                Log.Error($"שגיאה בהוספת גרפיקה זמנית: {ex.Message}", "DisplayAnalysisGraphics");
            }
        }

        /// <summary>
        /// מגדיר את מצב תצוגת הגרפיקה בהתבסס על הפעלת המשתמש
        /// </summary>
        /// <param name="visible">האם להפעיל את הגרפיקה</param>
        public void SetGraphicsVisibility(bool visible)
        {
            // Sets the graphics flag from code and keeps the checkbox in step with it. It also
            // saves the choice as the ShowGraphics option and clears the viewports when hiding.
            try
            {
                _graphicsEnabled = visible;

                // IsChecked is nullable, so an indeterminate box counts as unchecked. The box is
                // touched only when its shown state differs from the requested one.
                if (chkEnableGraphics != null && (chkEnableGraphics.IsChecked ?? false) != visible)
                {
                    // The handlers are detached while IsChecked is set, so the change does not run
                    // ChkEnableGraphics_Checked or _Unchecked. Those would save the option a
                    // second time and, on hide, clear the viewports twice. They are reattached
                    // right after.
                    chkEnableGraphics.Checked -= ChkEnableGraphics_Checked;
                    chkEnableGraphics.Unchecked -= ChkEnableGraphics_Unchecked;
                    chkEnableGraphics.IsChecked = visible;
                    chkEnableGraphics.Checked += ChkEnableGraphics_Checked;
                    chkEnableGraphics.Unchecked += ChkEnableGraphics_Unchecked;
                }

                // שמירת אפשרויות הגדרות
                ModelInitializer.EnsureInitialized();

                // When no options were saved before, a new dictionary holding only ShowGraphics is
                // saved. Otherwise the existing options are saved with ShowGraphics updated.
                var options = ModelRegistry.LastUsedOptions ?? new Dictionary<string, object>();
                options["ShowGraphics"] = visible;
                ModelRegistry.SaveOptions(options);

                // Showing graphics draws nothing here; points appear the next time
                // DisplayAnalysisGraphics runs.
                if (!visible)
                {
                    // אם הגרפיקה מושבתת, מחק אותה מיד
                    ClearViewports();
                }

                Log.Info($"הגדרת מצב גרפיקה: {visible}", "SetGraphicsVisibility");
            }
            catch (Exception ex)
            {
                Log.Error($"שגיאה בהגדרת מצב גרפיקה: {ex.Message}", "SetGraphicsVisibility");
            }
        }

        /// <summary>
        /// מטפל בהפעלת הגדרת הגרפיקה
        /// </summary>
        private void ChkEnableGraphics_Checked(object sender, RoutedEventArgs e)
        {
            // Handles the user checking the box: the flag is set and saved without drawing any
            // points yet. Initialization runs first because the saved options come from
            // ModelRegistry.
            ModelInitializer.EnsureInitialized();

            _graphicsEnabled = true;
            var options = ModelRegistry.LastUsedOptions ?? new Dictionary<string, object>();
            options["ShowGraphics"] = true;
            ModelRegistry.SaveOptions(options);

            Log.Info("הופעלה גרפיקה זמנית", "ChkEnableGraphics_Checked");
        }

        /// <summary>
        /// מטפל בהשבתת הגדרת הגרפיקה
        /// </summary>
        private void ChkEnableGraphics_Unchecked(object sender, RoutedEventArgs e)
        {
            // Handles the user clearing the box. Besides saving ShowGraphics as false, it clears
            // the viewports right away, as SetGraphicsVisibility does when hiding.
            ModelInitializer.EnsureInitialized();

            _graphicsEnabled = false;
            var options = ModelRegistry.LastUsedOptions ?? new Dictionary<string, object>();
            options["ShowGraphics"] = false;
            ModelRegistry.SaveOptions(options);

            // מחיקת גרפיקה זמנית בעת השבתת הטוגל
            ClearViewports();
            Log.Info("השבתת גרפיקה זמנית", "ChkEnableGraphics_Unchecked");
        }
    }
}
