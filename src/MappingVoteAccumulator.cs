/*
 * Accumulates votes that pair reference-image point IDs with test-image point IDs, then turns the
 * tallies into one-to-one matches. Callers feed pairs through AddVote, which counts them in a
 * nested table only while AppSettings.EnableIntelligentSuppression is on; GetFilteredMappings then
 * drops reference points spread over too many test points, keeps pairs above a vote threshold that
 * grows with the largest tally, and assigns test points greedily from the highest votes down. The
 * remaining public methods read the same table for statistics, a debug copy and the reasons
 * reference points are discarded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

/// <summary>
/// 映射点投票累加器
/// 负责累积并管理匹配点的投票计数，实现智能点位配对
/// </summary>
public class MappingVoteAccumulator
{
    /// <summary>
    /// 投票表：[参考图点ID][测试图点ID] = 投票计数
    /// </summary>
    private Dictionary<int, Dictionary<int, int>> _voteTable;

    /// <summary>
    /// 投票来源表：[参考图点ID-测试图点ID组合] = 投票来源集合
    /// </summary>
    private Dictionary<(int, int), HashSet<int>> _voteSourcesTable;

    /// <summary>
    /// 最小投票数阈值
    /// </summary>
    public int MinVoteCount { get; set; } = 3;

    /// <summary>
    /// 相对频率阈值
    /// </summary>
    public double RelativeFrequencyThreshold { get; set; } = 0.3;

    /// <summary>
    /// 最大允许的同一参考点匹配数量
    /// </summary>
    public int MaxTestPerRef { get; set; } = 2;

    /// <summary>
    /// 用于详细日志记录的开关
    /// </summary>
    public bool EnableDetailedLogging { get; set; } = true;

    /// <summary>
    /// 构造函数
    /// </summary>
    public MappingVoteAccumulator()
    {
        // Outer key is the reference ID, inner key the test ID, value the number of AddVote calls
        // for that pair.
        _voteTable = new Dictionary<int, Dictionary<int, int>>();
        // Each set keeps distinct source IDs, so repeated votes from one source are stored once
        // even though the counter still rises.
        _voteSourcesTable = new Dictionary<(int, int), HashSet<int>>();
    }

    /// <summary>
    /// 添加投票
    /// </summary>
    /// <param name="refId">参考图点ID</param>
    /// <param name="testId">测试图点ID</param>
    /// <param name="sourceId">来源点ID（如果有）</param>
    public void AddVote(int refId, int testId, int sourceId = -1)
    {
        // When the setting is off the call does nothing, so later filtering sees only votes cast
        // while it was on.
        if (AppSettings.EnableIntelligentSuppression)
        {
            // 初始化嵌套字典
            if (!_voteTable.ContainsKey(refId))
                _voteTable[refId] = new Dictionary<int, int>();

            // A missing pair starts at zero so the increment below yields 1 on the first vote.
            if (!_voteTable[refId].ContainsKey(testId))
                _voteTable[refId][testId] = 0;

            // 累加投票
            _voteTable[refId][testId]++;

            // 记录投票来源（如果提供了来源ID）
            if (sourceId >= 0)
            {
                // Negative source IDs mean no source, so no set is created or logged for them.
                var key = (refId, testId);
                if (!_voteSourcesTable.ContainsKey(key))
                    _voteSourcesTable[key] = new HashSet<int>();

                _voteSourcesTable[key].Add(sourceId);
            }

            // 添加详细日志
            if (EnableDetailedLogging && sourceId >= 0)
            {
                Proc_Data.Log.Trace($"添加投票 - 参考点: {refId}, 测试点: {testId}, 来源点: {sourceId}, 当前票数: {_voteTable[refId][testId]}", "MappingVoteAccumulator");
            }
        }
    }

    /// <summary>
    /// 获取满足条件的点位匹配
    /// </summary>
    /// <returns>匹配点位列表</returns>
    public List<(int refId, int testId)> GetFilteredMappings()
    {
        var result = new List<(int refId, int testId)>();
        var assignedTestPoints = new HashSet<int>();

        try
        {
            if (EnableDetailedLogging)
            {
                Proc_Data.Log.Debug("开始筛选投票映射点位...", "MappingVoteAccumulator");
            }

            // 检查投票表是否有效
            if (_voteTable == null || _voteTable.Count == 0)
            {
                if (EnableDetailedLogging)
                {
                    Proc_Data.Log.Debug("投票表为空，没有可筛选的映射点位", "MappingVoteAccumulator");
                    Proc_Data.Log.Debug("---------------------", "MappingVoteAccumulator");
                }
                return result;
            }

            // 预过滤：排除已经匹配太多点的参考点
            int dynamicMaxTestPerRef = Math.Min(MaxTestPerRef, 15);

            // Counts distinct test IDs across all reference points, not the total number of pairs.
            int totalTestPoints = new HashSet<int>(
            _voteTable.Values.SelectMany(dict => dict.Keys)).Count;

            // Example: MaxTestPerRef 10 and 20 test points gives ceil(6)=6, min(10,6)=6, and the
            // Max below keeps 6; with the default MaxTestPerRef of 2 this is at most 2, so the
            // floor of 5 wins.
            int dynamicThreshold = Math.Min(dynamicMaxTestPerRef,
                (int)Math.Ceiling(totalTestPoints * 0.3));

            // A reference point counts as unstable only when it has votes for more distinct test
            // points than this value.
            var filterThreshold = Math.Max(5, dynamicThreshold);

            if (EnableDetailedLogging)
            {
                Proc_Data.Log.Debug($"过滤阈值 = {filterThreshold} (动态计算: min({MaxTestPerRef}, 15%)，总测试点: {totalTestPoints}, 但最少5个)", "MappingVoteAccumulator");
            }

            // 首先筛选出稳定的参考点
            var stableRefIds = _voteTable.Keys
                .Where(refId => _voteTable[refId] != null && _voteTable[refId].Count <= filterThreshold)
                .ToList();

            if (EnableDetailedLogging)
            {
                int unstableRefPoints = _voteTable.Count - stableRefIds.Count;
                if (unstableRefPoints > 0)
                {
                    Proc_Data.Log.Debug($"过滤掉 {unstableRefPoints} 个不稳定参考点 (匹配测试点数量 > {filterThreshold})", "MappingVoteAccumulator");
                    foreach (var id in _voteTable.Keys.Where(id => !stableRefIds.Contains(id)))
                    {
                        if (_voteTable[id] != null)
                            Proc_Data.Log.Debug($"  不稳定参考点 {id}: {_voteTable[id].Count} 个测试点匹配 (> {filterThreshold})", "MappingVoteAccumulator");
                    }
                }
            }

            // 找出全局最大票数，用于相对频率计算
            int maxGlobalVotes = 0;
            // The largest single pair tally is taken over all reference points, including unstable
            // ones, so an unstable point can still raise the threshold for the others.
            foreach (var refDict in _voteTable.Values)
            {
                if (refDict == null || refDict.Count == 0)
                    continue;

                foreach (var count in refDict.Values)
                {
                    maxGlobalVotes = Math.Max(maxGlobalVotes, count);
                }
            }

            // 计算有效阈值
            int effectiveThreshold = Math.Max(MinVoteCount, (int)(maxGlobalVotes * RelativeFrequencyThreshold));

            if (EnableDetailedLogging)
            {
                Proc_Data.Log.Debug($"投票统计: 最大票数={maxGlobalVotes}, 有效阈值={effectiveThreshold} " +
                              $"(最小投票数={MinVoteCount}, 最大票数*相对频率={maxGlobalVotes}*{RelativeFrequencyThreshold}={maxGlobalVotes * RelativeFrequencyThreshold:F2})", "MappingVoteAccumulator");
            }

            // 收集候选匹配 - 避免使用可能为null的表达式作为lambda参数
            var allCandidates = new List<(int refId, int testId, int votes)>();

            foreach (var refId in stableRefIds)
            {
                if (_voteTable[refId] == null)
                    continue;

                foreach (var kv in _voteTable[refId])
                {
                    int testId = kv.Key;
                    int votes = kv.Value;

                    // Pairs at exactly the threshold are kept.
                    if (votes >= effectiveThreshold)
                    {
                        allCandidates.Add((refId, testId, votes));
                    }
                }
            }

            // 按票数降序排序
            if (allCandidates.Count > 0)
            {
                // OrderByDescending is a stable sort, so pairs with equal votes keep the table's
                // enumeration order, which then decides who wins a shared test point.
                allCandidates = allCandidates.OrderByDescending(m => m.votes).ToList();
            }

            if (EnableDetailedLogging)
            {
                Proc_Data.Log.Debug($"找到 {allCandidates.Count} 个候选匹配点对，应用1:1约束", "MappingVoteAccumulator");
            }

            // 应用1:1约束 - 确保每个测试点只被分配一次
            foreach (var candidate in allCandidates)
            {
                int refId = candidate.refId;
                int testId = candidate.testId;
                int votes = candidate.votes;

                // 检查并应用1:1约束
                if (assignedTestPoints.Contains(testId))
                {
                    if (EnableDetailedLogging)
                    {
                        Proc_Data.Log.Debug($"跳过辅助匹配: 参考点 {refId} -> 测试点 {testId}, 票数: {votes}, " +
                                    $"理由: 测试点已被分配给其他参考点", "MappingVoteAccumulator");
                    }
                    continue;
                }

                // 添加匹配并标记测试点已分配
                result.Add((refId, testId));
                assignedTestPoints.Add(testId);

                if (EnableDetailedLogging)
                {
                    Proc_Data.Log.Debug($"选择最终匹配: 参考点 {refId} -> 测试点 {testId}, 票数: {votes}", "MappingVoteAccumulator");
                }
            }

            if (EnableDetailedLogging)
            {
                Proc_Data.Log.Debug($"成功筛选出 {result.Count} 个满足条件的映射点位", "MappingVoteAccumulator");
                Proc_Data.Log.Debug("---------------------", "MappingVoteAccumulator");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged instead of rethrown, and the pairs accepted before the failure
            // are still returned.
            Proc_Data.Log.Error($"获取筛选映射点位时出错: {ex.Message}", "MappingVoteAccumulator");
            if (EnableDetailedLogging)
            {
                Proc_Data.Log.Debug("---------------------", "MappingVoteAccumulator");
            }
        }

        return result;
    }

    /// <summary>
    /// 获取投票统计信息
    /// </summary>
    /// <returns>统计信息字典</returns>
    public Dictionary<string, object> GetVoteStatistics()
    {
        var stats = new Dictionary<string, object>();

        // 基本统计
        stats["有投票的参考点数量"] = _voteTable.Count;

        // 计算测试点总数
        var allTestPoints = new HashSet<int>();
        foreach (var refPoints in _voteTable.Values)
        {
            foreach (var testId in refPoints.Keys)
            {
                allTestPoints.Add(testId);
            }
        }
        stats["有投票的测试点数量"] = allTestPoints.Count;

        // 总投票数
        int totalVotes = 0;
        foreach (var refPoints in _voteTable.Values)
        {
            totalVotes += refPoints.Values.Sum();
        }
        stats["总投票数"] = totalVotes;

        // 平均每个参考点的投票数
        double avgVotesPerRef = _voteTable.Values.SelectMany(dict => dict.Values).DefaultIfEmpty(0).Average();
        stats["平均每个参考点的投票数"] = avgVotesPerRef;

        // 最高投票数
        int maxVotes = _voteTable.Values.SelectMany(dict => dict.Values).DefaultIfEmpty(0).Max();
        stats["最高投票数"] = maxVotes;

        // 计算每个参考点的测试点数量
        var refTestCounts = _voteTable.Values.Select(dict => dict.Count).DefaultIfEmpty(0);
        stats["平均每个参考点匹配的测试点数"] = refTestCounts.Average();
        stats["最大参考点匹配测试点数"] = refTestCounts.Max();

        return stats;
    }

    /// <summary>
    /// 获取投票表数据(仅用于调试)
    /// </summary>
    /// <returns>投票表</returns>
    public Dictionary<int, Dictionary<int, int>> GetVoteTableDebugInfo()
    {
        // The copy constructor copies only the outer dictionary, so the inner dictionaries are the
        // same objects the accumulator keeps counting into.
        return new Dictionary<int, Dictionary<int, int>>(_voteTable);
    }

    /// <summary>
    /// 获取被丢弃的参考点及原因
    /// </summary>
    /// <param name="voteThreshold">投票阈值</param>
    /// <returns>被丢弃的点及原因</returns>
    public List<(int refId, string reason)> GetDiscardedRefPoints(int voteThreshold)
    {
        var result = new List<(int refId, string reason)>();

        foreach (var refId in _voteTable.Keys)
        {
            // 检查是否超过最大允许匹配数
            if (_voteTable[refId].Count > MaxTestPerRef)
            {
                result.Add((refId, $"匹配测试点过多: {_voteTable[refId].Count} > {MaxTestPerRef}"));
            }
            // 检查是否没有达到投票阈值
            else if (!_voteTable[refId].Any(kv => kv.Value >= voteThreshold))
            {
                result.Add((refId, $"无测试点达到投票阈值: {voteThreshold}"));
            }
        }

        return result;
    }
}
