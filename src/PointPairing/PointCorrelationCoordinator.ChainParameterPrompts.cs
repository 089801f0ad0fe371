/*
 * These methods fill algorithm parameter models from command-line prompts in the AutoCAD editor.
 * Each one first checks a settings tier and returns with the model untouched if the tier is too
 * low. It then asks a yes/no question about defaults. A "yes" writes a fixed set of values and
 * prints a summary. Any other outcome, including a cancelled prompt, leads to a chain of prompts.
 * Each of those prompts writes its field only on an OK status, so a cancelled prompt keeps the
 * model's earlier value. Earlier answers also decide which later prompts appear.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices.Core;


using PointPairing.PointCorrelationModels;



namespace PointPairing;

/// <summary>
/// Coordinates the pairing of key points between two projects or views.
/// Supports multiple algorithms for point correlation:
/// - Kp&AP algorithm using triangle ratios
/// - Stable triangle chain algorithm
/// 
/// The coordinator handles point selection, reference retrieval, and algorithm execution.
/// </summary>
public partial class PointCorrelationCoordinator
{
    /// <summary>
    /// Prompts the user to configure Kp&AP algorithm parameters.
    /// </summary>
    private void PromptForKeypointAptParameters(PointCorrelationModels.KeypointAPTModel model, Editor editor)
    {
        // Below the LOD100 tier the method returns before any prompt, so the model keeps whatever
        // values it already carried.
        if(!Settings.IsAtLeast(Settings.UpgradeClasses.LOD100)) return;

        // First, ask if user wants to use default parameters
        PromptKeywordOptions useDefaultOpts = new(LocalizationService.Tr("point_correlation.parameters.use_default"));
        // Keywords are localized strings, and the later equality checks call Tr with the same key,
        // so the comparison matches in any language as long as both sides use the same key.
        useDefaultOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.yes"));
        useDefaultOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.no"));
        // Marks the localized "yes" as the default keyword, so the prompt offers defaults as the
        // suggested answer.
        useDefaultOpts.Keywords.Default = LocalizationService.Tr("point_correlation.parameters.yes");
        useDefaultOpts.AllowNone = false;
        
        // Both a "no" answer and a non-OK status, such as the user pressing Escape, skip the
        // defaults branch and run the manual prompts.
        PromptResult useDefaultRes = editor.GetKeywords(useDefaultOpts);
        
        // Only an OK status with the localized "yes" takes the preset branch; the two conditions
        // are checked together, so a cancel cannot select defaults.
        if (useDefaultRes.Status == PromptStatus.OK && 
            useDefaultRes.StringResult == LocalizationService.Tr("point_correlation.parameters.yes"))
        {
            // Use optimal defaults
            model.APRatioTolerance = 0.02;
            // These presets cover the ratio, quality, weight, voting, chain and bin fields;
            // UseKDTree and DistanceThreshold are not assigned here and keep their prior values.
            model.MinMatchQuality = 0.7;
            model.UseTriangleChains = true;
            model.ApplyScale = true;
            // The two preset weights sum to 1.0 (0.4 + 0.6).
            model.SideRatioWeight = 0.4;
            model.AngleWeight = 0.6;
            model.MinVoteCount = 3;
            model.MaxTestPerRef = 2;
            model.MinChainLength = 3;
            model.TriangleBinSize = 0.001;
            model.LineLengthBinSize = 0.001;
            
            // The summary lists five of the values just set; the vote, chain, scale and bin
            // settings are assigned but not printed.
            editor?.WriteMessage($"\n{LocalizationService.Tr("point_correlation.parameters.using_defaults")}\n  - Ratio Tolerance: {model.APRatioTolerance}\n  - Min Match Quality: {model.MinMatchQuality}\n  - Use Triangle Chains: {model.UseTriangleChains}\n  - Side Ratio Weight: {model.SideRatioWeight}, Angle Weight: {model.AngleWeight}");

            // Returning here skips the whole manual else-branch.
            return;
        }
        else
        {
            // User wants to configure manually
            // Prompt for AP ratio tolerance
            PromptDoubleOptions ratioTolOpts = new(LocalizationService.Tr("point_correlation.parameters.ratio_tolerance_prompt"))
            {
                DefaultValue = 0.02,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // AllowNegative and AllowZero both false means an accepted value is strictly positive;
            // pressing Enter takes the 0.02 default because UseDefaultValue is set.
            PromptDoubleResult ratioTolRes = editor.GetDouble(ratioTolOpts);
            // Only an OK status overwrites the field; on cancel the earlier tolerance stays and
            // the next prompt still appears.
            if (ratioTolRes.Status == PromptStatus.OK)
                model.APRatioTolerance = ratioTolRes.Value;

            // Prompt for minimum match quality
            PromptDoubleOptions minQualOpts = new(LocalizationService.Tr("point_correlation.parameters.min_match_quality_prompt"))
            {
                DefaultValue = 0.7,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // Minimum match quality is accepted as any positive double; this code sets no upper
            // bound of 1.
            PromptDoubleResult minQualRes = editor.GetDouble(minQualOpts);
            if (minQualRes.Status == PromptStatus.OK)
                model.MinMatchQuality = minQualRes.Value;

            // Prompt for side ratio weight
            PromptDoubleOptions sideWeightOpts = new(LocalizationService.Tr("point_correlation.parameters.side_ratio_weight_prompt"))
            {
                DefaultValue = 0.4,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // The side ratio weight and angle weight are prompted separately and are not
            // normalized here, so entering 0.5 and 0.8 stores a pair summing to 1.3 rather than
            // 1.0.
            PromptDoubleResult sideWeightRes = editor.GetDouble(sideWeightOpts);
            if (sideWeightRes.Status == PromptStatus.OK)
                model.SideRatioWeight = sideWeightRes.Value;

            // Prompt for angle weight
            PromptDoubleOptions angleWeightOpts = new(LocalizationService.Tr("point_correlation.parameters.angle_weight_prompt"))
            {
                DefaultValue = 0.6,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // The default of 0.6 pairs with the side weight default of 0.4.
            PromptDoubleResult angleWeightRes = editor.GetDouble(angleWeightOpts);
            if (angleWeightRes.Status == PromptStatus.OK)
                model.AngleWeight = angleWeightRes.Value;
                
            // Prompt for chain mode
            PromptKeywordOptions chainModeOpts = new(LocalizationService.Tr("point_correlation.parameters.use_chain_mode_prompt"));
            chainModeOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.yes"));
            chainModeOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.no"));
            chainModeOpts.Keywords.Default = LocalizationService.Tr("point_correlation.parameters.yes");
            chainModeOpts.AllowNone = false;
            // The stored UseTriangleChains value chooses the branch below; if this prompt is
            // cancelled, the value the model already held decides which integer prompts follow.
            PromptResult chainModeRes = editor.GetKeywords(chainModeOpts);
            if (chainModeRes.Status == PromptStatus.OK)
                model.UseTriangleChains = chainModeRes.StringResult == LocalizationService.Tr("point_correlation.parameters.yes");
            
            // Prompt for chain/voting parameters based on algorithm mode
            if (model.UseTriangleChains)
            {
                // Prompt for minimum chain length
                PromptIntegerOptions chainLenOpts = new(LocalizationService.Tr("point_correlation.parameters.min_chain_length_prompt"))
                {
                    DefaultValue = 3,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                // Chain mode asks only for the minimum chain length, so MinVoteCount and
                // MaxTestPerRef keep their existing values in this path.
                PromptIntegerResult chainLenRes = editor.GetInteger(chainLenOpts);
                if (chainLenRes.Status == PromptStatus.OK)
                    model.MinChainLength = chainLenRes.Value;
            }
            else
            {
                // Prompt for minimum vote count
                PromptIntegerOptions minVoteOpts = new(LocalizationService.Tr("point_correlation.parameters.min_vote_count_prompt"))
                {
                    DefaultValue = 3,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                // Voting mode asks for the vote count and tests per reference instead, and leaves
                // MinChainLength unchanged.
                PromptIntegerResult minVoteRes = editor.GetInteger(minVoteOpts);
                if (minVoteRes.Status == PromptStatus.OK)
                    model.MinVoteCount = minVoteRes.Value;

                // Prompt for max tests per reference
                PromptIntegerOptions maxTestOpts = new(LocalizationService.Tr("point_correlation.parameters.max_tests_per_ref_prompt"))
                {
                    DefaultValue = 2,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                // AllowZero false means at least one test per reference is accepted; the default
                // is 2.
                PromptIntegerResult maxTestRes = editor.GetInteger(maxTestOpts);
                if (maxTestRes.Status == PromptStatus.OK)
                    model.MaxTestPerRef = maxTestRes.Value;
            }

            // Prompt for scale application
            PromptKeywordOptions scaleOpts = new(LocalizationService.Tr("point_correlation.parameters.apply_scale_prompt"));
            scaleOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.yes"));
            scaleOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.no"));
            scaleOpts.Keywords.Default = LocalizationService.Tr("point_correlation.parameters.yes");
            scaleOpts.AllowNone = false;
            
            // A "no" answer or any other keyword sets ApplyScale false, while a cancel leaves it
            // unchanged.
            PromptResult scaleRes = editor.GetKeywords(scaleOpts);
            if (scaleRes.Status == PromptStatus.OK)
                model.ApplyScale = scaleRes.StringResult == LocalizationService.Tr("point_correlation.parameters.yes");
                
            // Prompt for KD-tree usage
            PromptKeywordOptions kdTreeOpts = new(LocalizationService.Tr("point_correlation.parameters.use_kdtree_prompt"));
            kdTreeOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.yes"));
            kdTreeOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.no"));
            // Unlike the other yes/no prompts, the KD-tree prompt defaults to "no".
            kdTreeOpts.Keywords.Default = LocalizationService.Tr("point_correlation.parameters.no");
            kdTreeOpts.AllowNone = false;
            
            // Like the chain-mode prompt, a cancelled answer leaves UseKDTree at its prior value,
            // and that value decides whether the threshold prompt below appears.
            PromptResult kdTreeRes = editor.GetKeywords(kdTreeOpts);
            if (kdTreeRes.Status == PromptStatus.OK)
                model.UseKDTree = kdTreeRes.StringResult == LocalizationService.Tr("point_correlation.parameters.yes");
                
            // Prompt for KD-tree distance threshold if enabled
            if (model.UseKDTree)
            {
                // The distance threshold is asked only when UseKDTree is true, whether it was just
                // chosen or carried over from before.
                PromptDoubleOptions threshOpts = new(LocalizationService.Tr("point_correlation.parameters.distance_threshold_prompt"))
                {
                    DefaultValue = 0.1,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false
                };
                // On an OK status the positive threshold replaces the model's value; otherwise the
                // old threshold stays.
                PromptDoubleResult threshRes = editor.GetDouble(threshOpts);
                if (threshRes.Status == PromptStatus.OK)
                    model.DistanceThreshold = threshRes.Value;
            }
            
            // Prompt for triangle bin size
            PromptDoubleOptions binOpts = new(LocalizationService.Tr("point_correlation.parameters.triangle_bin_size_prompt"))
            {
                DefaultValue = 0.001,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // Both bin sizes are strictly positive because zero and negatives are rejected; the
            // defaults are 0.001 for each.
            PromptDoubleResult binRes = editor.GetDouble(binOpts);
            if (binRes.Status == PromptStatus.OK)
                model.TriangleBinSize = binRes.Value;

            // Prompt for line length bin size
            PromptDoubleOptions lineBinOpts = new(LocalizationService.Tr("point_correlation.parameters.line_length_bin_size_prompt"))
            {
                DefaultValue = 0.001,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
            // The line length bin size is the last prompt, and it is asked in both the chain and
            // voting paths.
            PromptDoubleResult lineBinRes = editor.GetDouble(lineBinOpts);
            if (lineBinRes.Status == PromptStatus.OK)
                model.LineLengthBinSize = lineBinRes.Value;
        }
    }
    
    /// <summary>
    /// Prompts the user to configure Triangle Chain algorithm parameters.
    /// </summary>
    private void PromptForTriangleChainParameters(DelaunayTriangleChainModel model, Editor editor)
    {
        // The triangle chain prompts require the Experimental tier, which is a separate gate from
        // the LOD100 check used for Kp&AP.
        if(!Settings.IsAtLeast(Settings.UpgradeClasses.Experimental)) return;

        // First, ask if user wants to use default parameters
        PromptKeywordOptions useDefaultOpts = new(LocalizationService.Tr("point_correlation.parameters.use_default"));
        useDefaultOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.yes"));
        useDefaultOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.no"));
        useDefaultOpts.Keywords.Default = LocalizationService.Tr("point_correlation.parameters.yes");
        useDefaultOpts.AllowNone = false;
        
        // This uses the same default/manual split as the Kp&AP prompts: only OK plus the localized
        // "yes" takes presets, and a cancel falls through to manual entry.
        PromptResult useDefaultRes = editor.GetKeywords(useDefaultOpts);
        
        if (useDefaultRes.Status == PromptStatus.OK && 
            useDefaultRes.StringResult == LocalizationService.Tr("point_correlation.parameters.yes"))
        {
            // Use optimal defaults
            model.QualityTolerance = 0.01;
            // The presets set tolerance 0.01, chain length 3 and circumcircle usage on.
            model.MinChainLength = 3;
            model.UseCircumcircle = true;
            
            // The summary prints the tolerance and chain length only; UseCircumcircle is set but
            // not shown.
            editor?.WriteMessage($"\n{LocalizationService.Tr("point_correlation.parameters.using_tc_defaults")}\n  - Quality Tolerance: {model.QualityTolerance}\n  - Min Chain Length: {model.MinChainLength}");

            // Returning skips the three manual prompts below.
            return;
        }
        
        // User wants to configure manually
        // Prompt for quality tolerance
        PromptDoubleOptions qualityOpts = new(LocalizationService.Tr("point_correlation.parameters.quality_tolerance_prompt"))
        {
            DefaultValue = 0.01,
            UseDefaultValue = true,
            AllowNegative = false,
            AllowZero = false
        };
        // Accepted tolerances are strictly positive; a cancel keeps the model's earlier
        // QualityTolerance.
        PromptDoubleResult qualityRes = editor.GetDouble(qualityOpts);
        if (qualityRes.Status == PromptStatus.OK)
            model.QualityTolerance = qualityRes.Value;

        // Prompt for minimum chain length
        PromptIntegerOptions chainLenOpts = new(LocalizationService.Tr("point_correlation.parameters.min_chain_length_prompt"))
        {
            DefaultValue = 3,
            UseDefaultValue = true,
            AllowNegative = false,
            AllowZero = false
        };
        // A minimum chain length of zero or a negative value is rejected by the prompt, so any
        // stored value is at least 1.
        PromptIntegerResult chainLenRes = editor.GetInteger(chainLenOpts);
        if (chainLenRes.Status == PromptStatus.OK)
            model.MinChainLength = chainLenRes.Value;

        // Prompt for circumcircle usage
        PromptKeywordOptions circOpts = new(LocalizationService.Tr("point_correlation.parameters.use_circumcircle_prompt"));
        circOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.yes"));
        circOpts.Keywords.Add(LocalizationService.Tr("point_correlation.parameters.no"));
        circOpts.Keywords.Default = LocalizationService.Tr("point_correlation.parameters.yes");
        circOpts.AllowNone = false;
        
        // An OK answer other than the localized "yes" turns circumcircle usage off, and a cancel
        // leaves the flag unchanged.
        PromptResult circRes = editor.GetKeywords(circOpts);
        if (circRes.Status == PromptStatus.OK)
            model.UseCircumcircle = circRes.StringResult == LocalizationService.Tr("point_correlation.parameters.yes");
    }
}
