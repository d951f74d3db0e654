/*
 * Holds one document's selection-list model outcome and serves it as named string values.
 * Prediction and WorkProcess keep the model's original result, and RestrictCandidateTypes can
 * narrow Prediction to the allowed process keys. GetOriginalValue renders those originals as
 * strings. PublishScriptOutput can later store a script's output dictionary, rebuild
 * OutputPrediction and OutputWorkProcess from it when any value differs, and record an audit.
 * Until that call, GetValue, Type and the Output properties fall back to the originals.
 */
using System.Globalization;
using CECommon.Interfaces;
using CECommon.Structures;
using CEClassifierModel;
using CESelectionListModel;
using Newtonsoft.Json;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public sealed class SelectionListModelLocatorResult : IClassLocatorFieldResult
    {
        /// <summary>
        /// Null until PublishScriptOutput runs. Once it is set, GetValue answers only from this
        /// dictionary, so a name the script did not emit yields null.
        /// </summary>
        [JsonProperty]
        private Dictionary<string, string>? scriptOutput;

        /// <summary>
        /// Null until PublishScriptOutput runs. When set, it is either the original Prediction (no
        /// value changed) or the prediction rebuilt from script output; OutputPrediction reads it
        /// first.
        /// </summary>
        [JsonProperty]
        private ModelPrediction? outputPrediction;

        /// <summary>
        /// The work-process counterpart of outputPrediction, set in the same call under the same
        /// changed-or-not rule.
        /// </summary>
        [JsonProperty]
        private WorkProcessRecognition? outputWorkProcess;

        /// <summary>
        /// Original model result; RestrictCandidateTypes replaces it with a filtered copy through a
        /// record with-expression.
        /// </summary>
        public ModelPrediction Prediction { get; set; } = null!;
        public string[] ProcessTitles { get; set; } = Array.Empty<string>();
        public string[] ClassLabels { get; set; } = Array.Empty<string>();
        public WorkProcessRecognition WorkProcess { get; set; } = WorkProcessRecognition.Disabled;
        public SelectionListFusionEvidence Fusion { get; set; }

        public string Type
        {
            // Reads OutputPrediction, so a published script result wins over the original. Only
            // AutoMatch yields a real process key; Review and every other status map to fixed
            // sentinel strings.
            get => OutputPrediction.DecisionStatus switch
            {
                "AutoMatch" => OutputPrediction.ProcessKey!,
                "Review" => "__SELECTIONLIST_REVIEW__",
                _ => "__SELECTIONLIST_UNMATCHED__"
            };
            // Writes are ignored: the value is always derived from the decision status.
            set { }
        }

        /// <summary>
        /// Fixed at 100 and writes are ignored; the score itself is exposed through GetValue as
        /// DecisionScore.
        /// </summary>
        public int Confidence { get => 100; set { } }
        public WorkflowDocument Document { get; set; } = null!;
        public string FileNameFull { get; set; } = null!;
        public string FileName => Path.GetFileName(FileNameFull);
        public string? CatalogId { get; set; }
        public string? CatalogVersion { get; set; }
        public string? ProcessCode { get; set; }
        public string? SuggestedSelectionList { get; set; }
        public string? SuggestedMainProcess { get; set; }
        public WorkProcessComparison? WorkProcessComparison { get; set; }
        /// <summary>
        /// Single throws unless a Resolved recognition carries exactly one candidate.
        /// PublishScriptOutput guarantees one candidate for script-built Resolved results.
        /// </summary>
        public WorkProcessSuggestion? ResolvedWorkProcess => OutputWorkProcess.Status == "Resolved" ? OutputWorkProcess.Candidates.Single() : null;
        /// <summary>
        /// Same rule as ResolvedWorkProcess, but always on the original WorkProcess, so the
        /// Suggested* work-process values ignore script output.
        /// </summary>
        private WorkProcessSuggestion? OriginalResolvedWorkProcess => WorkProcess.Status == "Resolved" ? WorkProcess.Candidates.Single() : null;
        [JsonProperty]
        public bool CandidateTypeFilterApplied { get; private set; }
        [JsonProperty]
        public int CandidateTypeValueCount { get; private set; }
        /// <summary>
        /// Counts catalog keys that matched a requested type, including any duplicates present in
        /// the catalog list.
        /// </summary>
        public int CandidateTypeCatalogMatchCount => CandidateTypeAllowedProcessKeys.Length;
        [JsonProperty]
        public int CandidateTypeModelMatchCount { get; private set; }
        [JsonProperty]
        public string[] CandidateTypeAllowedProcessKeys { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Narrows the prediction to labels that are both requested and in the catalog, then forces
        /// a Review or Unmatched decision so a filtered result never auto-matches. Empty or
        /// all-blank values leave everything untouched and the flag false.
        /// </summary>
        public void RestrictCandidateTypes(IReadOnlyCollection<string> values, IReadOnlyCollection<string> catalogProcessKeys)
        {
            // Blank entries are dropped and the rest trimmed; matching ignores case.
            var types = new HashSet<string>((values ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()), StringComparer.OrdinalIgnoreCase);
            if (types.Count == 0) return;
            CandidateTypeFilterApplied = true;
            CandidateTypeValueCount = types.Count;
            // Keeps the catalog's own spelling of each key and sorts ordinally for stable output.
            CandidateTypeAllowedProcessKeys = catalogProcessKeys.Where(types.Contains).Order(StringComparer.Ordinal).ToArray();
            var known = new HashSet<string>(CandidateTypeAllowedProcessKeys, StringComparer.OrdinalIgnoreCase);
            // Falls back to ClassLabels when the prediction carries no labels of its own.
            var labels = Prediction.ScoreLabels ?? ClassLabels;
            CandidateTypeModelMatchCount = labels.Count(known.Contains);
            // Only indexes present in both labels and scores are kept. The model-match count above
            // counts every matching label, so the two can differ when the arrays have different
            // lengths.
            var indexes = Enumerable.Range(0, Math.Min(labels.Length, Prediction.Scores.Length)).Where(i => known.Contains(labels[i])).ToArray();
            var filteredLabels = indexes.Select(i => labels[i]).ToArray();
            var scores = indexes.Select(i => Prediction.Scores[i]).ToArray();
            // Sorts by score descending, with ties going to the earlier label. Example: labels
            // C,A,B with scores 0.5,0.2,0.3 and allowed keys A,B filter to A,B with scores
            // 0.2,0.3. Ranked is then 1,0, giving TopThree B,A, Score 0.3 and Margin about 0.1.
            var ranked = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).ToArray();
            // ProcessKey is cleared and DecisionStatus becomes Review or Unmatched. When nothing
            // survives, an earlier NO_USABLE_FEATURES or NO_USABLE_BASE_FEATURES reason is kept;
            // otherwise NO_MATCHING_CANDIDATE_TYPES is used.
            Prediction = Prediction with
            {
                ProcessKey = null,
                TopThree = ranked.Take(3).Select(i => filteredLabels[i]).ToArray(),
                Score = ranked.Length != 0 ? scores[ranked[0]] : null,
                Margin = ranked.Length >= 2 ? scores[ranked[0]] - scores[ranked[1]] : null,
                Scores = scores,
                ScoreLabels = filteredLabels,
                DecisionStatus = ranked.Length == 0 ? "Unmatched" : "Review",
                Reason = ranked.Length != 0 ? "CANDIDATE_TYPE_FILTER_REVIEW_ONLY" : Prediction.Reason is "NO_USABLE_FEATURES" or "NO_USABLE_BASE_FEATURES" ? Prediction.Reason : "NO_MATCHING_CANDIDATE_TYPES"
            };
            // Keeps ClassLabels aligned index-for-index with the filtered Scores, which RawScores
            // relies on.
            ClassLabels = filteredLabels;
        }

        public string? SuggestedProcessKey => OutputPrediction.TopThree.FirstOrDefault();
        public string? DecisionStatus => OutputPrediction.DecisionStatus;

        /// <summary>
        /// Every value comes from the original Prediction and WorkProcess, never from script
        /// output. Numbers use round-trip invariant formatting so they parse back exactly.
        /// SelectionList, MainProcess and ProcessTitle are only given when a ProcessKey was
        /// decided. Unknown names return null.
        /// </summary>
        public string? GetOriginalValue(string name) => name switch
        {
            "CatalogId" => CatalogId,
            "CatalogVersion" => CatalogVersion,
            "ModelId" => Prediction.ModelId,
            "ModelVersion" => Prediction.VersionId,
            "ProcessKey" => Prediction.ProcessKey,
            "ProcessCode" => ProcessCode,
            "ProcessTitle" => Prediction.ProcessKey != null ? ProcessTitles.FirstOrDefault() : null,
            "SuggestedProcessKey" => Prediction.TopThree.ElementAtOrDefault(0),
            "SuggestedProcessKey2" => Prediction.TopThree.ElementAtOrDefault(1),
            "SuggestedProcessKey3" => Prediction.TopThree.ElementAtOrDefault(2),
            "SuggestedProcessTitle" => ProcessTitles.ElementAtOrDefault(0),
            "SuggestedProcessTitle2" => ProcessTitles.ElementAtOrDefault(1),
            "SuggestedProcessTitle3" => ProcessTitles.ElementAtOrDefault(2),
            "DecisionScore" => Prediction.Score?.ToString("R", CultureInfo.InvariantCulture),
            "ScoreMargin" => Prediction.Margin?.ToString("R", CultureInfo.InvariantCulture),
            "DecisionStatus" => Prediction.DecisionStatus,
            "DecisionReason" => Prediction.Reason,
            "PredictionMethod" => Prediction.Method,
            "SelectionList" => Prediction.ProcessKey != null ? SuggestedSelectionList : null,
            "MainProcess" => Prediction.ProcessKey != null ? SuggestedMainProcess : null,
            "SuggestedSelectionList" => SuggestedSelectionList,
            "SuggestedMainProcess" => SuggestedMainProcess,
            "SuggestedWorkProcess" => OriginalResolvedWorkProcess?.Name,
            "SuggestedWorkProcessId" => OriginalResolvedWorkProcess?.SourceRecordId,
            "SuggestedWorkProcessKey" => OriginalResolvedWorkProcess?.Key,
            "WorkProcessStatus" => WorkProcess.Status,
            "WorkProcessAlternatives" => JsonSerializer.Serialize(WorkProcess.Candidates, ModelJson.Options),
            "WorkProcessScore" => WorkProcess.Score?.ToString("R", CultureInfo.InvariantCulture),
            "WorkProcessMargin" => WorkProcess.Margin?.ToString("R", CultureInfo.InvariantCulture),
            "WorkProcessReason" => !string.IsNullOrEmpty(WorkProcess.Reason) ? WorkProcess.Reason : null,
            "WorkProcessMethod" => WorkProcess.Method,
            "WorkProcessTopThree" => JsonSerializer.Serialize(WorkProcess.RankedCandidates, ModelJson.Options),
            "BaseSuggestedProcessKey" => Fusion?.Original.TopThree.FirstOrDefault(),
            "ClassifierSuggestedProcessKey" => Fusion?.BertTop?.DocumentType,
            "ClassifierConfidence" => Fusion?.BertTop?.Confidence.ToString("R", CultureInfo.InvariantCulture),
            "ClassifierAgreement" => Fusion != null ? (Fusion.Original.TopThree.FirstOrDefault() == Fusion.BertTop?.DocumentType).ToString() : null,
            "FusionPairId" => Fusion?.Binding.PairId,
            "CandidateTypeFilterApplied" => CandidateTypeFilterApplied.ToString(),
            "CandidateTypeValueCount" => CandidateTypeValueCount.ToString(CultureInfo.InvariantCulture),
            "CandidateTypeCatalogMatchCount" => CandidateTypeCatalogMatchCount.ToString(CultureInfo.InvariantCulture),
            "CandidateTypeModelMatchCount" => CandidateTypeModelMatchCount.ToString(CultureInfo.InvariantCulture),
            "SuggestedScore2" => RankedScore(1),
            "SuggestedScore3" => RankedScore(2),
            "RawScores" => JsonSerializer.Serialize(ClassLabels.Zip(Prediction.Scores, (label, score) => new { label, score })),
            _ => null
        };

        /// <summary>
        /// Sorts the scores themselves, so index 1 is the second-highest score whatever label it
        /// belongs to; it returns null when there are too few scores.
        /// </summary>
        private string? RankedScore(int index) =>
            Prediction.Scores.Length > index ? Prediction.Scores.OrderByDescending(s => s).ElementAt(index).ToString("R", CultureInfo.InvariantCulture) : null;

        public ModelPrediction OutputPrediction => outputPrediction ?? Prediction;

        public WorkProcessRecognition OutputWorkProcess => outputWorkProcess ?? WorkProcess;

        [JsonProperty]
        public SelectionListScriptAudit? ScriptAudit { get; private set; }

        /// <summary>
        /// Once script output is published, its dictionary fully replaces the original values.
        /// </summary>
        public string? GetValue(string name) => scriptOutput != null ? scriptOutput.GetValueOrDefault(name) : GetOriginalValue(name);

        /// <summary>
        /// Turns a script's string output back into a prediction and a work-process result. It
        /// decides which to expose by comparing against the original values, and records an audit
        /// of both sides.
        /// </summary>
        internal void PublishScriptOutput(IReadOnlyDictionary<string, string> output, IReadOnlyDictionary<string, string> original, string fingerprint, bool explicitAcceptance)
        {
            // Null stays null. Keys, statuses and numeric or count fields are kept as is, while
            // every other value is replaced by a sha256: prefixed hash, so the audit can compare
            // free-text values without holding them.
            IReadOnlyDictionary<string, string> Redact(IReadOnlyDictionary<string, string> values) => values.ToDictionary(kv => kv.Key, kv =>
                kv.Value is null ? null : kv.Key is "ProcessKey" or "SuggestedProcessKey" or "SuggestedProcessKey2" or "SuggestedProcessKey3" or "SuggestedWorkProcessKey" or "DecisionStatus" or "WorkProcessStatus" ? kv.Value : kv.Key is "DecisionScore" or "ScoreMargin" or "SuggestedScore2" or "SuggestedScore3" or "ClassifierConfidence" or "ClassifierAgreement" or "WorkProcessScore" or "WorkProcessMargin" or "CandidateTypeFilterApplied" or "CandidateTypeValueCount" or "CandidateTypeCatalogMatchCount" or "CandidateTypeModelMatchCount" ? kv.Value : "sha256:" + ModelJson.Hash(kv.Value));
            string? Output(string key) => output.GetValueOrDefault(key);
            // Missing or unparsable numbers become null rather than failing.
            double? Number(string key) => double.TryParse(Output(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            // Missing or empty suggestion slots are dropped, so TopThree may hold fewer than three
            // keys.
            var top = new[] { Output("SuggestedProcessKey"), Output("SuggestedProcessKey2"), Output("SuggestedProcessKey3") }.Where(k => !string.IsNullOrEmpty(k)).ToArray();
            var scriptPrediction = Prediction with { ProcessKey = Output("ProcessKey"), TopThree = top!, Score = Number("DecisionScore"), Margin = Number("ScoreMargin"), DecisionStatus = Output("DecisionStatus")!, Reason = Output("DecisionReason"), ModelId = Output("ModelId"), VersionId = Output("ModelVersion"), Method = Output("PredictionMethod") };
            // Absent list values are read as an empty JSON array.
            var scriptWork = new WorkProcessRecognition(Output("WorkProcessStatus")!, JsonSerializer.Deserialize<WorkProcessSuggestion[]>(Output("WorkProcessAlternatives") ?? "[]", ModelJson.Options)!)
            {
                Reason = Output("WorkProcessReason"), Method = Output("WorkProcessMethod"), Score = Number("WorkProcessScore"), Margin = Number("WorkProcessMargin"), RankedCandidates = JsonSerializer.Deserialize<RankedWorkProcessCandidate[]>(Output("WorkProcessTopThree") ?? "[]", ModelJson.Options)!
            };
            // A Resolved result is reduced to exactly one candidate built from the suggested key,
            // id and name outputs, which keeps ResolvedWorkProcess's Single from throwing.
            if (scriptWork.Status == "Resolved")
                scriptWork = scriptWork with { Candidates = new[] { new WorkProcessSuggestion(Output("SuggestedWorkProcessKey"), Output("SuggestedWorkProcessId"), Output("SuggestedWorkProcess")) } };
            // Compares only keys present in the original set; a key missing from output counts as
            // changed unless its original value is null, and extra output keys are never listed.
            var changed = original.Keys.Where(k => original[k] != Output(k)).Order(StringComparer.Ordinal).ToArray();
            var audit = new SelectionListScriptAudit(fingerprint, changed, Redact(original), Redact(output), explicitAcceptance);
            // With no differences the originals are reused instead of the rebuilt objects, which
            // may have lost fields the script did not emit.
            outputPrediction = changed.Length == 0 ? Prediction : scriptPrediction;
            outputWorkProcess = changed.Length == 0 ? WorkProcess : scriptWork;
            ScriptAudit = audit;
            // Stored even when nothing changed, so GetValue switches to the script's dictionary
            // either way.
            scriptOutput = new Dictionary<string, string>(output);
        }
    }
}
