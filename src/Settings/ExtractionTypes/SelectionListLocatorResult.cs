/*
 * Carries the outcome of one selection-list classification: the chosen process, suggested
 * alternatives, valuation, retention and status values, plus diagnostic data held in fields
 * excluded from serialization. GetValue exposes most of the outcome as strings addressed by
 * property name. Confidence is held as a double, and the interface sees it as a rounded integer.
 * WithTimings derives a shallow copy that differs only in its timing data. TopThreeProcessKeys
 * prefers an explicitly supplied list and otherwise takes the first three candidates.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public sealed class SelectionListLocatorResult : IClassLocatorResult
    {
        /// <summary>
        /// These fields are skipped by runtime serialization, and a deserialized instance gets them
        /// as null because field initializers do not run then.
        /// </summary>
        [NonSerialized] public List<SelectionListCandidate> Candidates = new List<SelectionListCandidate>();
        [NonSerialized] public List<SelectionListCandidateValuation> TopThreeCandidateValuations = new List<SelectionListCandidateValuation>();
        [NonSerialized] public List<SelectionListEvidence> SubprocessEvidence = new List<SelectionListEvidence>();
        [NonSerialized] public SelectionListPreselectionResult Preselection;
        [NonSerialized] public SelectionListCalibrationResult Calibration;
        [NonSerialized] public SelectionListDiagnosticFeatureSnapshot DiagnosticFeatures;
        /// <summary>
        /// This field has no initializer, and while it stays null TopThreeProcessKeys falls back to
        /// the candidate order.
        /// </summary>
        [NonSerialized] public List<string> EvaluationTopThreeProcessKeys;
        [NonSerialized] public SelectionListDiagnosticProbeResult DiagnosticProbes = new SelectionListDiagnosticProbeResult();
        [NonSerialized] public List<string> DecisionReasons = new List<string>();
        [NonSerialized] public List<SelectionListProcessDiagnostic> ProcessDiagnostics = new List<SelectionListProcessDiagnostic>();

        public string Type { get; set; }
        public double Confidence { get; set; }
        /// <summary>
        /// The getter rounds half away from zero, so 72.5 becomes 73 and 72.4 becomes 72. The
        /// setter stores the integer unchanged as a double.
        /// </summary>
        int IClassLocatorResult.Confidence
        {
            get => (int)Math.Round(Confidence, MidpointRounding.AwayFromZero);
            set => Confidence = value;
        }
        public string FileNameFull { get; set; }
        /// <summary>
        /// This value is recomputed on each read from FileNameFull: "C:\in\a.pdf" gives "a.pdf",
        /// and a null path gives null.
        /// </summary>
        public string FileName => Path.GetFileName(FileNameFull);
        public WorkflowDocument Document { get; set; }
        public string OriginalPath { get; set; }

        public string CatalogId { get; set; }
        public string CatalogVersion { get; set; }
        public string PreselectionId { get; set; }
        public string PreselectionVersion { get; set; }
        public string PreselectionSha256 { get; set; }
        public string ConfigurationHash { get; set; }
        /// <summary>
        /// The field starts as a fresh instance, so it is non-null until something assigns null.
        /// </summary>
        public SelectionListTimings Timings { get; set; } = new SelectionListTimings();
        public double ElapsedMilliseconds { get; set; }
        public string ProcessKey { get; set; }
        public string ProcessCode { get; set; }
        public string ProcessTitle { get; set; }
        public string ProcessPath { get; set; }
        public string SuggestedProcessKey { get; set; }
        public string SuggestedProcessTitle { get; set; }
        public string SuggestedValuationRaw { get; set; }
        public string SuggestedValuationAction { get; set; }
        public string SuggestedRetentionPeriod { get; set; }
        public string SuggestedRetentionTrigger { get; set; }
        public SelectionListValuationStatus? SuggestedValuationStatus { get; set; }
        public string SuggestedValuationRuleIds { get; set; }
        public string SuggestedProcessKey2 { get; set; }
        public string SuggestedProcessTitle2 { get; set; }
        public double? SuggestedConfidence2 { get; set; }
        public string SuggestedProcessKey3 { get; set; }
        public string SuggestedProcessTitle3 { get; set; }
        public double? SuggestedConfidence3 { get; set; }
        public string TopThreeValuationRaw { get; set; }
        public string TopThreeValuationAction { get; set; }
        public string TopThreeRetentionPeriod { get; set; }
        public string TopThreeRetentionTrigger { get; set; }
        public SelectionListTopThreeValuationStatus TopThreeValuationStatus { get; set; }
        public string TopThreeValuationRuleIds { get; set; }
        public string SelectionListId { get; set; }
        public string SelectionListTitle { get; set; }
        public string Actor { get; set; }
        public string ValuationRuleId { get; set; }
        public string ValuationRuleIds { get; set; }
        public string SubprocessKeys { get; set; }
        public string SubprocessNames { get; set; }
        public SelectionListSubprocessStatus SubprocessStatus { get; set; }
        public string ValuationAction { get; set; }
        public string RetentionPeriod { get; set; }
        public string RetentionTrigger { get; set; }
        public string ValuationRaw { get; set; }
        public SelectionListValuationStatus ValuationStatus { get; set; }
        public SelectionListDecisionStatus DecisionStatus { get; set; }
        public double ScoreMargin { get; set; }
        public bool CandidateTypeFilterApplied { get; set; }
        public int CandidateTypeValueCount { get; set; }
        public int CandidateTypeCatalogMatchCount { get; set; }
        /// <summary>
        /// Each read builds a new list of process keys in the same order as Candidates.
        /// </summary>
        public IReadOnlyList<string> TopCandidateProcessKeys => Candidates.Select(candidate => candidate.Process.ProcessKey).ToList();
        /// <summary>
        /// The supplied evaluation list wins whenever it is non-null. Otherwise candidates with
        /// keys A, B, C and D give A, B, C, and two candidates give just two keys.
        /// </summary>
        public IReadOnlyList<string> TopThreeProcessKeys => EvaluationTopThreeProcessKeys ?? TopCandidateProcessKeys.Take(3).ToList();

        /// <summary>
        /// MemberwiseClone copies references, so the clone shares Candidates, Document and the
        /// other lists and objects with the original. Only the clone receives the new Timings and
        /// ElapsedMilliseconds, and the original keeps its values.
        /// </summary>
        internal SelectionListLocatorResult WithTimings(SelectionListTimings timings, double elapsedMilliseconds)
        {
            var clone = (SelectionListLocatorResult)MemberwiseClone();
            clone.Timings = timings;
            clone.ElapsedMilliseconds = elapsedMilliseconds;
            return clone;
        }

        /// <summary>
        /// The switch matches the exact, case-sensitive property name given by nameof. Enums return
        /// their member name, and doubles use the invariant culture with at most four decimals, so
        /// 0.123456 gives "0.1235" and 2.0 gives "2".
        /// </summary>
        public string GetValue(string fieldName)
        {
            switch (fieldName)
            {
                case nameof(CatalogId): return CatalogId;
                case nameof(CatalogVersion): return CatalogVersion;
                case nameof(ProcessKey): return ProcessKey;
                case nameof(ProcessCode): return ProcessCode;
                case nameof(ProcessTitle): return ProcessTitle;
                case nameof(ProcessPath): return ProcessPath;
                case nameof(SuggestedProcessKey): return SuggestedProcessKey;
                case nameof(SuggestedProcessTitle): return SuggestedProcessTitle;
                case nameof(SuggestedValuationRaw): return SuggestedValuationRaw;
                case nameof(SuggestedValuationAction): return SuggestedValuationAction;
                case nameof(SuggestedRetentionPeriod): return SuggestedRetentionPeriod;
                case nameof(SuggestedRetentionTrigger): return SuggestedRetentionTrigger;
                // A nullable status yields null when unset. ValuationStatus and DecisionStatus
                // always yield a member name.
                case nameof(SuggestedValuationStatus): return SuggestedValuationStatus?.ToString();
                case nameof(SuggestedValuationRuleIds): return SuggestedValuationRuleIds;
                case nameof(SuggestedProcessKey2): return SuggestedProcessKey2;
                case nameof(SuggestedProcessTitle2): return SuggestedProcessTitle2;
                // The second and third suggested confidences return null when absent rather than
                // an empty string.
                case nameof(SuggestedConfidence2): return SuggestedConfidence2?.ToString("0.####", CultureInfo.InvariantCulture);
                case nameof(SuggestedProcessKey3): return SuggestedProcessKey3;
                case nameof(SuggestedProcessTitle3): return SuggestedProcessTitle3;
                case nameof(SuggestedConfidence3): return SuggestedConfidence3?.ToString("0.####", CultureInfo.InvariantCulture);
                case nameof(TopThreeValuationRaw): return TopThreeValuationRaw;
                case nameof(TopThreeValuationAction): return TopThreeValuationAction;
                case nameof(TopThreeRetentionPeriod): return TopThreeRetentionPeriod;
                case nameof(TopThreeRetentionTrigger): return TopThreeRetentionTrigger;
                case nameof(TopThreeValuationStatus): return TopThreeValuationStatus.ToString();
                case nameof(TopThreeValuationRuleIds): return TopThreeValuationRuleIds;
                case nameof(SelectionListId): return SelectionListId;
                case nameof(SelectionListTitle): return SelectionListTitle;
                case nameof(Actor): return Actor;
                case nameof(ValuationRuleId): return ValuationRuleId;
                case nameof(ValuationRuleIds): return ValuationRuleIds;
                case nameof(SubprocessKeys): return SubprocessKeys;
                case nameof(SubprocessNames): return SubprocessNames;
                case nameof(SubprocessStatus): return SubprocessStatus.ToString();
                case nameof(ValuationAction): return ValuationAction;
                case nameof(RetentionPeriod): return RetentionPeriod;
                case nameof(RetentionTrigger): return RetentionTrigger;
                case nameof(ValuationRaw): return ValuationRaw;
                case nameof(ValuationStatus): return ValuationStatus.ToString();
                case nameof(DecisionStatus): return DecisionStatus.ToString();
                // This returns the double form, not the rounded integer seen through
                // IClassLocatorResult, so 72.5 gives "72.5".
                case nameof(Confidence): return Confidence.ToString("0.####", CultureInfo.InvariantCulture);
                case nameof(ScoreMargin): return ScoreMargin.ToString("0.####", CultureInfo.InvariantCulture);
                // Names outside the switch return null, among them Type, FileName, Timings,
                // ElapsedMilliseconds, the Preselection values and the CandidateType values.
                default: return null;
            }
        }
    }
}
