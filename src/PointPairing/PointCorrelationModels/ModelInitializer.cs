/*
 * Brings the point-correlation models and their default option values into a ready state once per
 * process, and keeps them there. Initialize registers the six models into ModelRegistry when its
 * list is empty. It then replaces ModelRegistry.LastUsedOptions with a new dictionary of typed
 * defaults and sets a static flag, so later calls return early. EnsureInitialized is what
 * ModelRegistry calls before it reads options or compares models. It runs Initialize when the flag
 * is clear, and reloads the defaults when the flag is set but LastUsedOptions has been set to
 * null. The flag and the options dictionary are static state shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
namespace PointPairing.PointCorrelationModels
{
    /// <summary>
    /// モデルの初期化を確実に行うためのヘルパークラス
    /// </summary>
    public static class ModelInitializer
    {
        // 初期化済みかどうかのフラグ
        private static bool _isInitialized = false;

        /// <summary>
        /// すべてのモデルを登録し、初期化
        /// </summary>
        public static void Initialize()
        {
            // 初期化済みの場合はスキップ
            if (_isInitialized)
            {
                // Every later call ends here, including the call EnsureInitialized makes when the
                // flag is already set, so that call leaves the models and options unchanged.
                Proc_Data.Log.Debug("モデル初期化はすでに完了しています", nameof(Initialize));
                return;
            }

            Proc_Data.Log.Info("モデル初期化開始", nameof(Initialize));

            // Any exception from registration or option setup is logged and rethrown below, and
            // _isInitialized stays false, so the next EnsureInitialized runs the sequence again.
            // If some models were already registered by then, the Count check skips registration
            // on that retry.
            try
            {
            // モデルレジストリを初期化
            // Models are registered once per process; a later run (after LastUsedOptions was
            // reset) only reloads the options, as RegisterModel rejects a duplicate Name.
            if (ModelRegistry.AvailableModels.Count == 0)
            {
            // Registration order is the order in which CompareModels runs the models. It is also
            // the first-match order GetModel uses when it searches by name or by type.
            ModelRegistry.RegisterModel(new RansacModel());
            ModelRegistry.RegisterModel(new IcpModel());
            ModelRegistry.RegisterModel(new RansacIcpModel());
            ModelRegistry.RegisterModel(new APTriangleChainModel());
            ModelRegistry.RegisterModel(new DelaunayTriangleChainModel());
            ModelRegistry.RegisterModel(new KeypointAPTModel());
            }

                // The defaults below are stored with specific runtime types (double, int, short,
                // bool, string, PrefilterLevel). ModelRegistry.GetOption<T> matches them with an
                // "is T" test, so a reader must ask for the stored type. For example,
                // IcpRegularizationWeight is the int 30, not a double, and Option55 through
                // Option61 are short.
                Proc_Data.Log.Debug("登録済みのモデルにアクセスを試みます...", nameof(Initialize));

                // 全モデルの初期オプションを登録
                ModelRegistry.LastUsedOptions = new Dictionary<string, object>
                {
                    // RANSACの基本パラメータ
                    ["RansacAlgorithm"] = "MSAC",             // アルゴリズム：MSAC
                    ["RansacScoreCorrection"] = true,         // スコア補正：有効
                    ["UseGuidedSampling"] = false,            // ガイド付きサンプリング：無効
                    ["UseDistanceHashFilter"] = true,         // ハッシュフィルタ：有効
                    ["FilterLevel"] = PrefilterLevel.Standard, // プレフィルタレベル：標準
                    ["MagicSeedingEnabled"] = true,           // マジック種点抽出：有効
                    ["MaxIterationTimeInMilliseconds"] = 3.0,
                    ["InlierThreshold"] = 3.0,                // 内点閾値
                    ["RansacMainConfidence"] = 0.85,
                    ["InitialSeedPointPercentage"] = 0.001,   // 初期種点割合
                    ["MaxClusterZStd"] = 2.5,
                    ["Option12"] = "Value12",
                    ["Option13"] = 0.1,
                    ["StopConfidence"] = 0.7,                 // 停止型信頼度

                // RANSACのPCA特殊化と不均衡データ対策 
                    ["MaxStandardDeviationRatio"] = 0.02,     // 偏差比率上限
                    ["MinimumQualityThreshold"] = 0.7,        // 最低品質基準
                    ["MinImprovementRate"] = 0.4,             // 改善率閾値
                    ["ScoringWeightInliers"] = 0.6,           // 内部スコア重み
                    ["ImbalanceMinSeedYield"] = 0.001,        // 不均衡最小効率
                    ["ImbalanceRescueEnabled"] = true,        // 不均衡救済機能
                    ["Option21"] = 0.01,
                    ["Option22"] = true,
                    ["Option23"] = 0.5,
                    ["MinKeypointCount"] = 3,                 // キーポイント最小数
                    ["MinimumMatchingGoalPercentage"] = 0.2, // 最小マッチ目標割合
                    ["LowDensityRescueMultiplier"] = 8,       // 低密度救済乗数
                    ["GuidedSamplingRatio"] = 0.9,            // ガイド付きサンプル比率
                    ["GridCellCount"] = 0,                    // グリッドのセル数
                    ["RansacCleanResultBeforeCalculation"] = false, // 計算前にクリーンアップ
                    ["Option30"] = 2.0,
                    ["Option31"] = true,
                    ["Option32"] = 3,
                    ["Option33"] = true,
                    ["Option34"] = true,
                    ["Option35"] = 3,
                    ["Option36"] = 0.0,
                    ["Option37"] = "Value37",
                    ["Option38"] = "Value38",
                    ["Option39"] = 1,
                    ["Option40"] = 0.001,
                    ["EnableDelaunayRansacOptimization"] = false,    // DRAN最適化
                    ["DelaunayMonitoringRate"] = 0.001,            // DRAN定期監査比率
                    ["Option43"] = false,
                    ["Option44"] = "Value44",
                    ["Option45"] = false,
                    ["Option46"] = "Value46",
                    ["Option47"] = "",
                    ["Option48"] = true,
                    ["Option49"] = true,
                    ["Option50"] = true,
                    ["Option51"] = true,
                    ["Option52"] = true,
                    ["Option53"] = true,
                    ["Option54"] = 0.005,
                    ["Option55"] = (short)3,
                    ["Option56"] = (short)1,
                    ["Option57"] = (short)5,
                    ["Option58"] = (short)7,
                    ["Option59"] = (short)2,
                    ["Option60"] = (short)3,
                    ["Option61"] = (short)4,
                    ["Option62"] = "Value62",
                    ["Option63"] = "Value63",
                    ["Option64"] = "Value64",
                    ["Option65"] = "Value63",
                    ["Option66"] = "Value62",

                    // ICPのデフォルト設定
                    ["IcpMaxIterations"] = 50,                    // 最大反復回数
                    ["IcpConvergenceThreshold"] = 0.0001,          // 収束判定閾値
                    ["Option69"] = "Value69",
                    ["Option70"] = true,

                // ICPの正則化パラメータ
                    ["IcpUseRegularization"] = false,              // 正則化を使用（初期設定時は無効）
                    ["IcpRegularizationWeight"] = 30              // 正則化重み係数
                };

                // デバッグログの追加
                Proc_Data.Log.Info($"登録されたRANSAC初期オプション数: {ModelRegistry.LastUsedOptions.Count}件", nameof(Initialize));
                Proc_Data.Log.Debug("初期オプション内容: " + string.Join(", ", ModelRegistry.LastUsedOptions.Keys), nameof(Initialize));

                // The flag is set only after both registration and the option dictionary have
                // succeeded.
                _isInitialized = true;
                Proc_Data.Log.Info("モデル初期化完了", nameof(Initialize));
            }
            catch (Exception ex)
            {
                Proc_Data.Log.Error($"モデル初期化エラー: {ex.Message}", nameof(Initialize));
                Debug.WriteLine($"モデル初期化エラー: {ex.Message}");
                // Rethrowing lets callers such as GetOption and CompareModels see the failure
                // instead of working with an empty registry.
                throw; // エラーを再スロー
            }
        }


        /// <summary>
        /// モデルが確実に初期化されていることを確認するヘルパーメソッド
        /// </summary>
        public static void EnsureInitialized()
        {
            Proc_Data.Log.Debug($"EnsureInitialized呼び出しを検知: _isInitialized={_isInitialized}", nameof(EnsureInitialized));

            // A clear flag covers both the first call and a retry after Initialize threw.
            if (!_isInitialized)
            {
                Proc_Data.Log.Info("モデルが未初期化のため、初期化を実行します", nameof(EnsureInitialized));
                Initialize();
            }
            else
            {
                // まず前回初期化時の情報を確認させてもらう
                var lastOptions = ModelRegistry.LastUsedOptions;

                // オプションが初期化されていない場合は再初期化
                if (lastOptions == null)
                {
                    Proc_Data.Log.Warning("LastUsedOptionsがnullのため、再初期化を実行します", nameof(EnsureInitialized));
                    // Clearing the flag is required here; otherwise Initialize would take its
                    // early return and LastUsedOptions would stay null.
                    _isInitialized = false;
                    Initialize();
                }
                else 
                {
                    Proc_Data.Log.Debug($"現在のオプション内容: {lastOptions.Count}件", nameof(EnsureInitialized));
                    Proc_Data.Log.Debug("オプションキー: " + string.Join(", ", lastOptions.Keys), nameof(EnsureInitialized));

                    // The flag is set on this branch, so Initialize only logs and returns.
                    // LastUsedOptions is therefore still the same dictionary object that
                    // lastOptions refers to.
                    Initialize();

                    // 前回の値を確認
                    Proc_Data.Log.Debug($"reassigned initial values by: {ModelRegistry.LastUsedOptions?.Count ?? 0}件", nameof(EnsureInitialized));
                
            // Perform the Reassigning it!
                    if (lastOptions != null && lastOptions.Count > 0)
                    {
                        // 元の値で初期化する
                        int count = 0;
                        // Writes each captured key and value into ModelRegistry.LastUsedOptions
                        // through the indexer, which overwrites an existing key and adds a missing
                        // one. The count ends up equal to lastOptions.Count.
                        foreach (var kvp in lastOptions)
                        {
                            ModelRegistry.LastUsedOptions[kvp.Key] = kvp.Value;
                            count++;
                        }
                        Proc_Data.Log.Info($"元の値で初期化しました: {count}件", nameof(EnsureInitialized));
                    }
                    else if (lastOptions != null && lastOptions.Count == 0)
                    {
                        // 空の辞書の場合はログに記録
                        Proc_Data.Log.Info("空のオプション辞書を検出したため、元の値は保持しません", nameof(EnsureInitialized));
                    }
                    
                    // 初期化後の確認
                    Proc_Data.Log.Debug($"初期化後のオプション数: {ModelRegistry.LastUsedOptions?.Count ?? 0}", nameof(EnsureInitialized));
                }
            }
        }
    }
}
