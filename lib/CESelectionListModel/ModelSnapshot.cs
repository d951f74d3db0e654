using System.Text.Json;
using System.Text.RegularExpressions;

namespace CESelectionListModel
{
    public static class ModelCache
    {
        private static readonly Dictionary<string, ModelSnapshot> loaded = new Dictionary<string, ModelSnapshot>();

        /// <summary>
        /// The model version in the folder, loaded once and shared while its manifest stays the same;
        /// a changed manifest loads the folder again. Loading checks each file against its SHA-256 in
        /// the manifest.
        /// </summary>
        public static ModelLease Acquire(string modelFolder, Action<string> log = null)
        {
            var folder = Path.GetFullPath(modelFolder);
            var manifest = Path.Combine(folder, "manifest.json");
            if (!File.Exists(manifest))
                throw new FileNotFoundException($"No selection-list model version in {folder}: manifest.json is missing.", manifest);
            var bytes = File.ReadAllBytes(manifest);
            lock (loaded)
            {
                if (!loaded.TryGetValue(folder, out var snapshot) || snapshot.ManifestHash != ModelJson.Hash(bytes))
                {
                    loaded[folder] = snapshot = ModelSnapshot.Load(folder, bytes);
                    log?.Invoke($"Selection-list model {snapshot.Manifest.ModelId}, version {snapshot.Manifest.VersionId} loaded");
                }
                return new ModelLease { Snapshot = snapshot };
            }
        }
    }

    /// <summary>
    /// A loaded model version: manifest.json lists every file with its SHA-256; catalog.json is the
    /// frozen catalog (with the work processes of its processes), svm.json the linear SVM,
    /// policy.json the acceptance policy and the optional hybrid.json the hybrid layer.
    /// </summary>
    public sealed class ModelSnapshot
    {
        public ModelManifest Manifest { get; init; }
        public string ManifestHash { get; init; }
        public string MainPredictionManifestHash => ManifestHash;
        public byte[] CatalogBytes { get; init; }
        public HybridModel Hybrid { get; init; }
        public FeatureModel Features { get; init; }
        public AcceptancePolicy Policy { get; init; }
        internal ModelCatalog Catalog { get; init; }
        private Dictionary<string, int> vocabulary;

        internal static ModelSnapshot Load(string folder, byte[] manifestBytes)
        {
            var manifest = JsonSerializer.Deserialize<ModelManifest>(manifestBytes, ModelJson.Options);
            var files = new Dictionary<string, byte[]>();
            foreach (var (name, sha256) in manifest.Files)
            {
                var path = Path.Combine(folder, name);
                if (!File.Exists(path))
                    throw new InvalidDataException($"Model file {name} listed in the manifest of {folder} is missing.");
                files[name] = File.ReadAllBytes(path);
                if (!ModelJson.Hash(files[name]).Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Model file {name} does not match its SHA-256 in the manifest of {folder}: the model version was changed after it was written.");
            }
            byte[] Part(string name, bool required = true) => files.GetValueOrDefault(name)
                ?? (required ? throw new InvalidDataException($"The manifest of {folder} does not list {name}.") : null);
            T Read<T>(byte[] bytes) => bytes == null ? default : JsonSerializer.Deserialize<T>(bytes, ModelJson.Options);
            var features = Read<FeatureModel>(Part("svm.json"));
            return new ModelSnapshot
            {
                Manifest = manifest,
                ManifestHash = ModelJson.Hash(manifestBytes),
                CatalogBytes = Part("catalog.json"),
                Catalog = Read<ModelCatalog>(Part("catalog.json")),
                Features = features,
                Policy = Read<AcceptancePolicy>(Part("policy.json")),
                Hybrid = Read<HybridModel>(Part("hybrid.json", false)),
                vocabulary = features.Vocabulary.Select((term, index) => (term, index)).ToDictionary(p => p.term, p => p.index)
            };
        }

        internal bool HasWorkProcesses => Catalog.Processes.Any(p => p.Subprocesses.Count != 0);

        public void ValidateMethod(PredictionMethod method)
        {
            if (method == PredictionMethod.Hybrid && Hybrid == null)
                throw new InvalidDataException($"Model version {Manifest.VersionId} has no hybrid layer; choose the SVM prediction method.");
        }

        public ModelPrediction Predict(string text, bool enableAutomaticAcceptance, string textProfile, PredictionMethod method, IReadOnlyDictionary<int, string> pages) =>
            Run(text, enableAutomaticAcceptance, textProfile, method, pages, false);

        /// <summary>As Predict, with every component's scores: SVM, and with a hybrid layer the catalog and hybrid rankings.</summary>
        public ModelPrediction PredictWithDiagnostics(string text, bool enableAutomaticAcceptance, string textProfile, PredictionMethod method, IReadOnlyDictionary<int, string> pages) =>
            Run(text, enableAutomaticAcceptance, textProfile, method, pages, true);

        private ModelPrediction Run(string text, bool enableAutomaticAcceptance, string textProfile, PredictionMethod method, IReadOnlyDictionary<int, string> pages, bool diagnose)
        {
            ValidateMethod(method);
            var (svm, nonzero) = Svm(text);
            var catalog = Hybrid == null || method == PredictionMethod.Svm && !diagnose ? null
                : ModelCatalogMatcher.Match(Catalog, Hybrid.Matcher.Labels, pages ?? new Dictionary<int, string> { [1] = text });
            // The hybrid score adds the catalog's signal score, scaled as the catalog's scoring says,
            // to the SVM score of the same label.
            var hybrid = catalog?.Select(process => Hybrid.SvmWeight * svm[Array.IndexOf(Features.Classes, process.Label)]
                + Hybrid.CatalogWeight * process.Raw / Catalog.Scoring.ScoreNormalization).ToArray();
            var hybridMethod = method == PredictionMethod.Hybrid;
            var prediction = Decide(hybridMethod ? Hybrid.Matcher.Labels : Features.Classes, nonzero == 0 ? [] : hybridMethod ? hybrid : svm,
                enableAutomaticAcceptance, textProfile, hybridMethod ? "hybrid" : "svm");
            if (!diagnose) return prediction;
            return prediction with
            {
                Diagnostics = new ModelPredictionDiagnostic
                {
                    SvmLabels = Features.Classes,
                    SvmScores = svm,
                    NonzeroFeatures = nonzero,
                    Hybrid = hybrid == null ? null : new HybridDiagnostic
                    {
                        Labels = Hybrid.Matcher.Labels, Scores = hybrid,
                        TopThree = Rank(hybrid).Take(3).Select(i => Hybrid.Matcher.Labels[i]).ToArray()
                    },
                    Catalog = catalog == null ? null : new CatalogDiagnostic
                    {
                        Processes = catalog,
                        Evidence = new CatalogEvidence
                        {
                            Candidates = catalog.Where(p => p.Stage == "Ranked").OrderBy(p => p.Rank).Select(p => new CatalogCandidate { Label = p.Label }).ToArray()
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Features are the vocabulary terms of the text, each (1 + ln count) times its idf, scaled to
        /// unit length; a class scores its bias plus the weighted features.
        /// </summary>
        private (double[] Scores, int Nonzero) Svm(string text)
        {
            var features = ModelCatalogMatcher.Words(text).Where(vocabulary.ContainsKey).GroupBy(word => vocabulary[word])
                .ToDictionary(g => g.Key, g => (1 + Math.Log(g.Count())) * Features.Idf[g.Key]);
            var length = Math.Sqrt(features.Values.Sum(v => v * v));
            var scores = Features.Classes.Select((_, c) => Features.Bias[c] + features.Sum(f => Features.Weights[c][f.Key] * f.Value / length)).ToArray();
            return (scores, features.Count);
        }

        /// <summary>
        /// Ranks the labels and decides by the acceptance policy: a top score below UnmatchedBelow is
        /// Unmatched; an automatic match needs acceptance enabled, the method and text profile the
        /// policy was calibrated for, a calibration and a separate test dataset, and the threshold and
        /// margin; anything else is Review with the first reason that held it back.
        /// </summary>
        private ModelPrediction Decide(string[] labels, double[] scores, bool enableAutomaticAcceptance, string textProfile, string method)
        {
            var prediction = new ModelPrediction { ModelId = Manifest.ModelId, VersionId = Manifest.VersionId, Method = method };
            if (scores.Length == 0)
                return prediction with { TopThree = [], Scores = [], ScoreLabels = [], DecisionStatus = "Unmatched", Reason = "NO_USABLE_FEATURES" };
            var order = Rank(scores);
            var top = scores[order[0]];
            double? margin = order.Length > 1 ? top - scores[order[1]] : null;
            var reason = !enableAutomaticAcceptance ? "REVIEW_ONLY"
                : Policy.Method != method ? "ACCEPTANCE_METHOD_MISMATCH"
                : Policy.TextProfile != textProfile ? "TEXT_PROFILE_MISMATCH"
                : Policy.AcceptanceThreshold == null ? "NO_ACCEPTANCE_THRESHOLD"
                : Certification(Policy.CalibrationDatasetId, Policy.TestDatasetId)
                    ?? (top < Policy.AcceptanceThreshold || margin < Policy.MinimumMargin ? "BELOW_ACCEPTANCE_THRESHOLD" : "CERTIFIED_MATCH");
            var status = top < Policy.UnmatchedBelow ? "Unmatched" : reason == "CERTIFIED_MATCH" ? "AutoMatch" : "Review";
            return prediction with
            {
                ProcessKey = status == "AutoMatch" ? labels[order[0]] : null,
                TopThree = order.Take(3).Select(i => labels[i]).ToArray(),
                Score = top, Margin = margin, Scores = scores, ScoreLabels = labels,
                DecisionStatus = status, Reason = status == "Unmatched" ? "BELOW_ACCEPTANCE_THRESHOLD" : reason
            };
        }

        /// <summary>Why a policy's datasets do not certify it: none to calibrate on, no test, or the calibration reused as test.</summary>
        internal static string Certification(string calibrationDatasetId, string testDatasetId) =>
            string.IsNullOrEmpty(calibrationDatasetId) ? "NOT_CALIBRATED"
            : string.IsNullOrEmpty(testDatasetId) ? "INDEPENDENT_TEST_REQUIRED"
            : testDatasetId == calibrationDatasetId ? "REUSED_TEST_REGRESSION_ONLY" : null;

        /// <summary>Indexes by descending score; equal scores keep their order.</summary>
        internal static int[] Rank(double[] scores) =>
            Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i]).ThenBy(i => i).ToArray();

        /// <summary>
        /// Ranks the work processes of a main process by the signals of each in the frozen catalog: a
        /// positive signal found on a page adds its weight, a negative one takes it off. The best is
        /// Resolved when its evidence is strong (at least MinimumDistinctSignals positive signals and
        /// a positive score) and no other strong one ties it, Ambiguous when one does, else Unresolved.
        /// </summary>
        public WorkProcessRecognition RecognizeWorkProcess(WorkProcessRecognitionMode mode, string processKey, IReadOnlyDictionary<int, string> pages)
        {
            if (mode == WorkProcessRecognitionMode.Off) return WorkProcessRecognition.Disabled;
            var none = new WorkProcessRecognition("Unresolved", []) { Method = "ranked" };
            if (processKey == null) return none with { Status = "NoMainProcess", Reason = "NO_MAIN_PROCESS" };
            var workProcesses = Catalog.Processes.FirstOrDefault(p => p.ProcessKey == processKey)?.Subprocesses ?? [];
            if (workProcesses.Count == 0) return none with { Status = "NotConfigured", Reason = "NO_WORK_PROCESSES" };
            var evidence = workProcesses.SelectMany(w => w.PositiveSignals.Select(s => (w, s, Sign: 1)).Concat(w.NegativeSignals.Select(s => (w, s, Sign: -1))))
                .Select(m => (m.w, m.s, m.Sign, Page: ModelCatalogMatcher.FirstPage(pages, m.s.Value)))
                .Where(m => m.Page != null)
                .Select(m => (m.w, m.Sign, Evidence: new WorkProcessEvidence
                {
                    WorkProcessKey = m.w.SubprocessKey, RuleRef = m.s.SignalId, FamilyRef = m.s.Group, Page = m.Page,
                    Contribution = m.Sign * m.s.Weight, Reason = m.Sign > 0 ? "POSITIVE_SIGNAL" : "NEGATIVE_SIGNAL"
                })).ToArray();
            var ranked = workProcesses.Select(w =>
            {
                var own = evidence.Where(e => e.w == w).ToArray();
                var score = own.Sum(e => e.Evidence.Contribution);
                return (Process: w, Candidate: new RankedWorkProcessCandidate
                {
                    Key = w.SubprocessKey, Name = w.Name, Score = score,
                    StrongEvidence = score > 0 && own.Count(e => e.Sign > 0) >= w.MinimumDistinctSignals
                });
            }).OrderByDescending(r => r.Candidate.Score).ToArray();
            var best = ranked[0].Candidate;
            var tied = ranked.Where(r => r.Candidate.StrongEvidence && r.Candidate.Score == best.Score)
                .Select(r => new WorkProcessSuggestion(r.Process.SubprocessKey, r.Process.SourceRecordId, r.Process.Name)).ToArray();
            var (status, reason) = !best.StrongEvidence ? ("Unresolved", "INSUFFICIENT_EVIDENCE") : tied.Length > 1 ? ("Ambiguous", "TIED_WORK_PROCESSES") : ("Resolved", (string)null);
            return none with
            {
                Status = status, Reason = reason, Candidates = best.StrongEvidence ? tied : [],
                Score = best.Score, Margin = ranked.Length > 1 ? best.Score - ranked[1].Candidate.Score : null,
                RankedCandidates = ranked.Take(3).Select(r => r.Candidate).ToArray(),
                Evidence = evidence.Select(e => e.Evidence).ToArray()
            };
        }
    }

    /// <summary>The frozen catalog as the model reads it: each process's signals, its work processes and the scoring.</summary>
    internal sealed class ModelCatalog
    {
        public List<ModelCatalogProcess> Processes { get; set; } = new();
        public ModelCatalogScoring Scoring { get; set; } = new();
    }

    internal sealed class ModelCatalogScoring
    {
        public Dictionary<string, double> ChannelWeights { get; set; } = new() { ["page1"] = 4.0, ["page2"] = 2.5, ["page3"] = 2.0, ["remaining"] = 1.0 };
        public double ScoreNormalization { get; set; } = 12.0;

        public double Weight(string channel) =>
            ChannelWeights.FirstOrDefault(w => w.Key.Equals(channel, StringComparison.OrdinalIgnoreCase)).Value;
    }

    internal sealed class ModelCatalogProcess
    {
        public string ProcessKey { get; set; }
        public ModelCatalogOfficial Official { get; set; } = new();
        public ModelCatalogEnrichment Enrichment { get; set; } = new();
        public List<ModelCatalogWorkProcess> Subprocesses { get; set; } = new();
    }

    internal sealed class ModelCatalogOfficial
    {
        public string Title { get; set; }
        public List<string> Examples { get; set; } = new();
    }

    internal sealed class ModelCatalogEnrichment
    {
        public List<ModelCatalogSignal> PositiveSignals { get; set; } = new();
        public List<ModelCatalogSignal> NegativeSignals { get; set; } = new();
        public List<string> RequiredSignalGroups { get; set; } = new();
    }

    internal sealed class ModelCatalogWorkProcess
    {
        public string SubprocessKey { get; set; }
        public string SourceRecordId { get; set; }
        public string Name { get; set; }
        public List<ModelCatalogSignal> PositiveSignals { get; set; } = new();
        public List<ModelCatalogSignal> NegativeSignals { get; set; } = new();
        public int MinimumDistinctSignals { get; set; } = 1;
    }

    internal sealed class ModelCatalogSignal
    {
        public string SignalId { get; set; }
        public string Value { get; set; }
        public string Group { get; set; }
        public double Weight { get; set; } = 1;
    }

    public static class ModelCatalogMatcher
    {
        private static readonly Regex Word = new Regex(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);

        /// <summary>The model text: the page texts in page order, one page a line.</summary>
        public static string Text(IReadOnlyDictionary<int, string> pages) =>
            string.Join("\n", pages.OrderBy(p => p.Key).Select(p => p.Value));

        /// <summary>The words of a text, lower case: runs of letters and digits.</summary>
        internal static IEnumerable<string> Words(string text) =>
            Word.Matches((text ?? "").ToLowerInvariant()).Select(m => m.Value);

        /// <summary>The first page (1-based) holding the phrase as whole words, ignoring case and punctuation; null when none does or the phrase has no words.</summary>
        internal static int? FirstPage(IReadOnlyDictionary<int, string> pages, string phrase)
        {
            var words = " " + string.Join(" ", Words(phrase)) + " ";
            if (words.Trim().Length == 0) return null;
            return pages.OrderBy(p => p.Key).Where(p => (" " + string.Join(" ", Words(p.Value)) + " ").Contains(words))
                .Select(p => (int?)p.Key).FirstOrDefault();
        }

        /// <summary>
        /// Scores each label's process by the catalog signals found in the pages: its official title
        /// and examples and its positive signals add their weight times the weight of the channel
        /// (page1, page2, page3, remaining) of the first page holding them, its negative signals take
        /// it off. Ranked by that raw score; a process without a signal found, or without a positive
        /// score, is not a candidate.
        /// </summary>
        internal static CatalogProcessDiagnostic[] Match(ModelCatalog catalog, string[] labels, IReadOnlyDictionary<int, string> pages)
        {
            var found = labels.Select(label =>
            {
                var process = catalog.Processes.FirstOrDefault(p => p.ProcessKey == label) ?? new ModelCatalogProcess();
                var signals = new[] { new ModelCatalogSignal { SignalId = "title", Value = process.Official.Title } }
                    .Concat(process.Official.Examples.Select((example, i) => new ModelCatalogSignal { SignalId = "example-" + (i + 1), Value = example }))
                    .Concat(process.Enrichment.PositiveSignals).Select(s => (Signal: s, Negative: false))
                    .Concat(process.Enrichment.NegativeSignals.Select(s => (Signal: s, Negative: true)));
                return (Process: process, Label: label, Hits: signals.Select(s => (s.Signal, s.Negative, Page: FirstPage(pages, s.Signal.Value)))
                    .Where(s => s.Page != null).ToArray());
            }).ToArray();
            var phrases = found.SelectMany(f => f.Hits.Where(h => !h.Negative).Select(h => string.Join(" ", Words(h.Signal.Value))).Distinct())
                .GroupBy(p => p).ToDictionary(g => g.Key, g => g.Count());
            string Channel(int page) => page <= 3 ? "page" + page : "remaining";
            var signalsOf = found.Select(f => f.Hits.Select(h => new CatalogSignalDiagnostic
            {
                SignalRef = ModelJson.Hash(f.Label + "\n" + h.Signal.SignalId), Channel = Channel(h.Page.Value), Negative = h.Negative,
                Contribution = (h.Negative ? -1 : 1) * h.Signal.Weight * catalog.Scoring.Weight(Channel(h.Page.Value))
            }).ToArray()).ToArray();
            var raw = signalsOf.Select(s => s.Sum(signal => signal.Contribution)).ToArray();
            var ranks = new int[labels.Length];
            foreach (var (index, rank) in ModelSnapshot.Rank(raw).Select((index, rank) => (index, rank))) ranks[index] = rank + 1;
            return found.Select((f, i) =>
            {
                var positive = f.Hits.Where(h => !h.Negative).ToArray();
                return new CatalogProcessDiagnostic
                {
                    Label = f.Label, Rank = ranks[i], Raw = raw[i], Signals = signalsOf[i],
                    Stage = positive.Length == 0 ? "NoRetrievalSignal" : raw[i] > 0 ? "Ranked" : "NoPositiveScore",
                    Positive = positive.Length, Content = positive.Length,
                    Unique = positive.Count(h => phrases[string.Join(" ", Words(h.Signal.Value))] == 1),
                    Required = f.Process.Enrichment.RequiredSignalGroups.Count(g => positive.Any(h => h.Signal.Group == g))
                };
            }).ToArray();
        }
    }

    public static class ModelConfigurationValidator
    {
        /// <summary>Loads the model version (checking its files) and throws when it cannot serve the method or the work-process mode.</summary>
        public static void Validate(string modelFolder, PredictionMethod method, WorkProcessRecognitionMode mode)
        {
            using var lease = ModelCache.Acquire(modelFolder);
            lease.Snapshot.ValidateMethod(method);
            if (mode != WorkProcessRecognitionMode.Off && !lease.Snapshot.HasWorkProcesses)
                throw new InvalidDataException($"Model version {lease.Snapshot.Manifest.VersionId} has no work processes in its catalog; turn work-process recognition off.");
        }
    }

    public static class WorkProcessEvaluation
    {
        /// <summary>
        /// Ranks the document's work processes within the expected main process, so that a wrong main
        /// process does not hide how well the work process is recognised, and compares the result
        /// with the expected work process (its key or name, ignoring case).
        /// </summary>
        public static WorkProcessComparison Compare(ModelSnapshot model, string predictedMainProcessKey, string expectedMainProcess, string expectedWorkProcess, IReadOnlyDictionary<int, string> pages)
        {
            var ranked = model.RecognizeWorkProcess(WorkProcessRecognitionMode.Ranked, expectedMainProcess, pages);
            bool Expected(string key, string name) => expectedWorkProcess.Equals(key, StringComparison.OrdinalIgnoreCase) || expectedWorkProcess.Equals(name, StringComparison.OrdinalIgnoreCase);
            return new WorkProcessComparison
            {
                Ranked = ranked, PredictedMainProcess = predictedMainProcessKey, ExpectedMainProcess = expectedMainProcess, ExpectedWorkProcess = expectedWorkProcess,
                MainProcessCorrect = string.Equals(predictedMainProcessKey, expectedMainProcess, StringComparison.OrdinalIgnoreCase),
                Correct = ranked.Status == "Resolved" && Expected(ranked.Candidates[0].Key, ranked.Candidates[0].Name),
                InTopThree = ranked.RankedCandidates.Any(c => Expected(c.Key, c.Name))
            };
        }

        public static object Summary(IEnumerable<WorkProcessComparison> comparisons)
        {
            var all = comparisons.ToArray();
            return new
            {
                documents = all.Length,
                mainProcessCorrect = all.Count(c => c.MainProcessCorrect),
                resolved = all.Count(c => c.Ranked.Status == "Resolved"),
                correct = all.Count(c => c.Correct),
                topThreeCorrect = all.Count(c => c.InTopThree),
                note = "Work processes are ranked within the expected main process, so a wrong main process does not count here."
            };
        }
    }
}
