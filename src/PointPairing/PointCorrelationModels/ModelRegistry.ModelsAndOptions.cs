/*
 * Holds the process-wide list of point-correlation models, the shared option dictionary, and the
 * lookups built on them. RegisterModel fills the list, which ModelInitializer does. GetModel
 * resolves a name or caller key to a registered instance, and ApplyPrefilter wraps that instance
 * in a PrefilterModelDecorator. CompareModels runs every registered model on the same point sets
 * and ranks the results. Options go in through SaveOptions and come out through the GetOption
 * overloads, which call ModelInitializer.EnsureInitialized first, so reading an option can
 * register models or reload defaults as a side effect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Proc_Data;

namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// 点群位置合わせモデルを管理するレジストリ
    /// </summary>
    public static class ModelRegistry
    {
        // 利用可能なモデルのリスト
        private static readonly List<IPointCorrelationModel> _availableModels = new List<IPointCorrelationModel>();

        // 最後に使用されたオプション
        public static Dictionary<string, object> 
            LastUsedOptions { get; set; }

        /// <summary>
        /// レジストリに登録されているすべてのモデルを取得
        /// </summary>
        public static IReadOnlyList<IPointCorrelationModel> AvailableModels => _availableModels;

        /// <summary>
        /// モデルをレジストリに登録
        /// </summary>
        public static void RegisterModel(IPointCorrelationModel model)
        {
            // A null model and a second model with an existing Name are both rejected, so each
            // Name appears once in the list. The Name comparison is ordinal and case-sensitive.
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            if (_availableModels.Any(m => m.Name == model.Name))
                throw new ArgumentException($"Model with name '{model.Name}' is already registered.");

            _availableModels.Add(model);
        }

        /// <summary>
        /// 呼び出し側が使うモデルキー（コマンド、オプション、ツールウィンドウのタグ）とモデルの型
        /// </summary>
        private static readonly Dictionary<string, Type> _modelKeys = new Dictionary<string, Type>
        {
            ["RANSAC"] = typeof(RansacModel),
            ["APT"] = typeof(APTriangleChainModel),
            ["APTriangleChain"] = typeof(APTriangleChainModel),
            ["KeypointAPT"] = typeof(KeypointAPTModel),
            ["KDTreeTriangleMatching"] = typeof(APTriangleChainModel),
            ["UnorderedTriangleMatching"] = typeof(DelaunayTriangleChainModel),
            ["KDTreeMatching"] = typeof(IcpModel),
            ["StepwiseMatching"] = typeof(RansacIcpModel),
            ["ExtendedMatching"] = typeof(KeypointAPTModel)
        };

        /// <summary>
        /// モデル名が指定されない場合（null、"Auto"、"BasicModel"）に使うモデルキー
        /// </summary>
        public static string DefaultModelId => "RANSAC";

        /// <summary>
        /// 以後の処理で使う現在のモデル（未選択ならnull）
        /// </summary>
        public static IPointCorrelationModel CurrentModel { get; set; }

        /// <summary>
        /// 現在有効なモデル
        /// </summary>
        public static IPointCorrelationModel ActiveModel => CurrentModel;

        /// <summary>
        /// 最後に選択されたモデルキー
        /// </summary>
        public static string ActiveTag => GetOption("ModelType", DefaultModelId);

        /// <summary>
        /// 指定した名前のモデルを取得
        /// </summary>
        public static IPointCorrelationModel GetModel(string name)
        {
            // GetModel does not trigger initialization, so before ModelInitializer has run the
            // list is empty and every name returns null. For example, "Auto" becomes "RANSAC"; if
            // no model's Name is exactly "RANSAC", the key table maps it to typeof(RansacModel),
            // and the first registered RansacModel or subclass is returned.
            if (string.IsNullOrEmpty(name) || name == "Auto" || name == "BasicModel")
                name = DefaultModelId;

            // The comparison is ordinal and case-sensitive; an unknown name returns null instead
            // of throwing. A model key finds the registered model of its type.
            return _availableModels.FirstOrDefault(m => m.Name == name)
                ?? (_modelKeys.TryGetValue(name, out Type modelType) ? _availableModels.FirstOrDefault(modelType.IsInstanceOfType) : null);
        }

        /// <summary>
        /// 登録済みの全モデルで点群を対応付け、対応数の多い順（同数なら平均残差の小さい順）に結果を返す
        /// </summary>
        public static (IComparedModel bestModel, List<ModelComparisonResult> results) CompareModels(List<PointData> referencePoints, List<PointData> testPoints)
        {
            // Registers the models and loads defaults if needed; without this call the loop below
            // could find an empty list.
            ModelInitializer.EnsureInitialized();

            var results = new List<ModelComparisonResult>();
            foreach (var model in _availableModels)
            {
                // The timing covers the correlation call, the pairing and the residual average,
                // because Elapsed is read in the initializer below after AverageResidual has been
                // computed.
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    var (matchedReference, matchedTest) = model.CorrelatePointSets(referencePoints, testPoints);
                    // Zip pairs the two returned lists by index and stops at the shorter one, so
                    // if their lengths differ the extra points are dropped.
                    var matches = matchedReference.Zip(matchedTest, (r, t) => (Reference: r, Test: t)).ToList();
                    // With no matches the average residual is double.MaxValue, so that result
                    // sorts last among results with equal match counts. QualityScore is matches
                    // per reference point as a percentage: 40 matches over 200 reference points
                    // gives 20.0, and it is 0 when there are no reference points.
                    results.Add(new ModelComparisonResult
                    {
                        Model = new ComparedModel(model),
                        Matches = matches,
                        AverageResidual = matches.Count > 0 ? matches.Average(m => m.Reference.Residual) : double.MaxValue,
                        QualityScore = referencePoints.Count > 0 ? 100.0 * matches.Count / referencePoints.Count : 0,
                        ProcessingTimeMs = stopwatch.Elapsed.TotalMilliseconds
                    });
                }
                catch (Exception ex)
                {
                    // A model that throws is logged and left out of the results, so the results
                    // can hold fewer entries than AvailableModels.
                    Log.Warning($"Model '{model.Name}' failed in comparison: {ex.Message}", nameof(ModelRegistry));
                }
            }

            // Results are sorted by MatchCount descending, with ties going to the smaller
            // AverageResidual.
            results = results.OrderByDescending(r => r.MatchCount).ThenBy(r => r.AverageResidual).ToList();
            // bestModel is null when the list is empty or no result has a positive MatchCount; the
            // full ranked list is returned either way.
            return (results.FirstOrDefault(r => r.MatchCount > 0)?.Model, results);
        }

        /// <summary>
        /// モデルにフィルターデコレータを適用する
        /// </summary>
        /// <param name="modelName">フィルター対象のモデル名</param>
        /// <param name="usePrefilter">プレフィルターを有効にするか</param>
        /// <returns>フィルター適用済みモデル</returns>
        public static IPointCorrelationModel ApplyPrefilter(string modelName, bool usePrefilter = true)
        {
            // An unknown name yields null rather than an exception, and the caller must check for
            // it.
            var baseModel = GetModel(modelName);
            if (baseModel == null)
                return null;

            // With usePrefilter false, the registered instance itself is returned without a
            // decorator.
            if (usePrefilter)
            {
                // The prefilter keeps whatever defaults PrefilterCoordinator sets, unlike the
                // overload below, which sets each field explicitly.
                var prefilter = new PrefilterCoordinator();
                return new PrefilterModelDecorator(baseModel, prefilter);
            }
            return baseModel;
        }

        /// <summary>
        /// 距離ハッシュフィルターを適用したモデルを取得（変換レベル指定可能）
        /// </summary>
        /// <param name="modelName">対象モデル名</param>
        /// <param name="filterLevel">フィルタリングレベル</param>
        /// <param name="binSize">ヒストグラムのビンサイズ</param>
        /// <param name="minMatches">最小一致数</param>
        /// <param name="distanceTolerance">距離許容率</param>
        /// <param name="minPointsForFiltering">フィルタリングが必要な最小点数</param>
        /// <returns>フィルター適用済みモデルまたは元モデル</returns>
        public static IPointCorrelationModel ApplyPrefilter(
            string modelName,
            PrefilterLevel filterLevel = PrefilterLevel.Standard,
            double binSize = 0.5,
            int minMatches = 3,
            double distanceTolerance = 0.2,
            int minPointsForFiltering = 8)
        {
            var baseModel = GetModel(modelName);
            if (baseModel == null)
                return null;

            // PrefilterLevel.None returns the registered model without a decorator. Any other
            // level wraps it with a coordinator set from these arguments; with the defaults that
            // is bin size 0.5, at least 3 matches, distance tolerance 0.2, and filtering from 8
            // points.
            if (filterLevel != PrefilterLevel.None)
            {
                var prefilter = new PrefilterCoordinator
                {
                    FilterLevel = filterLevel,
                    BinSize = binSize,
                    MinMatchesRequired = minMatches,
                    DistanceTolerance = distanceTolerance,
                    MinPointsForFiltering = minPointsForFiltering
                };

                return new PrefilterModelDecorator(baseModel, prefilter);
            }
            return baseModel;
        }


        /// <summary>
        /// モデルオプションを保存する
        /// </summary>
        public static void SaveOptions(Dictionary<string, object> options)
        {
            // A null argument is ignored. Otherwise entries are merged by key, overwriting
            // existing values and leaving other keys untouched.
            if (options == null)
                return;

            // LastUsedOptionsが初期化されていない場合は初期化
            if (LastUsedOptions == null)
            {
                // Options saved before the models are initialized are replaced at the next
                // EnsureInitialized, because Initialize then assigns a new default dictionary to
                // LastUsedOptions.
                LastUsedOptions = new Dictionary<string, object>();
            }

            // オプションを保存
            foreach (var option in options)
            {
                LastUsedOptions[option.Key] = option.Value;
            }
        }

        /// <summary>
        /// 保存されたモデルオプションを取得する
        /// </summary>
        public static T GetOption<T>(string key)
        {
            ModelInitializer.EnsureInitialized();

            // 型安全な方法でオプションを取得
            object value;

            // 1. LastUsedOptionsからオプションを検索
            if (LastUsedOptions != null && LastUsedOptions.TryGetValue(key, out value))
            {
                // A null value, or a value of another runtime type, fails this test; for example,
                // GetOption<int>("Option55") fails because that default is a boxed short.
                if (value is T typedValue)
                {
                    return typedValue;
                }
            }

            // 2. もう一度LastUsedOptionsを検索
            if (LastUsedOptions != null && LastUsedOptions.TryGetValue(key, out value))
            {
                // This repeats the same lookup, so a type mismatch still fails here and ends in
                // the ArgumentException below, whose message reports the key as not found.
                if (value is T typedValue)
                {
                    return typedValue;
                }
            }

            // キーが見つからない場合は例外をスロー
            throw new ArgumentException($"Option with key '{key}' not found in the model options.");
        }

        /// <summary>
        /// 保存されたモデルオプションを取得する（見つからない場合は既定値）
        /// </summary>
        public static T GetOption<T>(string key, T defaultValue)
        {
            ModelInitializer.EnsureInitialized();

            // A missing key, a null value and a wrong type all return defaultValue. ActiveTag
            // relies on this: "ModelType" is not among the defaults, so it yields "RANSAC" until a
            // caller saves that key.
            if (LastUsedOptions != null && LastUsedOptions.TryGetValue(key, out object value) && value is T typedValue)
                return typedValue;

            return defaultValue;
        }
    }
}
