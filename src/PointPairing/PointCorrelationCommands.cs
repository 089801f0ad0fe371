/*
 * Runs point-matching work inside AutoCAD through commands. CORRELATEPOINTS collects a reference
 * set and then a test set with GetPointsFromUser, hands both to PointCorrelationCoordinator, and
 * reports the residuals. It can then show the result's graphics and export the paired points, and
 * its finally block cleans up those graphics. GetPointsFromUser has four point sources. Its "Oid"
 * source passes generated test points from the reference-set call to the later test-set call
 * through _cachedTestPoints, so the reference set must be asked for first. TestVoteAccumulator
 * feeds fixed votes to a MappingVoteAccumulator and logs its statistics, mappings and discarded
 * reference points. A static constructor clears and disposes the shared transient-graphics manager
 * when AutoCAD quits.
 */
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Proc_Data;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using PointPairing.PointCorrelationModels;
using Environment = System.Environment;

namespace PointPairing
{
    /// <summary>
    /// The instance field _cachedTestPoints lives as long as the object AutoCAD uses to run the
    /// instance command. The static test command never touches it.
    /// </summary>
    public class PointCorrelationCommands
    {
        //临时存储测试点坐标的变量
        protected List<PointData> _cachedTestPoints = null;

        /// <summary>
        /// A static constructor runs once, before the class is first used, so the BeginQuit handler
        /// is subscribed once no matter how many instances are created.
        /// </summary>
        static PointCorrelationCommands()
        {
            Application.BeginQuit += OnCadBeginQuit;
        }

        /// <summary>
        /// Clears every transient graphic before disposing the singleton manager. Disposing comes
        /// last because ClearAll is called on the same Instance.
        /// </summary>
        private static void OnCadBeginQuit(object sender, EventArgs e)
        {
            CadTransientGraphics.TransientGraphicsManager.Instance.ClearAll();
            CadTransientGraphics.TransientGraphicsManager.Instance.Dispose();
        }

        /// <summary>
        /// 点校正命令 - 用户交互
        /// </summary>
        [CommandMethod("CORRELATEPOINTS")]
        public void CorrelatePointsCommand()
        {
            // Assumes an active document exists. A null MdiActiveDocument would throw here,
            // outside the try, before any message can be shown.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // Declared outside the try so that the finally block can still reach a result after an
            // exception thrown by a later prompt or by the export.
            PointCorrelationCoordinator.CorrelationResult correlationResult = null;

            try
            {
                ed?.WriteMessage("点校正工具 - 多方法点校正\n");

                // 获取参考点集
                var refPoints = GetPointsFromUser(ed, "参考点集");
                // Returning here still passes through finally. Because correlationResult is still
                // null, no cleanup or Regen happens.
                if (refPoints.Count < 3)
                {
                    ed?.WriteMessage("参考点数量不足，至少需要3个点\n");
                    return;
                }

                // 获取测试点集
                ed?.WriteMessage("请选择测试点集 (需比参考点集少5个以上) ...\n");
                var testPoints = GetPointsFromUser(ed, "测试点集");
                if (testPoints.Count < 3)
                {
                    ed?.WriteMessage("测试点数量不足，至少需要3个点\n");
                    return;
                }

                // 使用协调器执行校正
                var coordinator = new PointCorrelationCoordinator();
                // Any null result ends the command quietly from this method's side. No residuals
                // are reported and no cleanup runs.
                correlationResult = coordinator.CorrelatePoints(refPoints, testPoints);

                if (correlationResult == null)
                {
                    return;
                }

                // The match count is taken from ReferencePoints. ReferencePoints and TestPoints
                // are treated as index-aligned pairs when they are exported later.
                ed?.WriteMessage($"找到 {correlationResult.ReferencePoints.Count} 对匹配点\n");
                ed?.WriteMessage($"\n平均残差(m): {correlationResult.AverageResidual:F6}");
                ed?.WriteMessage($"\n最大残差(m): {correlationResult.MaximumResidual:F6}");

                // 询问是否打开图形化渲染
                PromptKeywordOptions visualizeOpts = new PromptKeywordOptions("是否生成匹配结果的可视化? [Yes/No]");
                visualizeOpts.Keywords.Add("Yes");
                visualizeOpts.Keywords.Add("No");
                visualizeOpts.Keywords.Default = "Yes";
                visualizeOpts.AllowNone = false;
                var visualizeResult = ed.GetKeywords(visualizeOpts);

                // Only an OK status with exactly "Yes" draws the graphics. Cancelling or answering
                // "No" skips drawing but still goes on to the export question.
                if (visualizeResult.Status == PromptStatus.OK && visualizeResult.StringResult == "Yes")
                {
                    // 使用协调器的组件进行可视化
                    correlationResult.UpdateGraphics();
                }

                // 询问是否导出结果
                PromptKeywordOptions exportOpts = new PromptKeywordOptions("是否导出结果到文件? [Yes/No]");
                exportOpts.Keywords.Add("Yes");
                exportOpts.Keywords.Add("No");
                // Export defaults to "No", unlike the visualisation question above, which defaults
                // to "Yes".
                exportOpts.Keywords.Default = "No";
                exportOpts.AllowNone = false;
                var exportResult = ed.GetKeywords(exportOpts);

                if (exportResult.Status == PromptStatus.OK && exportResult.StringResult == "Yes")
                {
                    // The reference list is passed as "original" and the test list as "corrected".
                    // The export therefore writes reference coordinates followed by matched test
                    // coordinates.
                    ExportCorrelationResults(correlationResult.ReferencePoints, correlationResult.TestPoints);
                }
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\n校正失败: {ex.Message}");
            }
            finally
            {
                // Whenever a result exists, its graphics are removed here. Graphics drawn by
                // UpdateGraphics stay visible only while the export question and the file dialog
                // are open. Regen then redraws the screen without them.
                if (correlationResult != null)
                {
                    correlationResult.GraphicsCleanup();
                    // 更新显示
                    Application.DocumentManager.MdiActiveDocument.Editor.Regen();
                }
            }
        }

        /// <summary>
        /// Asks for a point source and dispatches on the chosen keyword. Cancelling the source
        /// prompt, or the PickEntities mode prompt, returns an empty list, which callers reject
        /// through their count checks. pointSetName is used both in prompt text and as the key that
        /// decides the "Oid" behaviour.
        /// </summary>
        public List<PointData> GetPointsFromUser(Editor ed, string pointSetName)
        {
            // 询问用户点的来源类型
            PromptKeywordOptions origOpts = new PromptKeywordOptions($"\n选择{pointSetName}来源方式");
            origOpts.Keywords.Add("ExistCivilPoints");
            origOpts.Keywords.Add("PickEntities");
            origOpts.Keywords.Add("CivilPointGroup");
            origOpts.Keywords.Add("Oid");
            origOpts.Keywords.Default = "ExistCivilPoints";
            origOpts.AllowNone = false;
            var origResult = ed.GetKeywords(origOpts);

            // A non-OK status, such as Esc, gives an empty list rather than null, so callers can
            // always read Count.
            if (origResult.Status != PromptStatus.OK) return new List<PointData>();

            // 提取点数据
            List<PointData> points = new List<PointData>();

            // The switch has no default branch. A keyword that matches no case leaves the empty
            // list created above.
            switch (origResult.StringResult)
            {
                //选择实体
                case "PickEntities":
                    EntityPointExtraction extractor = new EntityPointExtraction();
                    PromptKeywordOptions options = new PromptKeywordOptions("\n选择点提取方式");
                    options.Keywords.Add("WithSelection");
                    options.Keywords.Add("AllVisible");
                    options.Keywords.Default = "WithSelection";
                    options.AllowNone = false;
                    var result = ed.GetKeywords(options);

                    if (result.Status != PromptStatus.OK) return new List<PointData>();

                    // These defaults remain if either prompt below is cancelled: non-point
                    // entities are left out and the tolerance is 0.001.
                    bool includeNonPoint = false;
                    double snapTolerance = 0.001;
                    PromptKeywordOptions incDraw = new PromptKeywordOptions("\n 是否需要把非点实体视作点处理呢?");
                    incDraw.Keywords.Add("Yes");
                    incDraw.Keywords.Add("No");
                    incDraw.AllowNone = false;
                    incDraw.Keywords.Default = "No";
                    var incRe = ed.GetKeywords(incDraw);
                    if (incRe.Status == PromptStatus.OK)
                        includeNonPoint = incRe.StringResult == "Yes";
                    // Zero and negative values are refused, so any tolerance taken from input is
                    // strictly positive. Pressing Enter uses 0.001.
                    var snap = new PromptDoubleOptions("\n实体为非点时的捕捉容差<0.001>:")
                    {
                        AllowNegative = false,
                        AllowZero = false,
                        DefaultValue = 0.001,
                        UseDefaultValue = true
                    };
                    var snapRe = ed.GetDouble(snap);
                    if (snapRe.Status == PromptStatus.OK)
                        snapTolerance = snapRe.Value;
                    // The flag must be set on the extractor before either extraction call, because
                    // it is not passed as an argument.
                    extractor.IncludeNonPoints = includeNonPoint;
                    if (result.StringResult == "WithSelection")
                        points = extractor.ExtractPointsFromSelection(false, snapTolerance);
                    else
                        points = extractor.ExtractPointsFromAllVisible(false, snapTolerance);
                    break;
                case "ExistCivilPoints":
                    //选择图纸中已有的控制点元素
                    var ptTool = new CivilPointSelectionTool();
                    points = ptTool.SelectCivilPoints();
                    break;
                case "CivilPointGroup":
                    //选择CAD文档中已有的点云组
                    var cPoints = new CivilPointSelectionTool();
                    points = cPoints.GetPointsFromPointGroup();
                    break;
                // For the two reference-set names, both sets are generated at once. The reference
                // half is returned and the test half is cached for the next non-reference "Oid"
                // call. Example: CORRELATEPOINTS picks Oid for the reference set, so refPoints is
                // returned and testPoints is cached. Picking Oid again for the test set then
                // returns that cached list. The cache stays set until it is consumed or replaced
                // by another reference "Oid" call.
                case "Oid":

                    // CORRELATEPOINTS and PROC ask for the reference set under these two names.
                    if (pointSetName == "参考点集" || pointSetName == "\nSelect reference points") {
                        // The flag passed here is true. The fallback below passes false and uses
                        // only Item2 of its result.
                        var sets = PointSetGenerator.GetPointSets(true);
                        var refPoints = sets.Item1;
                        var testPoints = sets.Item2;

                        _cachedTestPoints = testPoints;
                        points = refPoints;
                    }
                    else
                    {
                        // 检查是否有缓存的测试点坐标
                        if (_cachedTestPoints != null && _cachedTestPoints.Count > 0)
                        {
                            points = _cachedTestPoints;
                            // Clearing the cache makes each cached test set usable exactly once.
                            // Later test-set requests generate fresh data instead.
                            _cachedTestPoints = null; // 清除缓存
                        }
                        else
                        {
                            // 使用选中的点集（第二个点集）
                            ed?.WriteMessage($"正在自动生成模拟点数据...\n");
                            // With no cached set, a new pair is generated and only the test half
                            // (Item2) is returned. The generated reference half is dropped.
                            var sets = PointSetGenerator.GetPointSets(false);
                            var refPoints = sets.Item1;
                            var testPoints = sets.Item2;

                            points = testPoints;
                        }
                    }
                    break;
            }

            // Reports the final count even when it is zero, for example after a cancelled
            // sub-prompt.
            ed?.WriteMessage($"\n已提取 {points.Count} 个点, {pointSetName}\n");

            return points;
        }

        /// <summary>
        /// Routes on exact, case-sensitive method names: "Adaptive" and "Both" go to the advanced
        /// prompts, and "Percentage" and "IQR" each get one value. Entered values are only echoed
        /// to the editor. Nothing is stored or returned.
        /// </summary>
        private void SelectThresholdMethod(Editor ed, string thresholdMethod, bool autoOptimize, bool outlierRemoval)
        {
            if (thresholdMethod == "Adaptive" || thresholdMethod == "Both")
            {
                SelectAdvancedThresholdParameters(ed, thresholdMethod, autoOptimize, outlierRemoval);
            }
            else if (thresholdMethod == "Percentage")
            {
                // Only negative input is refused. Zero and values above 1 are accepted despite the
                // "0-1" text, and pressing Enter uses 0.1.
                var percentageResult = new PromptDoubleOptions("请输入过滤百分比 (0-1)")
                {
                    DefaultValue = 0.1,
                    UseDefaultValue = true,
                    AllowNegative = false
                };
                var percentageInput = ed.GetDouble(percentageResult);
                if (percentageInput.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\n使用过滤百分比: {percentageInput.Value}");
                }
            }
            else if (thresholdMethod == "IQR")
            {
                // Same limits as the percentage prompt: non-negative, with 0.1 as the default. The
                // echo message reuses the percentage wording.
                var iqrResult = new PromptDoubleOptions("请输入IQR过滤比例 (0-1)")
                {
                    DefaultValue = 0.1,
                    UseDefaultValue = true,
                    AllowNegative = false
                };
                var iqrInput = ed.GetDouble(iqrResult);
                if (iqrInput.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\n使用过滤百分比: {iqrInput.Value}");
                }
            }
            else
            {
                ed.WriteMessage("\n未知的阈值方法\n");
            }
        }

        /// <summary>
        /// Only "Adaptive" gets the adaptive base text; any other method name gets the combined
        /// text. With autoOptimize, the method asks for an iteration count, plus a cross-validation
        /// choice when the method is "Both". Without it, the method asks for a minimum vote count
        /// and a support ratio. The outlier ratio prompt depends only on outlierRemoval.
        /// </summary>
        private void SelectAdvancedThresholdParameters(Editor ed, string thresholdMethod, bool autoOptimize, bool outlierRemoval)
        {
            string baseMessage = thresholdMethod == "Adaptive" ? "请输入自适应阈值基准" : "请输入组合阈值基准";
            var baseOptions = new PromptDoubleOptions(baseMessage)
            {
                DefaultValue = 0.01,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            var baseInput = ed.GetDouble(baseOptions);
            if (baseInput.Status == PromptStatus.OK)
            {
                ed.WriteMessage($"\n使用阈值基准: {baseInput.Value}");
            }

            if (autoOptimize)
            {
                var iterationOptions = new PromptIntegerOptions("请输入自动优化迭代次数")
                {
                    DefaultValue = 3,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                var iterationInput = ed.GetInteger(iterationOptions);
                if (iterationInput.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\n使用自动优化迭代次数: {iterationInput.Value}");
                }

                // Cross-validation is asked about only when the method is "Both" and
                // auto-optimisation is on.
                if (thresholdMethod == "Both")
                {
                    PromptKeywordOptions crossOpts = new PromptKeywordOptions("是否在组合模式下启用交叉验证? [Yes/No]");
                    crossOpts.Keywords.Add("Yes");
                    crossOpts.Keywords.Add("No");
                    crossOpts.Keywords.Default = "Yes";
                    crossOpts.AllowNone = false;
                    var crossResult = ed.GetKeywords(crossOpts);
                    if (crossResult.Status == PromptStatus.OK)
                        ed.WriteMessage("\n交叉验证: " + crossResult.StringResult);
                }
            }
            else
            {
                // Both the vote count and the ratio below must be positive. Their defaults are 3
                // and 0.3.
                var voteOptions = new PromptIntegerOptions("请输入最小投票数")
                {
                    DefaultValue = 3,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                var voteInput = ed.GetInteger(voteOptions);
                if (voteInput.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\n使用最小投票数: {voteInput.Value}");
                }

                var ratioOptions = new PromptDoubleOptions("请输入最小支持比例 (0-1)")
                {
                    DefaultValue = 0.3,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                var ratioInput = ed.GetDouble(ratioOptions);
                if (ratioInput.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\n使用最小支持比例: {ratioInput.Value}");
                }
            }

            if (outlierRemoval)
            {
                var outlierOptions = new PromptDoubleOptions("请输入异常值过滤比例 (0-1)")
                {
                    DefaultValue = 0.1,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                var outlierInput = ed.GetDouble(outlierOptions);
                if (outlierInput.Status == PromptStatus.OK)
                {
                    ed.WriteMessage($"\n使用异常值过滤比例: {outlierInput.Value}");
                }
            }
        }

        /// <summary>
        /// Writes permanent entities into model space, unlike the transient graphics used by
        /// CORRELATEPOINTS. For each index-matched pair it draws a line and two ID labels, with
        /// every Z value flattened to 0. All entities go on a layer that is created with ACI colour
        /// 1 if it does not exist yet.
        /// </summary>
        private void DrawCorrelationLinks(List<PointData> referencePoints, List<PointData> testPoints)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptKeywordOptions visualizeOpts = new PromptKeywordOptions("是否生成匹配结果的可视化? [Yes/No]");
            visualizeOpts.Keywords.Add("Yes");
            visualizeOpts.Keywords.Add("No");
            visualizeOpts.Keywords.Default = "Yes";
            visualizeOpts.AllowNone = false;
            var visualizeResult = ed.GetKeywords(visualizeOpts);
            // An OK "No" or a cancelled prompt both leave the drawing untouched before any
            // transaction starts.
            if (visualizeResult.Status != PromptStatus.OK || visualizeResult.StringResult == "No") return;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

                    string layerName = "PointCorrelation_Links";
                    // The layer table is opened for read and upgraded to write only when a layer
                    // has to be added.
                    if (!layerTable.Has(layerName))
                    {
                        LayerTableRecord layer = new LayerTableRecord();
                        layer.Name = layerName;
                        layer.Color = Color.FromColorIndex(ColorMethod.ByAci, 1);
                        layerTable.UpgradeOpen();
                        layerTable.Add(layer);
                        tr.AddNewlyCreatedDBObject(layer, true);
                    }

                    // The loop is bounded by the reference count. testPoints must hold at least as
                    // many items, and an out-of-range index would be caught below.
                    for (int i = 0; i < referencePoints.Count; i++)
                    {
                        // 参考点与测试点之间的连线
                        Line link = new Line(
                            new Point3d(referencePoints[i].Coordinates.X, referencePoints[i].Coordinates.Y, 0),
                            new Point3d(testPoints[i].Coordinates.X, testPoints[i].Coordinates.Y, 0));
                        link.Layer = layerName;
                        modelSpace.AppendEntity(link);
                        tr.AddNewlyCreatedDBObject(link, true);

                        DBText refLabel = new DBText();
                        refLabel.Position = new Point3d(referencePoints[i].Coordinates.X, referencePoints[i].Coordinates.Y, 0);
                        // The fixed label height of 0.5 is in drawing units and does not depend on
                        // the point spread.
                        refLabel.Height = 0.5;
                        refLabel.TextString = referencePoints[i].Id.ToString();
                        refLabel.Layer = layerName;
                        modelSpace.AppendEntity(refLabel);
                        tr.AddNewlyCreatedDBObject(refLabel, true);

                        DBText testLabel = new DBText();
                        testLabel.Position = new Point3d(testPoints[i].Coordinates.X, testPoints[i].Coordinates.Y, 0);
                        testLabel.Height = 0.5;
                        testLabel.TextString = testPoints[i].Id.ToString();
                        testLabel.Layer = layerName;
                        modelSpace.AppendEntity(testLabel);
                        tr.AddNewlyCreatedDBObject(testLabel, true);
                    }

                    // Commit comes only after every entity has been added. An exception before
                    // this point disposes the transaction uncommitted, so no partial lines or
                    // layer remain.
                    tr.Commit();
                }

                ed?.WriteMessage("\n已在图纸中绘制匹配连线\n");
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\n绘制失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one comma-separated row per index-matched pair under a header. The residual is
        /// read from the original (reference) point, not from the corrected one. The F6 values
        /// follow the current culture's decimal separator.
        /// </summary>
        private void ExportCorrelationResults(List<PointData> original, List<PointData> corrected)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // 获取保存文件路径
                string docsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                string fileName = "PointCorrelation_Results.txt";

                PromptSaveFileOptions saveOpts = new PromptSaveFileOptions("选择保存位置");
                saveOpts.InitialDirectory = docsPath;
                saveOpts.InitialFileName = fileName;
                saveOpts.Filter = "文本文件 (*.txt)|*.txt";

                PromptFileNameResult saveResult = ed.GetFileNameForSave(saveOpts);
                // A cancelled save dialog ends the method with no file written and no message.
                if (saveResult.Status != PromptStatus.OK) return;

                string filePath = saveResult.StringResult;

                // This StreamWriter constructor overwrites any existing file at the path and
                // writes UTF-8.
                using (var writer = new StreamWriter(filePath))
                {
                    writer.WriteLine("ID, 参考X, 参考Y, 校正后X, 校正后Y, 残差(m)");

                    // Rows are bounded by original.Count, so corrected must be at least as long.
                    for (int i = 0; i < original.Count; i++)
                    {
                        writer.WriteLine($"{original[i].Id}," +
                                       $"{original[i].Coordinates.X:F6}," +
                                       $"{original[i].Coordinates.Y:F6}," +
                                       $"{corrected[i].Coordinates.X:F6}," +
                                       $"{corrected[i].Coordinates.Y:F6}," +
                                       $"{original[i].Residual:F6}");
                    }
                }

                ed?.WriteMessage("\n结果已导出到: " + filePath);
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\n导出失败: " + ex.Message);
            }
        }

        // 测试投票累积器的命令
        [CommandMethod("TestVoteAccumulator")]
        public static void TestVoteAccumulatorCommand()
        {
            // The static command uses no instance state. doc?.Editor turns a missing document into
            // an alert instead of an exception.
            try
            {
                // 获取当前CAD文档 - 安全获取方式
                Document doc = Application.DocumentManager.MdiActiveDocument;
                Editor ed = doc?.Editor;

                if (ed == null)
                {
                    Application.ShowAlertDialog("无法访问CAD编辑器");
                    return;
                }

                ed.WriteMessage("开始运行投票累积器测试...\n");

                // The matcher only supplies thresholds to the accumulator: at least 2 occurrences,
                // a 0.3 relative frequency and at most 2 test points per reference point.
                var matcher = new PointPairing.PointCorrelationModels.APTriangleChainModel();
                matcher.MinMappingOccurrences = 2;
                matcher.RelativeFrequencyThreshold = 0.3;
                matcher.MaxTestPerRef = 2;
                List<PointData> testPoints = new();
                List<PointData> refPoints = new();

                // 执行测试
                TestVoteAccumulatorLogic(matcher);

                ed.WriteMessage("投票累积器测试完成\n");

            }
            catch (Exception ex)
            {
                Application.ShowAlertDialog($"投票累积器测试失败:\n{ex.Message}");
            }
        }

        // 投票累积器功能验证方法
        private static void TestVoteAccumulatorLogic(PointPairing.PointCorrelationModels.APTriangleChainModel matcher)
        {
            // The same section name is passed to StartSection and EndSection. EndSection sits
            // after the try/catch so that the section is closed even when the test throws.
            const string sectionName = "非邻居测试逻辑的判定 (基于MappingVoteAccumulator)";
            const string logCategory = "VoteAccumulatorTest";

            Log.StartSection(sectionName);

            try
            {
                Log.Info("💡 提示: 详细日志已启用，将显示完整的投票处理过程", logCategory);

                // 创建测试用的投票累积器实例
                var accumulator = new MappingVoteAccumulator
                {
                    // 使用matcher的配置来保持一致性
                    MinVoteCount = matcher.MinMappingOccurrences,
                    RelativeFrequencyThreshold = matcher.RelativeFrequencyThreshold,
                    MaxTestPerRef = matcher.MaxTestPerRef,
                    EnableDetailedLogging = true // 启用详细日志记录以便观察处理过程
                };

                // 创建配置信息的日志记录
                Log.Info($"最小票数: {matcher.MinMappingOccurrences}, 最小支持比例: {matcher.RelativeFrequencyThreshold:F2}, 最大匹配数量: {matcher.MaxTestPerRef}", logCategory);
                Log.Info("构造测试数据...", logCategory);

                // 参考点1 -> 测试点1: 五个三角形一致支持
                accumulator.AddVote(1, 1, 101);
                // Votes take the form (reference, test, per-vote id), and the third value differs
                // on every call. The resulting tallies are: reference 1 gives test 1 five votes,
                // reference 2 gives tests 2 and 3 two votes each, reference 3 gives tests 4, 5 and
                // 6 one vote each, and reference 4 gives test 7 one vote. References 5 and 6 give
                // test 8 three and two votes.
                accumulator.AddVote(1, 1, 102);
                accumulator.AddVote(1, 1, 103);
                accumulator.AddVote(1, 1, 104);
                accumulator.AddVote(1, 1, 105);

                // 参考点2: 测试点2与测试点3各得两票
                accumulator.AddVote(2, 2, 201);
                accumulator.AddVote(2, 2, 202);
                accumulator.AddVote(2, 3, 203);
                accumulator.AddVote(2, 3, 204);

                // 参考点3: 票数分散到三个测试点
                accumulator.AddVote(3, 4, 301);
                accumulator.AddVote(3, 5, 302);
                accumulator.AddVote(3, 6, 303);

                // 参考点4: 仅有一票
                accumulator.AddVote(4, 7, 401);

                // 参考点5与参考点6争夺测试点8
                accumulator.AddVote(5, 8, 501);
                accumulator.AddVote(5, 8, 502);
                accumulator.AddVote(5, 8, 503);
                accumulator.AddVote(6, 8, 601);
                accumulator.AddVote(6, 8, 602);

                // 计算统计信息
                var stats = accumulator.GetVoteStatistics();

                Log.Info("===== 投票统计信息 =====", logCategory);
                foreach (var kvp in stats)
                {
                    Log.Info($"{kvp.Key}: {kvp.Value}", logCategory);
                }

                // 获取投票表调试信息
                var debugInfo = accumulator.GetVoteTableDebugInfo();
                Log.Info("===== 投票表详情 =====", logCategory);
                foreach (var refPointEntry in debugInfo)
                {
                    int refIdx = refPointEntry.Key;
                    var votes = refPointEntry.Value;
                    string votesFlat = string.Join(", ", votes.Select(kvp => $"测试点{kvp.Key}:{kvp.Value}"));
                    Log.Info($"参考点 {refIdx}: {votesFlat}", logCategory);
                }

                // 获取所有有效映射 - 使用累积器自己的过滤逻辑
                var mappings = accumulator.GetFilteredMappings();
                Log.Info("===== 有效映射详情 =====", logCategory);
                // Each filtered mapping is deconstructed as a (reference, test) tuple and its
                // count is looked up in the debug table. A pair missing from that table would
                // throw, and the exception would be logged by the catch.
                foreach (var (refIdx, testIdx) in mappings)
                {
                    int voteCount = debugInfo[refIdx][testIdx];
                    Log.Info($"参考点 {refIdx} -> 测试点 {testIdx} (票数: {voteCount})", logCategory);
                }

                // 根据最高票数与配置计算所需的最小票数
                int maxAllVotes = debugInfo.Values.SelectMany(dict => dict.Values).DefaultIfEmpty(0).Max();
                // The cutoff is the larger of the fixed minimum and the scaled maximum: max(2,
                // (int)(5 × 0.3)) = max(2, 1) = 2, so any reference point whose best candidate has
                // fewer than 2 votes falls below it.
                int minRequiredVotes = Math.Max(matcher.MinMappingOccurrences, (int)(maxAllVotes * matcher.RelativeFrequencyThreshold));

                // 使用累积器自己的废弃参考点获取逻辑
                var discarded = accumulator.GetDiscardedRefPoints(minRequiredVotes);
                Log.Info("===== 废弃参考点详情 =====", logCategory);
                foreach (var (refIdx, reason) in discarded)
                {
                    Log.Info($"参考点 {refIdx}: {reason}", logCategory);
                }

                // 验证预期结果
                Log.Info("===== 测试结果验证 =====", logCategory);

                // 验证1: 参考点1应该成功匹配到测试点1
                bool hasRef1Match = mappings.Any(m => m.Item1 == 1 && m.Item2 == 1);
                Log.Info($"验证1: 参考点1匹配到测试点1 = {hasRef1Match} (预期: True)", logCategory);

                // 验证2: 参考点2的两个候选票数相同
                bool hasRef2Mapping = mappings.Any(m => m.Item1 == 2);
                // First runs only after Any has confirmed a match, so it cannot throw. -1 marks
                // "no mapping" and is logged as "无".
                int ref2Target = hasRef2Mapping ? mappings.First(m => m.Item1 == 2).Item2 : -1;
                string ref2Prefix = "验证2: 参考点2的映射结果 = ";
                string ref2Text = hasRef2Mapping ? $"测试点{ref2Target}" : "无";
                Log.Info(ref2Prefix + ref2Text + " (两个候选各两票)", logCategory);

                // 验证3: 票数分散的参考点3
                bool hasRef3Mapping = mappings.Any(m => m.Item1 == 3);
                Log.Info($"验证3: 参考点3存在映射 = {hasRef3Mapping} (票数分散, 预期: False)", logCategory);

                // 验证4: 只有一票的参考点4
                bool hasRef4Mapping = mappings.Any(m => m.Item1 == 4);
                Log.Info($"验证4: 参考点4存在映射 = {hasRef4Mapping} (仅有一票, 预期: False)", logCategory);

                // 验证5: 参考点5与参考点6争夺测试点8
                bool hasRef5Mapping = mappings.Any(m => m.Item1 == 5 && m.Item2 == 8);
                bool hasRef6Mapping = mappings.Any(m => m.Item1 == 6 && m.Item2 == 8);
                // Both references compete for test 8. Which one keeps it is decided inside
                // GetFilteredMappings, and this line only records the outcome.
                Log.Info($"验证5: 参考点5->测试点8 = {hasRef5Mapping}, 参考点6->测试点8 = {hasRef6Mapping}, (预期: 票数更高的参考点5保留映射)", logCategory);

                Log.Info("投票累积器逻辑测试结束", logCategory);
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their stack trace and not rethrown. The calling
                // command therefore still prints its completion message after a failure.
                Log.Error($"投票累积器逻辑测试失败: {ex.Message}", logCategory);
                Log.Error($"堆栈跟踪: {ex.StackTrace}", logCategory);
            }

            Log.EndSection(sectionName);
        }
    }
}
