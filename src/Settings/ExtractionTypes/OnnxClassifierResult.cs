/*
 * Turns a ranked list of ONNX classifier predictions into one result object. The first entry
 * becomes the document type, and the second and third entries become alternative suggestions with
 * their own confidences. Confidences arrive as fractions and are stored as percentages. GetValue
 * then exposes each field by name as an invariant-culture string.
 */
namespace CEActExtraction.Settings.ExtractionTypes;

using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// The result of a document classification task
/// </summary>
[Serializable]
public sealed class OnnxClassifierResult : IClassifierDecisionResult, IClassLocatorFieldResult, IClassLocatorResult
{
    public string Type { get; set; }
    public string SuggestedType
    {
        get { return Type; }
    }
    public string SuggestedType2 { get; set; }
    public string SuggestedType3 { get; set; }
    public double? SuggestedConfidence2 { get; set; }
    public double? SuggestedConfidence3 { get; set; }
    public double ConfidencePercent { get; set; }
    /// <summary>
    /// Reading rounds the stored percentage to a whole number, so 87.6 reads as 88. Writing stores
    /// the integer back as the percentage, so any fractional part is lost.
    /// </summary>
    public int Confidence { get => (int)Math.Round(ConfidencePercent); set => ConfidencePercent = value; }

    public bool IsConfident { get; set; }
    public double DecisionScore { get; set; }
    public double? Threshold { get; set; }
    public string ThresholdKind { get; set; }

    public string FileNameFull { get; set; }
    public string FileName { get { return Path.GetFileName(FileNameFull); } }

    /// <summary>
    /// The document the result applies to
    /// </summary>
    public WorkflowDocument Document { get; set; }

    /// <summary>
    /// Returns null for an empty list. Index 0 is taken as the chosen type, so the list must arrive
    /// ordered best first.
    /// </summary>
    internal static OnnxClassifierResult FromPredictions(WorkflowDocument document, IReadOnlyList<CEClassifierModel.ClassificationResultOnnx> predictions)
    {
        if (predictions.Count == 0)
            return null;

        CEClassifierModel.ClassificationResultOnnx best = predictions[0];
        // ElementAtOrDefault yields null when there are fewer than two or three predictions. The
        // null-conditional accesses below then leave those suggested types and confidences null
        // instead of throwing.
        CEClassifierModel.ClassificationResultOnnx second = predictions.ElementAtOrDefault(1);
        CEClassifierModel.ClassificationResultOnnx third = predictions.ElementAtOrDefault(2);

        return new OnnxClassifierResult
        {
            Type = best.DocumentType,
            SuggestedType2 = second?.DocumentType,
            SuggestedType3 = third?.DocumentType,
            ConfidencePercent = best.Confidence * 100.0,
            SuggestedConfidence2 = second?.Confidence * 100.0,
            SuggestedConfidence3 = third?.Confidence * 100.0,
            IsConfident = best.IsConfident,
            DecisionScore = best.DecisionScore,
            Threshold = best.Threshold,
            ThresholdKind = best.ThresholdKind,
            Document = document,
            FileNameFull = document.StoredFullName
        };
    }

    public string GetValue(string name)
    {
        switch (name)
        {
            case "Type": return Type;
            // The "0.##" format keeps at most two decimals and drops trailing zeros, so 87.3456
            // gives "87.35" and 90.0 gives "90".
            case "Confidence": return ConfidencePercent.ToString("0.##", CultureInfo.InvariantCulture);
            case "SuggestedType": return SuggestedType;
            case "SuggestedType2": return SuggestedType2;
            case "SuggestedType3": return SuggestedType3;
            case "SuggestedConfidence2": return SuggestedConfidence2?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            case "SuggestedConfidence3": return SuggestedConfidence3?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            case "IsConfident": return IsConfident.ToString();
            // The "R" format keeps scores at full round-trip precision. Missing nullable values
            // and unrecognised names produce an empty string.
            case "DecisionScore": return DecisionScore.ToString("R", CultureInfo.InvariantCulture);
            case "Threshold": return Threshold?.ToString("R", CultureInfo.InvariantCulture) ?? "";
            case "ThresholdKind": return ThresholdKind;
            default: return "";
        }
    }
}
