/*
 * Fills the settings of four point-correlation models by asking the user at the AutoCAD command
 * line, writing each answer straight into the model object passed in. Every prompt follows the
 * same pattern: build the options, ask through the Editor, and copy the value only when the status
 * is OK, so a cancelled prompt leaves that field as it was. In the RANSAC-based methods the
 * correspondence mode is asked first because it decides which threshold prompt follows. The AP
 * triangle chain method either applies a fixed preset or asks each value in turn.
 */
using System.Text.Json;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using PointPairing.PointCorrelationModels;
using static PointPairing.PointCorrelationModels.CorrelationUtilities;
using static System.Formats.Asn1.AsnWriter;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using PromptDistanceOptions = Autodesk.AutoCAD.EditorInput.PromptDistanceOptions;

namespace PointPairing;

public partial class PointCorrelationCoordinator
{
	/// <summary>
	/// RansacModel için gerekli parametreleri sorar.
	/// </summary>
	private void PromptRansacParameters(RansacModel model, Editor ed)
	{
		// 1) CorrespondenceMode sor
		PromptKeywordOptions pkoMode = new PromptKeywordOptions("\nSelect correspondence mode for RANSAC part [Index/DistanceBased] <Index>: ");
		// Only the exact keyword "DistanceBased" selects distance-based mode below; any other OK
		// answer maps to Index.
		pkoMode.Keywords.Add("Index");
		pkoMode.Keywords.Add("DistanceBased");
		pkoMode.Keywords.Default = "Index";
		pkoMode.AllowNone = false;
		PromptResult pMode = ed.GetKeywords(pkoMode);
		// On a non-OK status the model keeps its previous CorrespondenceMode, and the branch below
		// still follows that earlier value.
		if (pMode.Status == PromptStatus.OK)
		{
			model.CorrespondenceMode = (pMode.StringResult == "DistanceBased")
				? CorrelationUtilities.CorrespondenceMode.DistanceBased
				: CorrelationUtilities.CorrespondenceMode.Index;
		}

		// 2) Eğer DistanceBased ise UseInitialDistanceThreshold sor ve DistanceThreshold sor.
		if (model.CorrespondenceMode == CorrelationUtilities.CorrespondenceMode.DistanceBased)
		{
			// UseInitialDistanceThreshold is only asked in distance-based mode; the Index branch
			// always forces it to false.
			PromptKeywordOptions pkoInit = new PromptKeywordOptions("\n[RANSAC] Use InitialDistance as default threshold? [Yes/No] <Yes>: ");
			pkoInit.Keywords.Add("Yes");
			pkoInit.Keywords.Add("No");
			pkoInit.Keywords.Default = "Yes";
			pkoInit.AllowNone = false;
			PromptResult prInit = ed.GetKeywords(pkoInit);
			if (prInit.Status == PromptStatus.OK)
			{
				model.UseInitialDistanceThreshold = (prInit.StringResult == "Yes");
			}

			PromptDoubleOptions pdoDist = new PromptDoubleOptions("\nDistance Threshold: ");
			// The default is the model's current threshold, so pressing Enter keeps the existing
			// value.
			pdoDist.DefaultValue = model.DistanceThreshold;
			pdoDist.UseDefaultValue = true;
			pdoDist.AllowNegative = false;
			// Together with AllowNegative, this makes the prompt accept only thresholds greater
			// than zero.
			pdoDist.AllowZero = false;
			PromptDoubleResult pdrDist = ed.GetDouble(pdoDist);
			if (pdrDist.Status == PromptStatus.OK)
				model.DistanceThreshold = pdrDist.Value;
		}
		else
		{
			// Index ise UseInitialDistanceThreshold = false
			model.UseInitialDistanceThreshold = false;
			// Unlike the distance-based branch, the default here is a fixed 1.0 rather than the
			// model's value, so pressing Enter replaces any earlier threshold with 1.
			PromptDoubleOptions pdoDist2 = new PromptDoubleOptions("\n[RANSAC] DistanceThreshold <1>: ");
			pdoDist2.DefaultValue = 1.0;
			pdoDist2.UseDefaultValue = true;
			pdoDist2.AllowNegative = false;
			pdoDist2.AllowZero = false;
			PromptDoubleResult pdrDist2 = ed.GetDouble(pdoDist2);
			if (pdrDist2.Status == PromptStatus.OK)
				model.DistanceThreshold = pdrDist2.Value;
		}
	}

	/// <summary>
	/// IcpModel için gerekli parametreleri sorar.
	/// </summary>
	private void PromptIcpParameters(IcpModel model, Editor ed)
	{
		PromptDoubleOptions distOpts = new PromptDoubleOptions("\nDistance Threshold: ");
		distOpts.DefaultValue = model.DistanceThreshold;
		distOpts.UseDefaultValue = true;
		distOpts.AllowNegative = false;
		distOpts.AllowZero = false;
		PromptDoubleResult distRes = ed.GetDouble(distOpts);
		if (distRes.Status == PromptStatus.OK)
			model.DistanceThreshold = distRes.Value;

		// The prompt rejects zero and negative values, and the clamp below caps the top, so the
		// stored ratio always lies in (0, 1].
		PromptDoubleOptions overlapOpts = new PromptDoubleOptions("\nOverlap Ratio (0-1.0):");
		overlapOpts.DefaultValue = model.OverlapRatio;
		overlapOpts.UseDefaultValue = true;
		overlapOpts.AllowNegative = false;
		overlapOpts.AllowZero = false;
		PromptDoubleResult overlapRes = ed.GetDouble(overlapOpts);
		if (overlapRes.Status == PromptStatus.OK)
		{
			double val = overlapRes.Value;
			// Values above 1 are clamped rather than asked again; for example, entering 1.5 stores
			// 1.0.
			if (val > 1.0) val = 1.0;
			model.OverlapRatio = val;
		}
	}

	/// <summary>
	/// RansacIcpModel için gerekli parametreleri sorar.
	/// </summary>
	private void PromptRansacIcpParameters(RansacIcpModel model, Editor ed)
	{
		// 1) RANSAC için CorrespondenceMode sor
		PromptKeywordOptions pkoRansacMode = new PromptKeywordOptions("\nSelect correspondence mode for RANSAC part [Index/DistanceBased] <Index>: ");
		// The flow mirrors PromptRansacParameters, but the threshold goes into
		// RansacDistanceThreshold, leaving the ICP side of the model untouched.
		pkoRansacMode.Keywords.Add("Index");
		pkoRansacMode.Keywords.Add("DistanceBased");
		pkoRansacMode.Keywords.Default = "Index";
		pkoRansacMode.AllowNone = false;
		PromptResult pRansacMode = ed.GetKeywords(pkoRansacMode);
		if (pRansacMode.Status == PromptStatus.OK)
		{
			model.CorrespondenceMode = (pRansacMode.StringResult == "DistanceBased")
				? CorrelationUtilities.CorrespondenceMode.DistanceBased
				: CorrelationUtilities.CorrespondenceMode.Index;
		}

		// 2) Eğer DistanceBased ise UseInitialDistanceThreshold sor ve RansacDistanceThreshold sor.
		if (model.CorrespondenceMode == CorrelationUtilities.CorrespondenceMode.DistanceBased)
		{
			PromptKeywordOptions pkoRansacInit = new PromptKeywordOptions("\n[RANSAC] Use InitialDistance as default threshold? [Yes/No] <Yes>: ");
			pkoRansacInit.Keywords.Add("Yes");
			pkoRansacInit.Keywords.Add("No");
			pkoRansacInit.Keywords.Default = "Yes";
			pkoRansacInit.AllowNone = false;
			PromptResult prRansacInit = ed.GetKeywords(pkoRansacInit);
			if (prRansacInit.Status == PromptStatus.OK)
			{
				model.UseInitialDistanceThreshold = (prRansacInit.StringResult == "Yes");
			}

			PromptDoubleOptions pdoRansacDist = new PromptDoubleOptions("\n[RANSAC] DistanceThreshold: ");
			pdoRansacDist.DefaultValue = model.RansacDistanceThreshold;
			pdoRansacDist.UseDefaultValue = true;
			pdoRansacDist.AllowNegative = false;
			pdoRansacDist.AllowZero = false;
			PromptDoubleResult pdrRansacDist = ed.GetDouble(pdoRansacDist);
			if (pdrRansacDist.Status == PromptStatus.OK)
				model.RansacDistanceThreshold = pdrRansacDist.Value;
		}
		else
		{
			// Index ise UseInitialDistanceThreshold = false
			model.UseInitialDistanceThreshold = false;
			// As in the Index branch above, the fixed default of 1.0 overwrites the stored RANSAC
			// threshold when the user presses Enter.
			PromptDoubleOptions pdoRansacDist2 = new PromptDoubleOptions("\n[RANSAC] DistanceThreshold <1>: ");
			pdoRansacDist2.DefaultValue = 1.0;
			pdoRansacDist2.UseDefaultValue = true;
			pdoRansacDist2.AllowNegative = false;
			pdoRansacDist2.AllowZero = false;
			PromptDoubleResult pdrRansacDist2 = ed.GetDouble(pdoRansacDist2);
			if (pdrRansacDist2.Status == PromptStatus.OK)
				model.RansacDistanceThreshold = pdrRansacDist2.Value;
		}

		// The ICP overlap is asked after either RANSAC branch. It uses the same range rules as
		// PromptIcpParameters: zero and negatives are rejected and values above 1 are clamped.
		PromptDoubleOptions pdoIcpOverlap = new PromptDoubleOptions("\n[ICP] OverlapRatio (0..1): ");
		pdoIcpOverlap.DefaultValue = model.IcpOverlapRatio;
		pdoIcpOverlap.UseDefaultValue = true;
		pdoIcpOverlap.AllowNegative = false;
		pdoIcpOverlap.AllowZero = false;
		PromptDoubleResult pdrIcpOverlap = ed.GetDouble(pdoIcpOverlap);
		if (pdrIcpOverlap.Status == PromptStatus.OK)
		{
			double val = pdrIcpOverlap.Value;
			if (val > 1.0) val = 1.0;
			model.IcpOverlapRatio = val;
		}
	}

	/// <summary>
	/// APTriangleChainModel parametrelerini sorar.
	/// [Yes] ile direkt "0.01, 3, true, 0.1" set; [No] ile manuel input.
	/// </summary>
	private void PromptApTriangleChainParameters(APTriangleChainModel model, Editor ed)
	{
		// Ön ayar sorusu
		PromptKeywordOptions pkoPreset = new PromptKeywordOptions("\nAccept last AP settings [Yes/No] <Yes>: ");
		pkoPreset.Keywords.Add("Yes");
		pkoPreset.Keywords.Add("No");
		pkoPreset.Keywords.Default = "Yes";
		pkoPreset.AllowNone = false;
		PromptResult pr = ed.GetKeywords(pkoPreset);
		// Only an explicit Yes applies the preset. A cancelled or non-OK prompt falls through to
		// manual input instead of keeping the current values.
		if (pr.Status == PromptStatus.OK && pr.StringResult == "Yes")
		{
			// Doğrudan 0.01, 3, true, 0.1
			model.APRatioTolerance = 0.01;
			// The preset writes these fixed values whatever the model held before, so settings
			// entered manually on an earlier run are overwritten.
			model.MinChainLength = 3;
			model.ApplyScale = true;
			model.DistanceThreshold = 0.1;
			// Mesaj
			ed?.WriteMessage($"\nAP triangle chain preset set to (Ratio={model.APRatioTolerance}, Chain={model.MinChainLength}).\n");
			// Returning here skips all of the manual prompts below.
			return;
		}

		// [No] seçilirse (ya da pr.Status != OK) manuel giriş

		// "Ratio Tolerance" sorusu
		PromptDoubleOptions pdoTol = new PromptDoubleOptions("\n[AP Triangle Chain] Ratio Tolerance (e.g., 0.01) <0.01>: ");
		// Manual defaults are the fixed preset numbers, not the model's current values, so
		// pressing Enter at each prompt gives the same result as answering Yes above.
		pdoTol.DefaultValue = 0.01;
		pdoTol.UseDefaultValue = true;
		pdoTol.AllowNegative = false;
		pdoTol.AllowZero = false;
		PromptDoubleResult pdrTol = ed.GetDouble(pdoTol);
		if (pdrTol.Status == PromptStatus.OK)
			model.APRatioTolerance = pdrTol.Value;

		// "Min Chain Length" sorusu
		PromptIntegerOptions pioLen = new PromptIntegerOptions("\n[AP Triangle Chain] Minimum chain length (3..) <3>: ");
		pioLen.DefaultValue = 3;
		pioLen.UseDefaultValue = true;
		pioLen.AllowNegative = false;
		// Only zero and negatives are rejected, so any positive integer entered is stored as the
		// minimum chain length.
		pioLen.AllowZero = false;
		PromptIntegerResult pirLen = ed.GetInteger(pioLen);
		if (pirLen.Status == PromptStatus.OK)
			model.MinChainLength = pirLen.Value;

		// "Apply Scale" sorusu
		PromptKeywordOptions pkoScale = new PromptKeywordOptions("\nApply scale hypothesis? (Yes/No) <Yes>: ");
		pkoScale.Keywords.Add("Yes");
		pkoScale.Keywords.Add("No");
		pkoScale.Keywords.Default = "Yes";
		pkoScale.AllowNone = false;
		PromptResult prScale = ed.GetKeywords(pkoScale);
		// If this prompt is cancelled, ApplyScale keeps whatever value the model already held.
		if (prScale.Status == PromptStatus.OK)
			model.ApplyScale = (prScale.StringResult == "Yes");

		// "DistanceThreshold" sorusu
		PromptDoubleOptions pdoThr = new PromptDoubleOptions("\n[AP Triangle Chain] Distance threshold (e.g. 0.1) <0.1>: ");
		pdoThr.DefaultValue = 0.1;
		pdoThr.UseDefaultValue = true;
		pdoThr.AllowNegative = false;
		pdoThr.AllowZero = false;
		PromptDoubleResult pdrThr = ed.GetDouble(pdoThr);
		if (pdrThr.Status == PromptStatus.OK)
		{
			// Non-OK results skip this assignment, leaving DistanceThreshold unchanged; zero and
			// negatives are rejected by the prompt.
			model.DistanceThreshold = pdrThr.Value;
		}
	}
}
