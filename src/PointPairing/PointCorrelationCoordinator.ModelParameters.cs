/*
 * Copies user-chosen settings from a string-keyed dictionary of boxed values onto a point
 * correlation model before it runs. The shared numbering settings are applied first, and then
 * exactly one model-specific block is picked by testing the model's runtime type. Each setting is
 * written only when its key is present and the boxed value has exactly the expected CLR type;
 * anything else is skipped without an error. Keys such as the distance threshold or minimum chain
 * length are shared across several model types, so the same dictionary can configure whichever
 * model is active. Nothing is returned, and the caller sees the effect only through the model's
 * mutated properties and the debug log.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.EditorInput;
using PointPairing.PointCorrelationModels;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;
using Autodesk.AutoCAD.DatabaseServices;

namespace PointPairing
{
    /// <summary>
    /// Coordinates point correlation tasks and manages the correlation process.
    /// </summary>
    public partial class PointCorrelationCoordinator
    {
        // 添加更新参数的方法
        private void UpdateModelParameters(IPointCorrelationModel model, Dictionary<string, object> parameters)
        {
            // A null model or null dictionary makes the whole call a no-op with no log entry, so
            // the model keeps whatever values it already had.
            if (model == null || parameters == null) return;

            // Every entry is logged before anything is applied, including keys this model type
            // will ignore and values whose type will fail the checks below, so the log shows what
            // was supplied rather than what took effect.
            Proc_Data.Log.Debug("开始更新模型参数", "PointCorrelation");
            foreach (var param in parameters)
            {
                // The value is formatted through string interpolation, so a null value prints as
                // an empty string and an enum prints its member name.
                Proc_Data.Log.Debug($"参数: {param.Key}, 值: {param.Value}", "PointCorrelation");
            }

            // 处理通用参数
            if (parameters.ContainsKey(CorrelationConstants.PARAM_POINT_NUMBERING_OPTION) &&
                parameters[CorrelationConstants.PARAM_POINT_NUMBERING_OPTION] is PointNumberingOption option)
            {
                // This branch needs a boxed PointNumberingOption; an integer holding the same
                // underlying value does not match the pattern and falls through to the string
                // check, which also fails, leaving the option unchanged.
                model.NumberingOption = option;
                Proc_Data.Log.Debug($"设置编号选项: {option}", "PointCorrelation");
            }
            else if (parameters.ContainsKey(CorrelationConstants.PARAM_POINT_NUMBERING_OPTION) &&
                     parameters[CorrelationConstants.PARAM_POINT_NUMBERING_OPTION] is string optionStr)
            {
                // 尝试从字符串转换为枚举值
                switch (optionStr)
                {
                    // The switch compares against the constants with exact, case-sensitive string
                    // equality, so a value differing only in letter case does not match either
                    // named case.
                    case CorrelationConstants.NUMBERING_OPTION_PRESERVE:
                        model.NumberingOption = PointNumberingOption.PreserveReferenceIds;
                        break;
                    case CorrelationConstants.NUMBERING_OPTION_CUSTOM:
                        model.NumberingOption = PointNumberingOption.CustomStartNumber;
                        break;
                    // Any unrecognised string, including an empty one, selects AutoRenumber
                    // instead of keeping the previous option, unlike the correspondence-mode
                    // parsing further down, which keeps the old value when parsing fails.
                    default:
                        model.NumberingOption = PointNumberingOption.AutoRenumber;
                        break;
                }
                // The raw input string is logged here, not the enum it resolved to, so a string
                // that fell into the default case still appears under its original text.
                Proc_Data.Log.Debug($"从字符串解析编号选项: {optionStr}", "PointCorrelation");
            }

            // Only a boxed int is accepted: a long, a double or a numeric string is skipped. No
            // range check is applied, so zero or negative start values are stored as given, and
            // unlike the other settings this assignment writes no log entry.
            if (parameters.ContainsKey(CorrelationConstants.PARAM_AUTO_NUMBERING_START_VALUE) &&
                parameters[CorrelationConstants.PARAM_AUTO_NUMBERING_START_VALUE] is int startValue)
            {
                model.AutoNumberingStartValue = startValue;
            }

            // APTriangleChainModel特有参数
            if (model is APTriangleChainModel apModel)
            {
                // Each branch below uses an "is" test, which also matches derived types, and the
                // chain is else-if, so at most one model-specific block runs and the order of the
                // branches decides which block handles a model that matches more than one test.
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_TRIANGLE_CHAINS) &&
                    parameters[CorrelationConstants.PARAM_USE_TRIANGLE_CHAINS] is bool useTriangles)
                {
                    // Stored as given. The triangle-chain and KD-tree flags are set independently,
                    // and nothing here checks whether combining them makes sense.
                    apModel.UseTriangleChains = useTriangles;
                    Proc_Data.Log.Debug($"设置UseTriangleChains: {useTriangles}", "PointCorrelation");
                }

                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_KDTREE) &&
                    parameters[CorrelationConstants.PARAM_USE_KDTREE] is bool useKDTree)
                {
                    apModel.UseKDTree = useKDTree;
                    Proc_Data.Log.Debug($"设置UseKDTree: {useKDTree}", "PointCorrelation");
                }

                // The pattern needs a boxed double, so an integer such as 1 is skipped while 1.0
                // is applied; callers building the dictionary must box ratio and threshold values
                // as double.
                if (parameters.ContainsKey(CorrelationConstants.PARAM_AP_RATIO_TOLERANCE) &&
                    parameters[CorrelationConstants.PARAM_AP_RATIO_TOLERANCE] is double apRatioTolerance)
                {
                    apModel.APRatioTolerance = apRatioTolerance;
                    Proc_Data.Log.Debug($"设置APRatioTolerance: {apRatioTolerance}", "PointCorrelation");
                }

                // The minimum chain length key is also read by the Delaunay and keypoint blocks,
                // so one dictionary entry configures whichever of those models is active.
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_CHAIN_LENGTH) &&
                    parameters[CorrelationConstants.PARAM_MIN_CHAIN_LENGTH] is int minChainLength)
                {
                    apModel.MinChainLength = minChainLength;
                    Proc_Data.Log.Debug($"设置MinChainLength: {minChainLength}", "PointCorrelation");
                }

                // The scale flag is stored without interpretation; the same key is read again in
                // the keypoint block below.
                if (parameters.ContainsKey(CorrelationConstants.PARAM_APPLY_SCALE) &&
                    parameters[CorrelationConstants.PARAM_APPLY_SCALE] is bool applyScale)
                {
                    apModel.ApplyScale = applyScale;
                    Proc_Data.Log.Debug($"设置ApplyScale: {applyScale}", "PointCorrelation");
                }

                // The generic distance threshold key is shared with the RANSAC, ICP and keypoint
                // blocks, but the combined RANSAC-ICP model reads a separate RANSAC-specific key
                // instead.
                if (parameters.ContainsKey(CorrelationConstants.PARAM_DISTANCE_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_DISTANCE_THRESHOLD] is double distanceThreshold)
                {
                    apModel.DistanceThreshold = distanceThreshold;
                    Proc_Data.Log.Debug($"设置DistanceThreshold: {distanceThreshold}", "PointCorrelation");
                }

                // 角度相似度阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_ANGLE_SIMILARITY_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_ANGLE_SIMILARITY_THRESHOLD] is double angleSimilarityThreshold)
                {
                    // Stored without any range check, so a value outside whatever range the model
                    // expects is written as is.
                    apModel.AngleSimilarityThreshold = angleSimilarityThreshold;
                    Proc_Data.Log.Debug($"设置AngleSimilarityThreshold: {angleSimilarityThreshold}", "PointCorrelation");
                }

                // 三角形分箱大小
                if (parameters.ContainsKey(CorrelationConstants.PARAM_TRIANGLE_BIN_SIZE) &&
                    parameters[CorrelationConstants.PARAM_TRIANGLE_BIN_SIZE] is double triangleBinSize)
                {
                    // A bin size of zero or a negative value is not rejected here; the model
                    // receives exactly the supplied double.
                    apModel.TriangleBinSize = triangleBinSize;
                    Proc_Data.Log.Debug($"设置TriangleBinSize: {triangleBinSize}", "PointCorrelation");
                }

                // 检查相邻分箱
                if (parameters.ContainsKey(CorrelationConstants.PARAM_CHECK_ADJACENT_BINS) &&
                    parameters[CorrelationConstants.PARAM_CHECK_ADJACENT_BINS] is bool checkAdjacentBins)
                {
                    // Stored independently of the bin size; this method does not relate the two
                    // values.
                    apModel.CheckAdjacentBins = checkAdjacentBins;
                    Proc_Data.Log.Debug($"设置CheckAdjacentBins: {checkAdjacentBins}", "PointCorrelation");
                }

                // 最小映射出现次数
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_MAPPING_OCCURRENCES) &&
                    parameters[CorrelationConstants.PARAM_MIN_MAPPING_OCCURRENCES] is int minMappingOccurrences)
                {
                    // Integer only, stored without validation; the Delaunay block reads the same
                    // key for its own property.
                    apModel.MinMappingOccurrences = minMappingOccurrences;
                    Proc_Data.Log.Debug($"设置MinMappingOccurrences: {minMappingOccurrences}", "PointCorrelation");
                }

                // 相对频率阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_RELATIVE_FREQUENCY_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_RELATIVE_FREQUENCY_THRESHOLD] is double relativeFrequencyThreshold)
                {
                    // The relative frequency threshold shares its key with the Delaunay block, and
                    // no bounds are enforced on the double.
                    apModel.RelativeFrequencyThreshold = relativeFrequencyThreshold;
                    Proc_Data.Log.Debug($"设置RelativeFrequencyThreshold: {relativeFrequencyThreshold}", "PointCorrelation");
                }

                // 最大参考点测试数量
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MAX_TEST_PER_REF) &&
                    parameters[CorrelationConstants.PARAM_MAX_TEST_PER_REF] is int maxTestPerRef)
                {
                    // The per-reference test limit shares its key with the Delaunay and keypoint
                    // blocks; here it is assigned directly because this model type declares the
                    // property.
                    apModel.MaxTestPerRef = maxTestPerRef;
                    Proc_Data.Log.Debug($"设置MaxTestPerRef: {maxTestPerRef}", "PointCorrelation");
                }

                // KD树重叠率
                if (parameters.ContainsKey(CorrelationConstants.PARAM_KDTREE_OVERLAP_RATIO) &&
                    parameters[CorrelationConstants.PARAM_KDTREE_OVERLAP_RATIO] is double kdTreeOverlapRatio)
                {
                    // This KD-tree overlap key is distinct from the plain overlap ratio read by
                    // the ICP block and the ICP overlap ratio read by the combined model.
                    apModel.KDTreeOverlapRatio = kdTreeOverlapRatio;
                    Proc_Data.Log.Debug($"设置KDTreeOverlapRatio: {kdTreeOverlapRatio}", "PointCorrelation");
                }

                // KD树最大考虑点数
                if (parameters.ContainsKey(CorrelationConstants.PARAM_KDTREE_MAX_POINTS) &&
                    parameters[CorrelationConstants.PARAM_KDTREE_MAX_POINTS] is int kdTreeMaxPoints)
                {
                    // The key's constant is shorter than the property it fills, so a search for
                    // the property name will not find where this value comes from.
                    apModel.KDTreeMaxPointsToConsider = kdTreeMaxPoints;
                    Proc_Data.Log.Debug($"设置KDTreeMaxPointsToConsider: {kdTreeMaxPoints}", "PointCorrelation");
                }

                // KD树使用自适应半径
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_ADAPTIVE_RADIUS) &&
                    parameters[CorrelationConstants.PARAM_USE_ADAPTIVE_RADIUS] is bool useAdaptiveRadius)
                {
                    // The adaptive-radius flag is set independently of the radius factor below;
                    // supplying only one of them leaves the other at its current value.
                    apModel.KDTreeUseAdaptiveRadius = useAdaptiveRadius;
                    Proc_Data.Log.Debug($"设置KDTreeUseAdaptiveRadius: {useAdaptiveRadius}", "PointCorrelation");
                }

                // KD树自适应半径因子
                if (parameters.ContainsKey(CorrelationConstants.PARAM_ADAPTIVE_RADIUS_FACTOR) &&
                    parameters[CorrelationConstants.PARAM_ADAPTIVE_RADIUS_FACTOR] is double adaptiveRadiusFactor)
                {
                    // The factor is written even when adaptive radius is off, because the two
                    // entries are handled independently.
                    apModel.KDTreeAdaptiveRadiusFactor = adaptiveRadiusFactor;
                    Proc_Data.Log.Debug($"设置KDTreeAdaptiveRadiusFactor: {adaptiveRadiusFactor}", "PointCorrelation");
                }
            }

            // DelaunayTriangleChainModel特有参数
            else if (model is DelaunayTriangleChainModel delaunayModel)
            {
                // 质量容差
                if (parameters.ContainsKey(CorrelationConstants.PARAM_DT_QUALITY_TOLERANCE) &&
                    parameters[CorrelationConstants.PARAM_DT_QUALITY_TOLERANCE] is double qualityTolerance)
                {
                    // Delaunay settings are only applied when the model's runtime type matches
                    // this test and the earlier AP triangle chain test did not match.
                    delaunayModel.QualityTolerance = qualityTolerance;
                    Proc_Data.Log.Debug($"设置QualityTolerance: {qualityTolerance}", "PointCorrelation");
                }

                // 最小链长度
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_CHAIN_LENGTH) &&
                    parameters[CorrelationConstants.PARAM_MIN_CHAIN_LENGTH] is int dtMinChainLength)
                {
                    // Same shared minimum chain length key as the AP block, bound to a differently
                    // named local because pattern variables in one method must have distinct
                    // names.
                    delaunayModel.MinChainLength = dtMinChainLength;
                    Proc_Data.Log.Debug($"设置MinChainLength: {dtMinChainLength}", "PointCorrelation");
                }

                // 使用外接圆
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_CIRCUMCIRCLE) &&
                    parameters[CorrelationConstants.PARAM_USE_CIRCUMCIRCLE] is bool useCircumcircle)
                {
                    // Stored as given; this flag exists only in this block.
                    delaunayModel.UseCircumcircle = useCircumcircle;
                    Proc_Data.Log.Debug($"设置UseCircumcircle: {useCircumcircle}", "PointCorrelation");
                }

                // 使用三角形链
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_TRIANGLE_CHAINS) &&
                    parameters[CorrelationConstants.PARAM_USE_TRIANGLE_CHAINS] is bool dtUseTriangles)
                {
                    // The triangle-chain and KD-tree keys below are the same ones the AP and
                    // keypoint blocks read.
                    delaunayModel.UseTriangleChains = dtUseTriangles;
                    Proc_Data.Log.Debug($"设置UseTriangleChains: {dtUseTriangles}", "PointCorrelation");
                }

                // 使用KD树
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_KDTREE) &&
                    parameters[CorrelationConstants.PARAM_USE_KDTREE] is bool dtUseKDTree)
                {
                    // Stored as given with no cross-check against the triangle-chain flag.
                    delaunayModel.UseKDTree = dtUseKDTree;
                    Proc_Data.Log.Debug($"设置UseKDTree: {dtUseKDTree}", "PointCorrelation");
                }

                // 最小映射出现次数
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_MAPPING_OCCURRENCES) &&
                    parameters[CorrelationConstants.PARAM_MIN_MAPPING_OCCURRENCES] is int dtMinMappingOccurrences)
                {
                    // Integer only, so a boxed long or double with the same number is skipped.
                    delaunayModel.MinMappingOccurrences = dtMinMappingOccurrences;
                    Proc_Data.Log.Debug($"设置MinMappingOccurrences: {dtMinMappingOccurrences}", "PointCorrelation");
                }

                // 相对频率阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_RELATIVE_FREQUENCY_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_RELATIVE_FREQUENCY_THRESHOLD] is double dtRelativeFrequencyThreshold)
                {
                    // Stored as given; this block does not compare the threshold with the
                    // occurrence count above.
                    delaunayModel.RelativeFrequencyThreshold = dtRelativeFrequencyThreshold;
                    Proc_Data.Log.Debug($"设置RelativeFrequencyThreshold: {dtRelativeFrequencyThreshold}", "PointCorrelation");
                }

                // 最大测试参考点数量
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MAX_TEST_PER_REF) &&
                    parameters[CorrelationConstants.PARAM_MAX_TEST_PER_REF] is int dtMaxTestPerRef)
                {
                    // 此参数可能不是所有DelaunayTriangleChainModel都支持，使用反射设置
                    if (delaunayModel.GetType().GetProperty(CorrelationConstants.PARAM_MAX_TEST_PER_REF) != null)
                    {
                        // The constant's string value is used as a property name, so this applies
                        // only when the model's runtime type exposes a public property with
                        // exactly that name. When none exists the value is dropped with no log
                        // entry. The lookup is done twice, once in the guard and once with the
                        // null-conditional call.
                        delaunayModel.GetType().GetProperty(CorrelationConstants.PARAM_MAX_TEST_PER_REF)?.SetValue(delaunayModel, dtMaxTestPerRef);
                        Proc_Data.Log.Debug($"设置MaxTestPerRef: {dtMaxTestPerRef}", "PointCorrelation");
                    }
                }
            }

            // RansacModel特有参数
            else if (model is RansacModel ransacModel)
            {
                // 对应关系模式
                if (parameters.ContainsKey(CorrelationConstants.PARAM_CORRESPONDENCE_MODE) &&
                    parameters[CorrelationConstants.PARAM_CORRESPONDENCE_MODE] is string ransacCorrespondenceMode)
                {
                    // Enum.TryParse is case-sensitive in this overload and also accepts numeric
                    // strings, so "1" succeeds even if no member has that value. A boxed
                    // CorrespondenceMode value (not a string) never reaches this parse because the
                    // pattern only matches strings.
                    if (Enum.TryParse<CorrespondenceMode>(ransacCorrespondenceMode, out var mode))
                    {
                        // Assigned only on a successful parse; on failure the previous mode
                        // remains and nothing is logged, so a misspelt mode leaves no trace apart
                        // from the raw dump at the top.
                        ransacModel.CorrespondenceMode = mode;
                        Proc_Data.Log.Debug($"设置CorrespondenceMode: {mode}", "PointCorrelation");
                    }
                }

                // 使用初始距离阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_INITIAL_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_USE_INITIAL_THRESHOLD] is bool useInitialThreshold)
                {
                    // The flag is stored independently of the distance threshold below; this
                    // method does not check whether the threshold is then used.
                    ransacModel.UseInitialDistanceThreshold = useInitialThreshold;
                    Proc_Data.Log.Debug($"设置UseInitialDistanceThreshold: {useInitialThreshold}", "PointCorrelation");
                }

                // 距离阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_DISTANCE_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_DISTANCE_THRESHOLD] is double ransacDistanceThreshold)
                {
                    // Uses the generic distance threshold key shared with the AP, ICP and keypoint
                    // blocks.
                    ransacModel.DistanceThreshold = ransacDistanceThreshold;
                    Proc_Data.Log.Debug($"设置DistanceThreshold: {ransacDistanceThreshold}", "PointCorrelation");
                }
            }

            // IcpModel特有参数
            else if (model is IcpModel icpModel)
            {
                // ICP标准配准模型参数

                // 距离阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_DISTANCE_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_DISTANCE_THRESHOLD] is double icpDistanceThreshold)
                {
                    // Only two settings are read for this model, and every other key in the
                    // dictionary is ignored for it.
                    icpModel.DistanceThreshold = icpDistanceThreshold;
                    Proc_Data.Log.Debug($"设置DistanceThreshold: {icpDistanceThreshold}", "PointCorrelation");
                }

                // 重叠率阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_OVERLAP_RATIO) &&
                    parameters[CorrelationConstants.PARAM_OVERLAP_RATIO] is double icpOverlapRatio)
                {
                    // This plain overlap ratio key differs from the ICP overlap key used by the
                    // combined model and from the KD-tree overlap key used by the AP block.
                    icpModel.OverlapRatio = icpOverlapRatio;
                    Proc_Data.Log.Debug($"设置OverlapRatio: {icpOverlapRatio}", "PointCorrelation");
                }
            }

            // RansacIcpModel特有参数
            else if (model is RansacIcpModel ransacIcpModel)
            {
                // RANSAC部分参数

                // 对应关系模式
                if (parameters.ContainsKey(CorrelationConstants.PARAM_CORRESPONDENCE_MODE) &&
                    parameters[CorrelationConstants.PARAM_CORRESPONDENCE_MODE] is string ransacIcpCorrespondenceMode)
                {
                    // Same parsing rules as the RANSAC block: case-sensitive names, numeric
                    // strings accepted, and the old mode kept when parsing fails.
                    if (Enum.TryParse<CorrespondenceMode>(ransacIcpCorrespondenceMode, out var mode))
                    {
                        ransacIcpModel.CorrespondenceMode = mode;
                        Proc_Data.Log.Debug($"设置CorrespondenceMode: {mode}", "PointCorrelation");
                    }
                }

                // 使用初始距离阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_INITIAL_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_USE_INITIAL_THRESHOLD] is bool ransacIcpUseInitialThreshold)
                {
                    // The same use-initial-threshold key as the RANSAC block, stored without any
                    // dependency on the threshold value.
                    ransacIcpModel.UseInitialDistanceThreshold = ransacIcpUseInitialThreshold;
                    Proc_Data.Log.Debug($"设置UseInitialDistanceThreshold: {ransacIcpUseInitialThreshold}", "PointCorrelation");
                }

                // RANSAC距离阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_RANSAC_DISTANCE_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_RANSAC_DISTANCE_THRESHOLD] is double ransacIcpDistanceThreshold)
                {
                    // This model reads a RANSAC-specific distance key, so a value supplied only
                    // under the generic distance threshold key leaves it unchanged.
                    ransacIcpModel.RansacDistanceThreshold = ransacIcpDistanceThreshold;
                    Proc_Data.Log.Debug($"设置RansacDistanceThreshold: {ransacIcpDistanceThreshold}", "PointCorrelation");
                }

                // ICP部分参数

                // ICP重叠率阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_ICP_OVERLAP_RATIO) &&
                    parameters[CorrelationConstants.PARAM_ICP_OVERLAP_RATIO] is double ransacIcpOverlapRatio)
                {
                    // The ICP stage's overlap comes from its own key, not the plain overlap ratio
                    // key read by the ICP-only block.
                    ransacIcpModel.IcpOverlapRatio = ransacIcpOverlapRatio;
                    Proc_Data.Log.Debug($"设置IcpOverlapRatio: {ransacIcpOverlapRatio}", "PointCorrelation");
                }
            }

            // KeypointAPTModel特有参数
            else if (model is KeypointAPTModel keypointModel)
            {
                // 使用KD树
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_KDTREE) &&
                    parameters[CorrelationConstants.PARAM_USE_KDTREE] is bool kpUseKDTree)
                {
                    // The keypoint block reads the most settings; several of its keys (KD-tree,
                    // ratio tolerance, triangle chains, chain length, distance, scale,
                    // per-reference limit) are shared with the AP block.
                    keypointModel.UseKDTree = kpUseKDTree;
                    Proc_Data.Log.Debug($"设置UseKDTree: {kpUseKDTree}", "PointCorrelation");
                }

                // AP比率容差
                if (parameters.ContainsKey(CorrelationConstants.PARAM_AP_RATIO_TOLERANCE) &&
                    parameters[CorrelationConstants.PARAM_AP_RATIO_TOLERANCE] is double kpApRatioTolerance)
                {
                    // The value must be a boxed double, so an integer tolerance is skipped here
                    // exactly as in the AP block.
                    keypointModel.APRatioTolerance = kpApRatioTolerance;
                    Proc_Data.Log.Debug($"设置APRatioTolerance: {kpApRatioTolerance}", "PointCorrelation");
                }

                // 最小匹配质量
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_MATCH_QUALITY) &&
                    parameters[CorrelationConstants.PARAM_MIN_MATCH_QUALITY] is double kpMinMatchQuality)
                {
                    // Stored without a range check; this method does not relate it to the vote
                    // thresholds below.
                    keypointModel.MinMatchQuality = kpMinMatchQuality;
                    Proc_Data.Log.Debug($"设置MinMatchQuality: {kpMinMatchQuality}", "PointCorrelation");
                }

                // 使用三角形链
                if (parameters.ContainsKey(CorrelationConstants.PARAM_USE_TRIANGLE_CHAINS) &&
                    parameters[CorrelationConstants.PARAM_USE_TRIANGLE_CHAINS] is bool kpUseTriangles)
                {
                    // Stored as given; the same key configures the AP and Delaunay models.
                    keypointModel.UseTriangleChains = kpUseTriangles;
                    Proc_Data.Log.Debug($"设置UseTriangleChains: {kpUseTriangles}", "PointCorrelation");
                }

                // 边比率权重
                if (parameters.ContainsKey(CorrelationConstants.PARAM_SIDE_RATIO_WEIGHT) &&
                    parameters[CorrelationConstants.PARAM_SIDE_RATIO_WEIGHT] is double kpSideRatioWeight)
                {
                    // The side-ratio and angle weights are stored independently and are not
                    // normalised to any total, so supplying only one changes their balance.
                    keypointModel.SideRatioWeight = kpSideRatioWeight;
                    Proc_Data.Log.Debug($"设置SideRatioWeight: {kpSideRatioWeight}", "PointCorrelation");
                }

                // 角度权重
                if (parameters.ContainsKey(CorrelationConstants.PARAM_ANGLE_WEIGHT) &&
                    parameters[CorrelationConstants.PARAM_ANGLE_WEIGHT] is double kpAngleWeight)
                {
                    // Applied as is; see the side-ratio weight above for how the two combine here.
                    keypointModel.AngleWeight = kpAngleWeight;
                    Proc_Data.Log.Debug($"设置AngleWeight: {kpAngleWeight}", "PointCorrelation");
                }

                // 最小投票数
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_VOTE_COUNT) &&
                    parameters[CorrelationConstants.PARAM_MIN_VOTE_COUNT] is int kpMinVoteCount)
                {
                    // Integer only; zero or negative counts are not rejected here.
                    keypointModel.MinVoteCount = kpMinVoteCount;
                    Proc_Data.Log.Debug($"设置MinVoteCount: {kpMinVoteCount}", "PointCorrelation");
                }

                // 每参考点最大测试数
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MAX_TEST_PER_REF) &&
                    parameters[CorrelationConstants.PARAM_MAX_TEST_PER_REF] is int kpMaxTestPerRef)
                {
                    // Assigned directly, unlike the Delaunay block, because this model type
                    // declares the property.
                    keypointModel.MaxTestPerRef = kpMaxTestPerRef;
                    Proc_Data.Log.Debug($"设置MaxTestPerRef: {kpMaxTestPerRef}", "PointCorrelation");
                }

                // 最小链长度
                if (parameters.ContainsKey(CorrelationConstants.PARAM_MIN_CHAIN_LENGTH) &&
                    parameters[CorrelationConstants.PARAM_MIN_CHAIN_LENGTH] is int kpMinChainLength)
                {
                    // The shared minimum chain length key, read as an int as in the other blocks.
                    keypointModel.MinChainLength = kpMinChainLength;
                    Proc_Data.Log.Debug($"设置MinChainLength: {kpMinChainLength}", "PointCorrelation");
                }

                // 距离阈值
                if (parameters.ContainsKey(CorrelationConstants.PARAM_DISTANCE_THRESHOLD) &&
                    parameters[CorrelationConstants.PARAM_DISTANCE_THRESHOLD] is double kpDistanceThreshold)
                {
                    // The generic distance threshold key, the same entry the AP, RANSAC and ICP
                    // blocks read.
                    keypointModel.DistanceThreshold = kpDistanceThreshold;
                    Proc_Data.Log.Debug($"设置DistanceThreshold: {kpDistanceThreshold}", "PointCorrelation");
                }

                // 应用比例
                if (parameters.ContainsKey(CorrelationConstants.PARAM_APPLY_SCALE) &&
                    parameters[CorrelationConstants.PARAM_APPLY_SCALE] is bool kpApplyScale)
                {
                    // The same scale flag key as the AP block.
                    keypointModel.ApplyScale = kpApplyScale;
                    Proc_Data.Log.Debug($"设置ApplyScale: {kpApplyScale}", "PointCorrelation");
                }

                // 抑制弱匹配
                if (parameters.ContainsKey(CorrelationConstants.PARAM_KP_SUPPRESS_WEAK_MATCHES) &&
                    parameters[CorrelationConstants.PARAM_KP_SUPPRESS_WEAK_MATCHES] is bool kpSuppressWeakMatches)
                {
                    // Stored independently of the total-vote-weight and winner-ratio values below,
                    // which are written whether or not suppression is switched on.
                    keypointModel.SuppressWeakMatches = kpSuppressWeakMatches;
                    Proc_Data.Log.Debug($"设置SuppressWeakMatches: {kpSuppressWeakMatches}", "PointCorrelation");
                }

                // 最小总投票权重
                if (parameters.ContainsKey(CorrelationConstants.PARAM_KP_MIN_TOTAL_VOTE_WEIGHT) &&
                    parameters[CorrelationConstants.PARAM_KP_MIN_TOTAL_VOTE_WEIGHT] is double kpMinTotalVoteWeight)
                {
                    // Needs a boxed double, so a whole-number weight supplied as an int is
                    // skipped.
                    keypointModel.MinTotalVoteWeight = kpMinTotalVoteWeight;
                    Proc_Data.Log.Debug($"设置MinTotalVoteWeight: {kpMinTotalVoteWeight}", "PointCorrelation");
                }

                // 强胜出者比率
                if (parameters.ContainsKey(CorrelationConstants.PARAM_KP_STRONG_WINNER_RATIO) &&
                    parameters[CorrelationConstants.PARAM_KP_STRONG_WINNER_RATIO] is double kpStrongWinnerRatio)
                {
                    // The last setting read; after this the method returns, leaving every
                    // unmatched key of the dictionary unused for this model.
                    keypointModel.StrongWinnerRatio = kpStrongWinnerRatio;
                    Proc_Data.Log.Debug($"设置StrongWinnerRatio: {kpStrongWinnerRatio}", "PointCorrelation");
                }
            }
        }
    }
}
