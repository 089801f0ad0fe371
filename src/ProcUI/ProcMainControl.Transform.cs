/*
 * Runs the Procrustes transform from the UI by handing the work to _procController and then
 * refreshing the text boxes, point grid and reports from what it returns. CalculateTransform
 * checks the pairing data, pushes the filter settings with UpdateFilterOptions, runs the iteration
 * count typed by the user, can build the receive point, and ends with a test-data residual check.
 * ApplyFilterModelChange runs a single iteration after the filter mode changes and compares the
 * removed points with the points whose residual exceeds the threshold. Both disable the controls
 * at the start and re-enable them before each return and in their catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Proc;
using Proc_Data;
using System.Linq;
using static PointPairing.PointCorrelationCoordinator;
using PointPairing;

namespace ProcUI
{
    public partial class ProcMainControl : UserControl
    {
        /// <summary>
        /// 执行Procrustes转换计算
        /// </summary>
        private void CalculateTransform()
        {
            try
            {
                // 记录开始计算
                Log.Info("用户触发Procrustes转换计算", "UI层");
                // Controls stay disabled for the whole run; every early return and the catch block
                // must call SetControlsEnabled(true) again.
                SetControlsEnabled(false);
                
                // 记录当前状态
                Log.Info($"当前配对状态: _correlationResult是否为null: {_correlationResult != null}", "UI层");
                if (_correlationResult != null)
                {
                    // The null-conditional counts log 0 when either list is null, so this line
                    // cannot throw on partial pairing data.
                    Log.Info($"当前配对数据: RefPoints: {_correlationResult.ReferencePoints?.Count ?? 0}, TestPoints: {_correlationResult.TestPoints?.Count ?? 0}", "UI层");
                }
                
                // 检查是否存在有效的配对数据
                if (!CanStartAnalysis())
                {
                    // CanStartAnalysis looks at the pairing state, while the check further down
                    // reads the points from the controller, so both gates must pass before
                    // anything is computed.
                    Log.Warning("用户尝试计算但没有有效的配对数据", "UI层");
                    
                    // 提示用户
                    MessageBox.Show("请先完成点位配对，然后再进行Procrustes转换计算", 
                        "无有效数据", MessageBoxButton.OK, MessageBoxImage.Error);
                    
                    SetControlsEnabled(true);
                    return;
                }
                
                // 准备算法参数
                UpdateFilterOptions();
                
                // 记录过滤参数
                var filterOptions = _procController.GetFilterOptions();
                // The options are read back after UpdateFilterOptions, so the log shows the method
                // and threshold the run will actually use.
                Log.Info($"使用的过滤方法: {filterOptions.FilterMethod}, 阈值: {filterOptions.Threshold}", "UI层");
                
                // 根据当前选择模型获取配对结果中的点位
                var referencePoints = _procController.GetCorelRefPoints();
                var testPoints = _procController.GetCorelTestPoints();
                
                // Each list is checked on its own against the minimum of 3 points. Their counts
                // are not compared with each other, so 3 reference points with 5 test points
                // passes this gate.
                if (referencePoints == null || testPoints == null || referencePoints.Count < 3 || testPoints.Count < 3)
                {
                    Log.Warning("配对点数量不足，无法进行变换计算", "UI层");
                    MessageBox.Show("有效配对点数量不足，至少需要3对点", "数据不足", MessageBoxButton.OK, MessageBoxImage.Error);
                    SetControlsEnabled(true);
                    return;
                }
                
                // 清空报表区域
                txtCurrentResiduals.Clear();
                // Both report boxes are cleared before the run, so if the analysis returns no
                // results they stay empty instead of showing the previous run.
                txtCurrentTransform.Clear();
                
                // 运行迭代分析
                int iterations = 3;  // 默认迭代次数
                
                // 尝试解析迭代次数
                if (int.TryParse(txtIterations.Text, out int parsedIterations) && parsedIterations > 0)
                {
                    // Only a positive integer is accepted. "5" gives 5 iterations, while "0",
                    // "-2", "abc" or an empty box all log the warning below and keep the default
                    // of 3.
                    iterations = parsedIterations;
                }
                else
                {
                    Log.Warning($"无效的迭代次数: '{txtIterations.Text}'，使用默认值3", "UI层");
                }
                
                // 使用指定的迭代次数进行计算
                _procController.RunIterativeAnalysis(iterations);
                Log.Info($"已完成{iterations}次迭代计算", "UI层");
                
                // 数据由控制器自动获取并更新UI
                var results = _procController.GetIterationResults();
                // The grid, reports and pairing printout are refreshed only when at least one
                // iteration result exists. With no results the user gets a warning, but the flow
                // still continues to the receive point and the validation below.
                if (results != null && results.Count > 0)
                {
                    // 更新残差表格
                    RefreshPointData();
                    // 更新报表
                    UpdateMainResults();
                    // 打印匹配结果
                    PrintCorrelationResult();
                }
                else
                {
                    Log.Warning("迭代分析未返回任何结果", "UI层");
                    MessageBox.Show("迭代分析未返回任何结果", "分析失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                
                // 如果启用了自动创建接收点测量点，则创建测量点
                if (_createReceivePoint)
                {
                    // The receive point is created whenever the flag is set, even when the
                    // analysis returned no results.
                    CreateReceivePoint();
                    // 打印接收点信息
                    PrintReceivePointInfo();
                    Log.Info("已创建接收点测量点", "UI层");
                }
                
                // Controls are re-enabled before the validation step, so a slow or failing
                // validation does not leave the UI locked.
                SetControlsEnabled(true);
                
                // 在完成基础分析后自动运行残差过滤分析
                Log.Info("准备在基本迭代完成后自动运行残差过滤分析", "UI层");
                
                try 
                {
                    // 调用控制器方法进行测试点残差过滤验证
                    _procController.ValidateTransformationWithTestData();
                    Log.Info("测试点残差过滤验证完成", "UI层");
                }
                catch (Exception ex)
                {
                    // A validation failure is only logged as a warning. It does not reach the
                    // outer catch, so HandleError is not called and the results already shown stay
                    // in place.
                    Log.Warning($"测试点残差验证失败: {ex.Message}", "UI层");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"计算过程出错: {ex.Message}", "UI层");
                SetControlsEnabled(true);
                HandleError(ex, "计算Procrustes转换", true);
            }
        }
        
        
        /// <summary>
        /// 处理筛选模式选择变化
        /// </summary>
        private void ApplyFilterModelChange()
        {
            try
            {
                Log.Info("筛选模式已变化，开始重新计算", "UI层");
                SetControlsEnabled(false);
                
                // 获取当前过滤选项
                var filterOptions = _procController.GetFilterOptions();
                // This logs the options as they were before UpdateFilterOptions runs below. The
                // log after the update shows the newly applied method.
                Log.Info($"当前过滤选项: FilterMethod={filterOptions.FilterMethod}, 阈值={filterOptions.Threshold}", "UI层");
                
                // 根据选择的模式设置筛选方法
                var selectedItem = cboFilterModel.SelectedItem as ComboBoxItem;
                // The selected item is used only for logging. The filter method itself is set by
                // UpdateFilterOptions.
                if (selectedItem != null)
                {
                    Log.Info($"用户选择了筛选模式: {selectedItem.Content}", "UI层");
                }
                
                // 使用控制器的方法一次性设置所有参数
                UpdateFilterOptions();
                
                // 立即验证过滤选项是否正确应用
                filterOptions = _procController.GetFilterOptions();
                Log.Info($"应用后的过滤选项: FilterMethod={filterOptions.FilterMethod}", "UI层");
                
                // 检查是否存在有效的配对数据
                var referencePoints = _procController.GetCorelRefPoints();
                var testPoints = _procController.GetCorelTestPoints();
                
                if (referencePoints == null || testPoints == null || referencePoints.Count < 3 || testPoints.Count < 3)
                {
                    Log.Warning("配对点数量不足，无法重新计算", "UI层");
                    MessageBox.Show("有效配对点数量不足，至少需要3对点", "数据不足", MessageBoxButton.OK, MessageBoxImage.Error);
                    SetControlsEnabled(true);
                    return;
                }
                
                // 执行一次迭代计算
                _procController.RunIterativeAnalysis(1);
                
                // 检查过滤结果
                var results = _procController.GetIterationResults();
                // With a single iteration, the last result is the one just produced. If
                // GetIterationResults returns null, the null-conditional makes lastResult null
                // too.
                var lastResult = results?.LastOrDefault();
                
                if (lastResult != null)
                {
                    // 输出被删除的点的详细信息
                    Log.Info($"[过滤结果验证] 被删除的点数量: {lastResult.RemovedPoints.Count}个", "UI层");
                    if (lastResult.RemovedPoints.Count > 0)
                    {
                        Log.Info($"[过滤结果验证] 被删除的点索引: {string.Join(", ", lastResult.RemovedPoints)}", "UI层");
                    }
                    
                    // 获取测试点用于比较
                    var testPointsList = _procController.GetCorelTestPoints();
                    
                    // 检查哪些测试点应该被过滤
                    var expectedFilteredPoints = testPointsList
                        .Where(point => point.Residual > filterOptions.Threshold)
                        .Select(point => point.SortID)
                        .ToList();
                    
                    // 验证是否与实际过滤的点一致
                    bool isMatching = expectedFilteredPoints.Count == lastResult.RemovedPoints.Count && 
                                     !expectedFilteredPoints.Except(lastResult.RemovedPoints).Any();
                    
                    // A point is expected to be removed only if its residual is strictly greater
                    // than the threshold read after the update. The sets match when the counts are
                    // equal and every expected SortID appears among the removed points. For
                    // example, expected {4, 7} matches removed {7, 4}, but removed {4, 9} does
                    // not, because 7 is missing even though the counts agree.
                    Log.Info("[过滤结果验证] 残差大于阈值的点与被删除的点" + (isMatching ? "完全一致" : "不完全一致"), "UI层");
                    
                    if (!isMatching)
                    {
                        Log.Warning("[过滤结果验证] 预期过滤: " + string.Join(", ", expectedFilteredPoints), "UI层");
                    }
                }
                
                // 更新结果显示
                if (lastResult != null)
                {
                    Log.Info($"计算完成，Mean={lastResult.Mean:F3}mm, StdDev={lastResult.StdDev:F3}mm, Max={lastResult.MaxResidual:F3}", "UI层");
                    Log.Info($"[过滤结果验证] 被删除的点索引: {string.Join(", ", lastResult.RemovedPoints)}", "UI层");
                    
                    // 更新残差表格
                    RefreshPointData();
                }
                else
                {
                    // Without a result the grid is not refreshed, but the accuracy metrics and the
                    // receive point below still run.
                    Log.Error("无法获取过滤结果进行验证", "UI层");
                }
                
                // 执行二次分析
                UpdateAccuracyMetrics();
                
                // 如果启用了自动创建接收点，执行相应的创建逻辑
                if (_createReceivePoint)
                {
                    CreateReceivePoint();
                    // 打印接收点信息
                    PrintReceivePointInfo();
                    Log.Info("已重新创建接收点测量点", "UI层");
                }
                
                SetControlsEnabled(true);
                
                Log.Info("重新计算完成", "UI层");
            }
            catch (Exception ex)
            {
                Log.Error($"处理过滤模式变化时出错: {ex.Message}", "UI层");
                SetControlsEnabled(true);
                HandleError(ex, "修改过滤模式", true);
            }
        }
        
        
        /// <summary>
        /// 计算数组的标准差
        /// </summary>
        private double CalculateStandardDeviation(IEnumerable<double> values)
        {
            // Computes the population standard deviation by dividing by the count, not count minus
            // one. For example, 2,4,4,4,5,5,7,9 has a mean of 5 and squared deviations summing to
            // 32; 32/8 is 4, so the result is 2. An empty sequence makes Average throw
            // InvalidOperationException, and the input is enumerated twice.
            double avg = values.Average();
            return Math.Sqrt(values.Average(v => Math.Pow(v - avg, 2)));
        }

        /// <summary>
        /// 显示单次转换的结果更新UI - 只接受ProcrustesResult参数
        /// </summary>
        /// <param name="result">转换结果</param>
        private void UpdateTransformationResultForMethod(ProcrustesResult result)
        {
            try
            {
                // A null result clears any previously shown parameters, so stale values are not
                // left on screen.
                if (result == null)
                {
                    Log.Warning("无法更新转换结果，因为结果为空", "UI层");
                    txtCurrentTransform?.Clear();
                    return;
                }

                if (txtCurrentTransform == null)
                {
                    Log.Warning("无法更新转换结果，因为转换参数文本框为空", "UI层");
                    return;
                }

                // The log keeps six decimals, while the text box below shows the scale and
                // translation with four and the rotation with three.
                Log.Info($"转换参数: Scale={result.Scale:F6}, ScaleUsed={result.ScaleUsed:F6}, Rotation={result.Rotation:F6}, Translation=({result.TranslationUser.X:F6}, {result.TranslationUser.Y:F6})", "UI层");

                var builder = new StringBuilder();

                // 添加缩放
                builder.Append($"缩放系数:{result.Scale:F4} / {result.ScaleUsed:F4}\r\n");

                // 添加旋转
                double normalizedRotationAngle = result.Rotation * 180.0 / Math.PI;
                // 计算归一化到0-360度的角度值
                while (normalizedRotationAngle < 0)
                    normalizedRotationAngle += 360;

                // The rotation is converted from radians to degrees, and 360 is added until the
                // angle is no longer negative. For example, -0.5236 rad is -30°, which is shown as
                // 330.000°. Positive angles are not reduced, so 7 rad displays as about 401.070°.
                builder.Append($"旋转度:{normalizedRotationAngle:F3}°\r\n");

                // 添加平移值
                builder.Append($"平移值:{result.TranslationUser.X:F4}, {result.TranslationUser.Y:F4}");

                // The text is assigned in one step from the builder, so the box never shows a
                // half-built summary.
                txtCurrentTransform.Text = builder.ToString();
                Log.Info($"已更新转换参数显示: {builder}", "UI层");
            }
            catch (Exception ex)
            {
                // Errors here are only logged. Unlike the two methods above, this one does not
                // call HandleError, so the user sees no message.
                Log.Error("更新转换结果时出错: " + ex.Message, "UI层");
            }
        }
    }
}
