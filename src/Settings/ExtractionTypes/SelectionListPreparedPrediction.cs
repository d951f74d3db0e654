/*
 * Holds a model prediction with its allowed values, fingerprint, text profile and optional
 * per-page text.
 */
using CESelectionListModel;
using System.Collections.Generic;

namespace CEActExtraction.Settings.ExtractionTypes;

public sealed record SelectionListPreparedPrediction(ModelPrediction Prediction,
    IReadOnlyCollection<string> Allowed, string Fingerprint, string TextProfile)
{
    public IReadOnlyDictionary<int, string>? Pages { get; init; }
}
