/*
 * Draws point data into the active AutoCAD drawing through the GraphicsCoordinator singleton,
 * keeps its display styles in step with the option controls, and swaps status text as focus moves
 * between AutoCAD and the WPF window. When an option control changes, the new values are written
 * to ModelRegistry first and then read back to rebuild every style. The drawing methods use the
 * same group and category strings that those styles are keyed on. Focus handling acts only on a
 * real change of _autoCADHasFocus. It shares _protectionActive and _savedTabState so that the tab
 * saved on one transition can be selected again on a later one.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using Proc_Data;
using ProcUI;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;


namespace ProcUI
{
    /// <summary>
    /// ProcMainControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ProcMainControl : System.Windows.Controls.UserControl
    {
        #region グラフィック表示メソッド
        // 相関結果の表示
        private void DisplayCorrelationResults(PointPairing.PointCorrelationCoordinator.CorrelationResult result)
        {
            // The graphics switch is tested before the data, and nothing is cleared when it is
            // off, so whatever was drawn before stays on screen.
            if (_graphicsEnabled == false)
            {
                Log.Info("AutoRegen is disabled; skipping correlation results display.", "ProcMainControl");
                return;
            }
            if (result == null || result.ReferencePoints == null || result.TestPoints == null)
            {
                Log.Warning("Skipping correlation results display because the data is incomplete.", "ProcMainControl");
                return;
            }
            try
            {
                // Clearing first means each call replaces the whole display, extracted points
                // included, rather than adding to it.
                GraphicsCoordinator.Instance.ClearGraphics();
                // Only points that carry a CorrespondingPointId are kept. Pairs are then formed by
                // list position, not by matching IDs, so the i-th filtered reference point is
                // joined to the i-th filtered test point.
                var referenceCordinates = result.ReferencePoints.Where(p => p.CorrespondingPointId != null).ToList();
                var testCordinates = result.TestPoints.Where(p => p.CorrespondingPointId != null).ToList();
                // Taking the smaller count keeps both indexes in range. For example, 5 linked
                // reference points and 4 linked test points give pairCount 4, and the fifth
                // reference point is not drawn.
                int pairCount = Math.Min(referenceCordinates.Count, testCordinates.Count);
                for (int i = 0; i < pairCount; i++)
                {
                    var refPoint = referenceCordinates[i];
                    var testPoint = testCordinates[i];
                    // Z is forced to 0, so every marker and line lies in the XY plane whatever the
                    // source coordinates hold.
                    var refPoint3d = new Autodesk.AutoCAD.Geometry.Point3d(refPoint.Coordinates.X, refPoint.Coordinates.Y, 0);
                    // "REF_CORRELATION" with "REF_POINTS", "TEST_POINTS" and "CORRELATION_LINES"
                    // are the same group and category pairs that ApplyGraphicsConfiguration
                    // styles. Renaming them in one place only would break that link.
                    GraphicsCoordinator.Instance.DisplayPoint(refPoint3d, "REF_CORRELATION", "REF_POINTS", refPoint.Id.ToString());
                    var testPoint3d = new Autodesk.AutoCAD.Geometry.Point3d(testPoint.Coordinates.X, testPoint.Coordinates.Y, 0);
                    GraphicsCoordinator.Instance.DisplayPoint(testPoint3d, "REF_CORRELATION", "TEST_POINTS", testPoint.Id.ToString());
                    // The line label is the reference point's residual with three decimals,
                    // formatted in the current culture. For example, 0.12345 becomes "0.123".
                    GraphicsCoordinator.Instance.DisplayLine(refPoint3d, testPoint3d, "REF_CORRELATION", "CORRELATION_LINES", refPoint.Residual.ToString("F3"));
                }
                // If there is no active document, this throws NullReferenceException, which the
                // catch below logs.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                Log.Info($"Displayed {referenceCordinates.Count} correlated pairs.", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error while visualizing correlation results: {ex.Message}", "ProcMainControl");
            }
        }
        // 抽出された点群の表示
        private void DisplayExtractedPoints(System.Collections.Generic.List<Proc_Data.PointData> points)
        {
            try
            {
                // This method does not clear existing graphics itself, so called directly it draws
                // on top of what is already shown; VisualizeExtractedPoints clears first.
                if (_graphicsEnabled == false)
                {
                    Log.Info("AutoRegen is disabled; skipping extracted point display.", "ProcMainControl");
                    return;
                }
                Log.Info("Starting extracted point display logic.", "ProcMainControl");

                // An empty or null list returns before the Regen, so the display is left as it
                // was.
                if (points == null || points.Count == 0)
                {
                    Log.Warning("No points available for display.", "ProcMainControl");
                    return;
                }
                foreach (var point in points)
                {
                    var point3d = new Autodesk.AutoCAD.Geometry.Point3d(point.Coordinates.X, point.Coordinates.Y, 0);
                    // Both group and category are "UNASSIGNED_POINTS", the pair that
                    // ApplyGraphicsConfiguration gives the unassigned color and the test shape.
                    GraphicsCoordinator.Instance.DisplayPoint(point3d, "UNASSIGNED_POINTS", "UNASSIGNED_POINTS", point.Id.ToString());
                }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                Log.Info($"Displayed {points.Count} points.", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error while displaying extracted points: {ex.Message}", "ProcMainControl");
            }
        }
        // GraphicsCoordinator経由でスタイルを適用
        private void ApplyGraphicsConfiguration()
        {
            try
            {
                // Initialisation must run before the GetOption reads below; the same call is also
                // made in SaveGraphicsOptions.
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                double sizeRatio = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<double>("GraphicsSizeFactor");
                // Labels are 1.2 times the marker size, as in the coordinator's default styles.
                double textHeightRatio = sizeRatio * 1.2;
                // The seven color options are read as short indexes. An exception on any one of
                // these reads aborts the whole method before any style is touched.
                short includedColor = GetOption("IncludedColor");
                short removedColor = GetOption("RemovedColor");
                short forcedColor = GetOption("ForcedColor");
                short referenceColor = GetOption("ReferenceColor");
                short testColor = GetOption("TestColor");
                short connectionColor = GetOption("ConnectionColor");
                short unassignedColor = GetOption("UnassignedColor");
                // The global reconfigure runs before the per-category SetStyleConfig calls, so
                // those are the last settings this method applies.
                GraphicsCoordinator.Instance.ReconfigureAllStyles();
                // The included, removed, forced and reference styles belong to the
                // "SYSTEM_GRAPHICS" group. The reference style is also repeated under
                // "REF_CORRELATION" so correlation drawings get the same color and shape.
                GraphicsCoordinator.Instance.SetStyleConfig("SYSTEM_GRAPHICS", "INCLUDED_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = includedColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("IncludedShape") });
                GraphicsCoordinator.Instance.SetStyleConfig("SYSTEM_GRAPHICS", "REMOVED_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = removedColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("RemovedShape") });
                GraphicsCoordinator.Instance.SetStyleConfig("SYSTEM_GRAPHICS", "FORCED_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = forcedColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("ForcedShape") });
                GraphicsCoordinator.Instance.SetStyleConfig("SYSTEM_GRAPHICS", "REF_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = referenceColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("ReferenceShape") });
                GraphicsCoordinator.Instance.SetStyleConfig("REF_CORRELATION", "REF_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = referenceColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("ReferenceShape") });
                GraphicsCoordinator.Instance.SetStyleConfig("REF_CORRELATION", "TEST_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = testColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("TestShape") });
                // Connection lines take ShapeType from ReferenceShape, and the unassigned style
                // below takes TestShape; neither has a shape option of its own.
                GraphicsCoordinator.Instance.SetStyleConfig("REF_CORRELATION", "CORRELATION_LINES", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = connectionColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("ReferenceShape") });
                GraphicsCoordinator.Instance.SetStyleConfig("UNASSIGNED_POINTS", "UNASSIGNED_POINTS", new GraphicsCoordinator.StyleConfig { SizeRatio = sizeRatio, TextHeightRatio = textHeightRatio, ColorIndex = unassignedColor, ShapeType = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<string>("TestShape") });
                Log.Info($"Graphics style configuration complete: SizeRatio={sizeRatio}", "ProcMainControl");
            }
            catch (Exception ex)
            {
                // Styles already set before a failure stay in place, so a failure partway through
                // leaves a mix of new and old styles.
                Log.Error($"Error while configuring graphics styles: {ex.Message}", "ProcMainControl");
            }
        }
        // オプション名から色インデックスを取得
        private short GetOption(string key)
        {
            // This reads a short straight from the registry. It is only used here for color keys.
            var value = PointPairing.PointCorrelationModels.ModelRegistry.GetOption<short>(key);
            return value;
        }

        /// <summary>
        /// 点群可視化
        /// </summary>
        public void VisualizeExtractedPoints(System.Collections.Generic.List<Proc_Data.PointData> extractedPoints)
        {
            try
            {
                // 表示を事前にクリア
                GraphicsCoordinator.Instance.ClearGraphics();
                DisplayExtractedPoints(extractedPoints); // 点群の実際の表示処理

                // With a null list, DisplayExtractedPoints only warns, then this line throws; the
                // catch logs it and the Regen below is skipped. When points are drawn, Regen runs
                // twice, once inside DisplayExtractedPoints and once here.
                Log.Info($"Visualized {extractedPoints.Count} points in AutoCAD.", "ProcMainControl");

                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.Regen();
            }
            catch (Exception ex)
            {
                Log.Error($"Error while visualizing extracted points: {ex.Message}", "ProcMainControl");
            }
        }
        #endregion
        #region 表示オプションのハンドラー

        /// <summary>
        /// CAD表示オプション変更ハンドラ参照
        /// </summary>
        private void InitializeGraphicsOptionHandlers()
        {
            // The size text box commits on LostFocus, so the styles are not rebuilt on every
            // keystroke. The combo boxes use SelectionChanged; its args derive from
            // RoutedEventArgs, which lets one handler serve both events.
            txtGraphicsSizeFactor.LostFocus += OnGraphicsOptionChanged;
            cboReferenceColor.SelectionChanged += OnGraphicsOptionChanged;
            cboTestColor.SelectionChanged += OnGraphicsOptionChanged;
            cboIncludedColor.SelectionChanged += OnGraphicsOptionChanged;
            cboRemovedColor.SelectionChanged += OnGraphicsOptionChanged;
            cboForcedColor.SelectionChanged += OnGraphicsOptionChanged;
            cboConnectionColor.SelectionChanged += OnGraphicsOptionChanged;
            cboReferenceShape.SelectionChanged += OnGraphicsOptionChanged;
            cboTestShape.SelectionChanged += OnGraphicsOptionChanged;
            cboIncludedShape.SelectionChanged += OnGraphicsOptionChanged;
            cboRemovedShape.SelectionChanged += OnGraphicsOptionChanged;
            cboForcedShape.SelectionChanged += OnGraphicsOptionChanged;
        }

        /// <summary>
        /// CAD表示オプション変更時の処理
        /// </summary>
        private void OnGraphicsOptionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Saving must come first, because ApplyGraphicsConfiguration reads its values back
            // from ModelRegistry; in the other order it would apply stale options.
            SaveGraphicsOptions();
            ApplyGraphicsConfiguration();

            Log.Info("CAD表示オプションが変更されました", "ProcMainControl");
        }

        #endregion

        #region グラフィック操作メソッド

        /// <summary>
        /// CAD表示オプションをModelRegistryに保存
        /// </summary>
        private void SaveGraphicsOptions()
        {
            try
            {
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();
                // When LastUsedOptions exists, keys this method does not set are kept as they are.
                // When it is null, a new dictionary holds only the keys written below.
                var options = PointPairing.PointCorrelationModels.ModelRegistry.LastUsedOptions ?? new System.Collections.Generic.Dictionary<string, object>();
                // An indeterminate (null) check state is stored as false.
                options["ShowGraphics"] = chkEnableGraphics.IsChecked ?? false;

                // Text that does not parse in the current culture leaves the previous
                // GraphicsSizeFactor in place, and nothing is reported.
                if (double.TryParse(txtGraphicsSizeFactor.Text, out double sizeFactor))
                {
                    options["GraphicsSizeFactor"] = sizeFactor;
                }

                options["IncludedColor"] = GetColorFromComboBox(cboIncludedColor);
                options["RemovedColor"] = GetColorFromComboBox(cboRemovedColor);
                options["ForcedColor"] = GetColorFromComboBox(cboForcedColor);
                options["ReferenceColor"] = GetColorFromComboBox(cboReferenceColor);
                options["TestColor"] = GetColorFromComboBox(cboTestColor);
                options["ConnectionColor"] = GetColorFromComboBox(cboConnectionColor);
                options["IncludedShape"] = GetShapeFromComboBox(cboIncludedShape);
                options["RemovedShape"] = GetShapeFromComboBox(cboRemovedShape);
                options["ForcedShape"] = GetShapeFromComboBox(cboForcedShape);
                options["ReferenceShape"] = GetShapeFromComboBox(cboReferenceShape);
                options["TestShape"] = GetShapeFromComboBox(cboTestShape);
                // The full dictionary is handed back to the registry in one call after all keys
                // are set.
                PointPairing.PointCorrelationModels.ModelRegistry.SaveOptions(options);
                Log.Info("Saved graphics display options.", "ProcMainControl");
            }
            catch (Exception ex)
            {
                Log.Error($"Error while saving graphics options: {ex.Message}", "ProcMainControl");
            }
        }

        #endregion
    
        #region ビジュアルツリー
        /// <summary>
        /// FindVisualChild - ビジュアルツリーで子要素を検索
        /// </summary>
        private T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            // The search is depth-first and returns the first match in pre-order. The parent
            // itself is never tested, only its descendants.
            if (parent == null)
                return null;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }
            return null;
        }
        #endregion
        
        #region Pair Manager専用メソッド
        /// <summary>
        /// 点群の有無に応じてボタンの有効状態を更新
        /// </summary>
        private void UpdateButtonStates()
        {
            // A list counts as available only when it is non-null and has at least one point; the
            // export and COGO-add buttons follow that state.
            bool refAvailable = (_referencePoints != null && _referencePoints.Count > 0);
            bool testAvailable = (_testPoints != null && _testPoints.Count > 0);

            btnExportRefPoints.IsEnabled = refAvailable;
            btnAddRefCogoPoints.IsEnabled = refAvailable;
            btnExportTestPoints.IsEnabled = testAvailable;
            btnAddTestCogoPoints.IsEnabled = testAvailable;
            // The reject-pair button is always disabled here, whatever the point state.
            btnRejectPair.IsEnabled = false;
        }
        /// <summary>
        /// Pair Manager専用の処理：AutoCADのフォーカス変化を処理
        /// true : AutoCADにフォーカスがある
        /// false: WPFウィンドウにフォーカスがある
        /// </summary>
        public void HandleFocusChange(bool autoCADHasFocus)
        {
            // Only a real transition does anything, so repeated notifications with the same value
            // are ignored.
            if (_autoCADHasFocus == autoCADHasFocus)
                return; // no change

            _autoCADHasFocus = autoCADHasFocus;

            if (autoCADHasFocus)
            {
                Log.Debug("Pair Manager: Protection active -> AutoCAD side.", "ProcMainControl");
                // On the AutoCAD side, the saved tab is recorded and the "Restore Mode" status is
                // shown, but only if protection is currently active.
                RestorePairModeFocus();
            }
            else
            {
                Log.Debug("Pair Manager: Protection released -> back to Pair Manager.", "ProcMainControl");
                // Back in the WPF window, the saved tab is reselected, the buttons are refreshed
                // and "Protection Mode" is shown, followed by a redraw.
                RevertToPairManagerState();

                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // Unlike the drawing methods, this path checks for a missing document, so with
                    // no active document it skips the Regen without logging an error.
                    if (doc != null)
                    {
                        doc.Editor.Regen();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Pair Manager: Error while suppressing Regen: " + ex.Message, "ProcMainControl");
                }
            }
        }

        private void RestorePairModeFocus()
        {
            // Without active protection, nothing is saved or restored.
            if (!_protectionActive) return;

            // The current tab is stored in _savedTabState before the flag is cleared, and
            // SelectCorrelationTab later reselects it.
            NotifySelectedTab();
            Log.Debug("Pair Manager: Restoring AutoCAD-side UI and editing after focus protection.", "ProcMainControl");

            _protectionActive = false;
            RestoreState();
        }

        private void RestoreState()
        {
            if (mainTabControl.SelectedItem is System.Windows.Controls.TabItem tab)
            {
                // Headers are matched as plain strings. A header that is not a string becomes
                // empty, matches no case, and leaves the status unchanged.
                var header = (tab.Header as string) ?? string.Empty;

                switch (header)
                {
                    case "Point Pairing":
                        SetCorrelationStatus("Restore Mode");
                        break;

                    case "Tests":
                        SetPointSelectionStatus("Restore Mode");
                        break;

                    case "Settings":
                        // The Settings tab has no status method of its own, so it writes to the
                        // status bar directly, guarded against a null control.
                        if (txtStatusBar != null) txtStatusBar.Text = "Restore Mode";
                        break;
                }
            }
        }
        private void RevertToPairManagerState()
        {
            Log.Debug("Pair Manager: Reapplying protected UI state.", "ProcMainControl");

            // The tab is reselected before ApplyProtectionState runs, so the status text goes to
            // the restored tab rather than the one shown at the moment.
            SelectCorrelationTab();
            UpdateButtonStates();
            ApplyProtectionState();
        }
        private void ApplyProtectionState()
        {
            if (mainTabControl.SelectedItem is System.Windows.Controls.TabItem tab)
            {
                var header = (tab.Header as string) ?? string.Empty;

                switch (header)
                {
                    case "Point Pairing":
                        SetCorrelationStatus("Protection Mode");
                        break;

                    case "Tests":
                        SetPointSelectionStatus("Protection Mode");
                        break;

                    case "Settings":
                        if (txtStatusBar != null) txtStatusBar.Text = "Protection Mode";
                        break;
                }
            }
        }
        private void NotifySelectedTab()
        {
            // The "as" cast stores null when the selected item is not a TabItem, which later makes
            // SelectCorrelationTab do nothing.
            _savedTabState.SetTab(mainTabControl.SelectedItem as System.Windows.Controls.TabItem);
        }
        private void SelectCorrelationTab()
        {
            // The Contains check skips reselection if the saved tab is no longer among the
            // control's items.
            if (_savedTabState.GetTab() != null &&
                mainTabControl.Items.Contains(_savedTabState.GetTab()))
            {
                mainTabControl.SelectedItem = _savedTabState.GetTab();
            }
        }
        #endregion
    }
}
