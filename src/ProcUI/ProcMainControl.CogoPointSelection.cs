using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;
using Proc_Data;
using PointPairing;
using PointPairing.PointCorrelationModels;

namespace ProcUI;

public partial class ProcMainControl : UserControl
{
    // ========== 点提取事件处理程序 ==========
    private void btnExtractRefPoints_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the editor prompts or the extraction tools ends here as an error box
        // and a failed status.
        try
        {
            // 更新选择状态
            UpdatePointSelectionStatus("正在提取基准点...");
            
            // MdiActiveDocument is null when no drawing is open; the null-conditional then leaves
            // ed null instead of throwing, and the check below reports it.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null)
            {
                System.Windows.MessageBox.Show("无法获取当前文档编辑器", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The source is chosen by the displayed Content text of the selected item; with
            // nothing selected sourceType is null, and ProcessPointsFromSource shows its
            // unknown-source message and returns an empty list.
            string sourceType = (cboRefPointSource.SelectedItem as ComboBoxItem)?.Content.ToString();

            // The result replaces the previous reference list even when it is empty, so a
            // cancelled prompt clears points extracted earlier.
            _referencePoints = ProcessPointsFromSource(ed, sourceType, "REF");
            
            // 更新列表视图
            lvRefPoints.ItemsSource = null;
            // Clearing ItemsSource first forces the ListView to rebind, because List<T> raises no
            // change notifications and reassigning an equal reference would not refresh the rows.
            lvRefPoints.ItemsSource = _referencePoints;
            
            // 更新UI状态
            if (_referencePoints != null && _referencePoints.Count > 0)
            {
                // The header carries the count, e.g. 12 points gives "(12个)".
                txtRefPointsExpander.Text = $"基准点数据 ({_referencePoints.Count}个)";
                btnExportRefPoints.IsEnabled = true;
                btnAddRefCogoPoints.IsEnabled = true;
                // The auto-process button needs at least three points in both lists, so it may
                // stay disabled here until the other list has been extracted.
                UpdateAutoProcessButtonState();
                UpdatePointSelectionStatus($"成功提取 {_referencePoints.Count} 个基准点");
            }
            else
            {
                // The export and add buttons are disabled because their handlers refuse an empty
                // list anyway.
                txtRefPointsExpander.Text = "基准点数据 (0个)";
                btnExportRefPoints.IsEnabled = false;
                btnAddRefCogoPoints.IsEnabled = false;
                UpdatePointSelectionStatus("未提取到基准点数据");
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show($"提取基准点时发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdatePointSelectionStatus("基准点提取失败");
        }
    }

    private void btnExtractTestPoints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 更新选择状态
            UpdatePointSelectionStatus("正在提取检验点...");
            
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null)
            {
                System.Windows.MessageBox.Show("无法获取当前文档编辑器", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string sourceType = (cboTestPointSource.SelectedItem as ComboBoxItem)?.Content.ToString();

            // With auto-generation, this call consumes _cachedTestPoints left by a previous
            // reference extraction.
            _testPoints = ProcessPointsFromSource(ed, sourceType, "TEST");
            
            // 更新列表视图
            lvTestPoints.ItemsSource = null;
            lvTestPoints.ItemsSource = _testPoints;
            
            // 更新UI状态
            if (_testPoints != null && _testPoints.Count > 0)
            {
                txtTestPointsExpander.Text = $"检验点数据 ({_testPoints.Count}个)";
                btnExportTestPoints.IsEnabled = true;
                btnAddTestCogoPoints.IsEnabled = true;
                UpdateAutoProcessButtonState();
                UpdatePointSelectionStatus($"成功提取 {_testPoints.Count} 个检验点");
            }
            else
            {
                txtTestPointsExpander.Text = "检验点数据 (0个)";
                btnExportTestPoints.IsEnabled = false;
                btnAddTestCogoPoints.IsEnabled = false;
                UpdatePointSelectionStatus("未提取到检验点数据");
            }
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show($"提取检验点时发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdatePointSelectionStatus("检验点提取失败");
        }
    }

    /// <summary>
    /// Returns the points from the chosen source; pointType "REF" selects reference options, and
    /// any other value is treated as the test side. When _graphicsEnabled is set, a non-empty
    /// result is also drawn through VisualizeExtractedPoints.
    /// </summary>
    private List<PointData> ProcessPointsFromSource(Editor ed, string sourceType, string pointType)
    {
        // Starts as an empty list, so the default branch returns an empty list rather than null.
        List<PointData> points = new List<PointData>();
        
        switch (sourceType)
        {
            case "选择Civil点":
                PointPairing.CivilPointSelectionTool tool = new PointPairing.CivilPointSelectionTool();
                points = tool.SelectCivilPoints();  // CAD中选择测量点
                break;

            case "选择Entity点":
                //先处理方案1：选择实体后提取
                PointPairing.EntityPointExtraction entityPointExtraction = new PointPairing.EntityPointExtraction();

                // 询问用户选择方式
                PromptKeywordOptions selectOpts = new PromptKeywordOptions("\n选择方式 [选择实体(S)/提取全部(A)]: ");
                // Global keyword names are "Select" and "All"; since none is allowed, pressing
                // Enter takes the default "Select".
                selectOpts.Keywords.Add("Select");
                selectOpts.Keywords.Add("All");
                selectOpts.Keywords.Default = "Select";
                selectOpts.AllowNone = false;

                PromptResult keywordResult = ed.GetKeywords(selectOpts);
                // Any status other than OK, such as Esc, returns an empty list before the models
                // are initialised or any option is read.
                if (keywordResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    return new List<PointData>(); // 用户取消

                // 确保模型已初始化
                PointPairing.PointCorrelationModels.ModelInitializer.EnsureInitialized();

                // 读取选项
                bool includeXrefs = false;
                // Every branch below assigns tolerance, so it is always set before extraction.
                double tolerance;

                if (pointType == "REF")
                {
                    // The null-conditional and ?? false treat both a missing check box and an
                    // indeterminate (null) IsChecked as "exclude xrefs".
                    includeXrefs = chkRefIncludeXrefs?.IsChecked ?? false;
                    // A typed value is used only if the box exists, parses as a double and is
                    // strictly positive: "0.5" gives 0.5, while "0", "-1" or "abc" fall back to
                    // the registry default.
                    if (txtRefTolerance != null && double.TryParse(txtRefTolerance.Text, out double refTolerance) && refTolerance > 0)
                    {
                        tolerance = refTolerance;
                    }
                    else
                    {
                        // The registry is read only after EnsureInitialized has run above; the
                        // reference side uses its own tolerance key.
                        tolerance = ModelRegistry.GetOption<double>(KnownModelPropertyKeys.DistanceToleranceValue);
                    }
                }
                else
                {
                    includeXrefs = chkTestIncludeXrefs?.IsChecked ?? false;
                    if (txtTestTolerance != null && double.TryParse(txtTestTolerance.Text, out double testTolerance) && testTolerance > 0)
                    {
                        tolerance = testTolerance;
                    }
                    else
                    {
                        // The test side falls back to a separate key, so reference and test
                        // tolerances can differ.
                        tolerance = ModelRegistry.GetOption<double>(KnownModelPropertyKeys.TestDistanceToleranceValue);
                    }
                }
                
                // StringResult holds the global keyword name, so any value other than "Select"
                // (that is, "All") scans all visible entities.
                if (keywordResult.StringResult == "Select")
                {
                    // 用户选择了"选择实体"
                    points = entityPointExtraction.ExtractPointsFromSelection(includeXrefs, tolerance);
                }
                else
                {
                    // 用户选择了"提取全部"
                    points = entityPointExtraction.ExtractPointsFromAllVisible(includeXrefs, tolerance);
                }
                break;

            case "用PointGroup刷新":
                // 方案3：通过PointGroup获取点
                CivilPointSelectionTool civilTool = new CivilPointSelectionTool();
                // This source reads its points through the Civil tool rather than through a prompt
                // on ed.
                points = civilTool.GetPointsFromPointGroup();
                break;

            case "自动生成点":
                // 方案4：代码生成测试点
                if (pointType == "REF")
                {
                    // 调用类库中的共享方法 [PointSetGenerator.GetPointSets]
                    var pointSets = PointPairing.PointSetGenerator.GetPointSets(true);

                    // GetPointSets(true) returns a pair: Item1 becomes the reference result and
                    // Item2 is kept in _cachedTestPoints for the next test extraction.
                    var refPointsResult = pointSets.Item1;
                    var testPointsResult = pointSets.Item2;
                    _cachedTestPoints = testPointsResult;
                    points = refPointsResult;
                }
                else
                {
                    // 检验点请求时：直接用之前缓存的第二个列表作为测试点。
                    if (_cachedTestPoints != null && _cachedTestPoints.Count > 0)
                    {
                        // The cached set is handed over once and then cleared, so a second test
                        // extraction without a new reference extraction takes the regeneration
                        // branch.
                        points = _cachedTestPoints;
                        _cachedTestPoints = null; // 清除缓存。
                    }
                    else
                    {
                        // 通过CAD命令行提示用户。
                        ed?.WriteMessage("\n已自动生成基准点和检验点，请手动重新执行“检验点”命令以获取检验点。");
                        
                        // 如果检验点列表为空，重新生成一对新数据
                        var pointSets = PointPairing.PointSetGenerator.GetPointSets(false);
                        
                        var refPointsResult = pointSets.Item1;
                        var testPointsResult = pointSets.Item2;
                        // No cached set exists, so a fresh pair is generated with false and only
                        // its second list is returned; these test points were not produced
                        // together with the current reference list.
                        points = testPointsResult;
                    }
                }
                break;

            default:
                // Reached for unknown text or a null sourceType; points stays as the empty list
                // created above.
                System.Windows.MessageBox.Show($"未知的点提取方式: {sourceType}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                break;
        }
        
        // 启用自动可视化时，显示提取到的点。
        if (_graphicsEnabled && points.Count > 0)
        {
            // Drawing is skipped for empty results, so a cancelled selection puts nothing on
            // screen.
            VisualizeExtractedPoints(points);
        }

        return points;
    }

    /// <summary>
    /// 创造虚拟点位。
    /// </summary>
    private List<PointData> GeneratePointsExtraction(int count, int start = 1)
    {
        // Builds count points with ids start through start + count - 1, e.g. count 3 and start 5
        // give ids 5, 6 and 7.
        List<PointData> generatedPoints = new List<PointData>();
        // A new Random is created on every call, so each call yields a different layout.
        Random random = new Random();
        
        for (int i = 0; i < count; i++)
        {
            // NextDouble is in [0, 1), so both coordinates fall in [0, 100).
            double x = random.NextDouble() * 100; // 0-100范围内的随机X坐标
            double y = random.NextDouble() * 100; // 0-100范围内的随机Y坐标
            
            generatedPoints.Add(new PointData(
                start + i,
                new Point2d(x, y)
            ));
        }

        return generatedPoints;
    }

    private void btnExportRefPoints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Export needs at least one point; a null or empty list ends with an information box.
            if (_referencePoints == null || _referencePoints.Count == 0)
            {
                System.Windows.MessageBox.Show("基准点为空，请先提取点数据", "信息", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 导出基准点
            ExportPointsToFile(_referencePoints);

            // 更新状态
            UpdatePointSelectionStatus("基准点数据已导出");
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show($"导出基准点时发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdatePointSelectionStatus("基准点导出失败");
        }
    }

    private void btnExportTestPoints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same guard as the reference export, applied to _testPoints.
            if (_testPoints == null || _testPoints.Count == 0)
            {
                System.Windows.MessageBox.Show("检测点为空混和空列表，请先提取点数据", "信息", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 导出检测点
            ExportPointsToFile(_testPoints);

            // 更新状态
            UpdatePointSelectionStatus("正在处理转换数据");
        }
        catch (System.Exception ex)
        {
            System.Windows.MessageBox.Show($"导出检测点时发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdatePointSelectionStatus("检测点导出失败");
        }
    }

    /// <summary>
    /// Writes a CSV through a save dialog; cancelling the dialog writes nothing and shows no
    /// message. With points2, rows are paired by index over points.Count, so points2 must hold at
    /// least that many entries, and the residual column comes from the first list.
    /// </summary>
    private void ExportPointsToFile(List<PointData> points, List<PointData> points2 = null)
    {
        // 导出点数据到CSV
        SaveFileDialog saveFileDialog = new SaveFileDialog
        {
            Filter = "CSV文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
            DefaultExt = "csv",
            Title = "保存点数据"
        };
        
        // ShowDialog returns bool?, and only an explicit true proceeds.
        if (saveFileDialog.ShowDialog() == true)
        {
            string filePath = saveFileDialog.FileName;
            
            // StreamWriter(path) overwrites any existing file; the using block flushes and closes
            // it before the completion message.
            using (var writer = new StreamWriter(filePath))
            {
                // 检查是否有可用的第二组点数据
                if (points2 != null)
                {
                    // 写入带有两组数据的表头
                    writer.WriteLine("id,原X,原Y,参X,参Y,残差");
                    
                    // 写入两组点数据
                    for (int i = 0; i < points.Count; i++)
                    {
                        // Columns are id, first-list X/Y, second-list X/Y and the first list's
                        // residual, in the same order as the header above.
                        writer.WriteLine($"{points[i].Id}," +
                                       $"{points[i].Coordinates.X}," +
                                       $"{points[i].Coordinates.Y}," +
                                       $"{points2[i].Coordinates.X}," +
                                       $"{points2[i].Coordinates.Y}," +
                                       $"{points[i].Residual}");
                    }
                }
                else
                {
                    // 只有一组点数据
                    writer.WriteLine("id,X,Y,Status");
                    foreach (var point in points)
                    {
                        // Single-list rows follow the "id,X,Y,Status" header, one line per point
                        // in list order.
                        writer.WriteLine($"{point.Id},{point.Coordinates.X},{point.Coordinates.Y},{point.Status}");
                    }
                }
            }
            
            // Shown only after the writer is disposed, so the reported file is complete.
            System.Windows.MessageBox.Show($"点数据已成功导出到: {filePath}", "导出完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Adds reference points only when the list is non-empty and HasActiveProject succeeds, then
    /// calls PushPointsToCivil3D with "EG" as its second argument.
    /// </summary>
    private void btnAddRefCogoPoints_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_referencePoints == null || _referencePoints.Count == 0)
            {
                System.Windows.MessageBox.Show("基准点数据为空，请先提取点数据", "信息", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 检查点数据上下文
            if (!HasActiveProject())
            {
                // Both add handlers log under the same tag, so log entries do not show which list
                // failed.
                Log.Error("点数据上下文检查失败", "btnAddCogoPoints_Click");
                System.Windows.MessageBox.Show("无法添加点：当前文档上下文无效", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 将基准点添加到Civil 3D数据库
            PushPointsToCivil3D(_referencePoints, "EG");
        }
        catch (System.Exception ex)
        {
            Log.Error($"添加测量点到数据库时发生错误: {ex.Message}", "btnAddCogoPoints_Click");
            System.Windows.MessageBox.Show($"添加测量点到数据库时发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void FilePathComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void ImportComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Same checks as the reference add, but pushes _testPoints with "检测点" as the second argument.
    /// </summary>
    private void btnAddTestCogoPoints_Click(object sender, RoutedEventArgs e)
    {
        // 添加检测点到Civil 3D数据库
        try
        {
            if (_testPoints == null || _testPoints.Count == 0)
            {
                System.Windows.MessageBox.Show("检测点数据为空，请先提取点数据", "信息", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 检查点数据上下文
            if (!HasActiveProject())
            {
                Log.Error("点数据上下文检查失败", "btnAddCogoPoints_Click");
                System.Windows.MessageBox.Show("无法添加点：当前文档上下文无效", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 将检测点添加到Civil 3D数据库
            PushPointsToCivil3D(_testPoints, "检测点");
        }
        catch (System.Exception ex)
        {
            Log.Error($"添加测量点到数据库时发生错误: {ex.Message}", "btnAddCogoPoints_Click");
            System.Windows.MessageBox.Show($"添加测量点到数据库时发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 更新点提取状态文本。
    /// </summary>
    /// <param name="statusMessage"></param>
    private void UpdatePointSelectionStatus(string statusMessage)
    {
        // A null status element is skipped, so this can be called from any handler without
        // throwing.
        if (txtPointSelectionStatus != null)
        {
            txtPointSelectionStatus.Text = statusMessage;
        }
    }

    private void UpdateAutoProcessButtonState()
    {
        if (btnAutoProcess != null)
        {
            // 基准点和检测点都至少需要3个点位。
            btnAutoProcess.IsEnabled = _referencePoints != null && _referencePoints.Count >= 3 &&
                                       _testPoints != null && _testPoints.Count >= 3;
        }
    }

    /// <summary>
    /// Repeats the three-point check from UpdateAutoProcessButtonState, because the click can
    /// arrive while the lists differ from when the button was enabled.
    /// </summary>
    private void btnAutoProcess_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 检查是否已经提取了基准点和检测点
            if (_referencePoints == null || _referencePoints.Count < 3 ||
                _testPoints == null || _testPoints.Count < 3)
            {
                System.Windows.MessageBox.Show("请先提取基准点和检测点数据", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled after a successful run until UpdateAutoProcessButtonState
            // runs again on a later extraction; only the error path re-evaluates it here.
            btnAutoProcess.IsEnabled = false;
            // 处理点数据并计算变换矩阵
            CorrelatePoints();

            // The success status is set before ShowAutoProcessResults, so an exception there is
            // replaced by the failure status in the catch.
            UpdatePointSelectionStatus("自动化变形计算完成");
            // 进行后续处理
            ShowAutoProcessResults();
        }
        catch (System.Exception ex)
        {
            Log.Error($"[ProcMainControl.cs]自动化计算过程中发生错误: {ex.Message}", $"btnAutoProcess_Click");
            System.Windows.MessageBox.Show($"自动化计算过程中发生错误: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            UpdatePointSelectionStatus("自动化计算失败");
            // The button is re-evaluated after a failure, so it is enabled again while both lists
            // still meet the three-point rule.
            UpdateAutoProcessButtonState();
        }
    }
}
