/*
 * Bundles one fused prediction's binding, evidence, original and combined predictions, document
 * fingerprint, BERT text hash and top BERT result.
 */
using CEClassifierModel;
using CESelectionListModel;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CEActExtraction.Settings.ExtractionTypes;

public sealed record SelectionListFusionEvidence(
    BertFusionBinding Binding, BertFusionEvidence Evidence, ModelPrediction Original,
    ModelPrediction Combined, string DocumentFingerprint, string BertTextHash,
    ClassificationResultOnnx BertTop);
