/*
 * Holds the output of one ExecuteForFusion run: raw predictions and text hashes for each document,
 * plus the model identity, labels and text profile those results depend on.
 */
using CECommon.Structures;
using CEClassifierModel;

namespace CEActExtraction.Settings.ExtractionTypes;

/// <summary>Production classifier predictions and metadata captured for combined-model decisions.</summary>
public sealed class OnnxClassifierVotes
{
    /// <summary>
    /// Keyed by document instance. Each document added here is added to TextHashes in the same
    /// step.
    /// </summary>
    public Dictionary<WorkflowDocument, ClassificationResultOnnx[]> Predictions { get; } = [];
    public Dictionary<WorkflowDocument, string> TextHashes { get; } = [];
    public string ModelIdentity { get; internal set; }
    public string ModelFolder { get; internal set; }
    /// <summary>Hash of source-text settings plus selection-list/page-ignore configuration.</summary>
    public string TextProfile { get; internal set; }
    public string[] Labels { get; internal set; } = [];
    public string[] ActiveLabels { get; internal set; } = [];
    internal bool CaptureTrainingHistory { get; init; }
    public string? TrainingStateJson { get; internal set; }
}
