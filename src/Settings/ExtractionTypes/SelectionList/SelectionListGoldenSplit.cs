/*
 * Splits a Selectielijst golden-set CSV into training and test rows so that no document ends up on
 * both sides. Create parses and validates the CSV. It then uses union-find to merge rows that
 * share a GroupId, or whose document text has the same fingerprint, into units. Next it greedily
 * moves whole units into test until each label's test count is near its target, and returns a
 * Plan. Plan.Write later puts the CSVs, a report and a hashed manifest in a staging folder and
 * renames it into place. DocumentReader builds the optional text callback that Create uses to
 * fetch each row's document text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList;

/// <summary>Deterministic, utterly disjoint Selectielijst training/test CSV split.</summary>
public static class SelectionListGoldenSplit
{
    /// <summary>
    /// Mixed into every unit's ordering hash and recorded in the summary and manifest, so changing
    /// it can reorder ties and change assignments.
    /// </summary>
    public const int Seed = 42;

    /// <summary>
    /// Number is the 1-based CSV record number, where the header is record 1. Identity is the
    /// normalized, upper-cased RelativePath, or FileName when RelativePath is empty.
    /// </summary>
    private sealed record Row(int Number, string[] Cells, string Identity, string Label,
        string Group, bool Ignore, string WorkProcess = null);

    /// <summary>
    /// Rows that must land on the same side of the split. Counts holds rows per label, compared
    /// case-insensitively. OrderKey is a hex SHA-256 used as the final tie-break.
    /// </summary>
    private sealed record Unit(Row[] Rows, Dictionary<string, int> Counts, string OrderKey);

    /// <summary>
    /// Training is always Total minus Test. Groups is the number of units that contain this label.
    /// </summary>
    public sealed record LabelCount(string ProcessKey, int Total, int Groups, int Training, int Test);

    /// <summary>
    /// Only Create fills the internal fields, so Summary and Write rely on Labels, Warnings and the
    /// row lists all being set.
    /// </summary>
    public sealed class Plan
    {
        /// <summary>
        /// Headers keeps the untrimmed first record. Each row is a cell array padded to the header
        /// length.
        /// </summary>
        internal string[] Headers;
        internal List<string[]> TrainingRows, TestRows, IgnoredRows;

        public string SourceSha256 { get; internal set; }
        public int TrainingPercent { get; internal set; }
        public bool TextChecked { get; internal set; }
        public IReadOnlyList<LabelCount> Labels { get; internal set; }
        public IReadOnlyList<string> Warnings { get; internal set; }
        public int TrainingCount => TrainingRows.Count;
        public int TestCount => TestRows.Count;
        public int IgnoredCount => IgnoredRows.Count;
        public string Summary => string.Join(Environment.NewLine, new[]
        {
            $"Training: {TrainingCount}; test: {TestCount}; ignored: {IgnoredCount}. Target: {TrainingPercent}% training; seed: {Seed}.",
            "The split covers the entire CSV. The golden set type regex and document selection do not filter its rows.",
            TextChecked ? "Identical normalized texts and declared GroupId values stay together." :
                "Declared GroupId values stay together. Document text was not checked.",
            "Similar documents and related dossiers without a shared GroupId are not detected. Review the split before use.",
            "\nDocuments per process (total / groups / training / test):",
        }.Concat(Labels.Select(label => $"{label.ProcessKey}: {label.Total} / {label.Groups} / {label.Training} / {label.Test}"))
         .Concat(Warnings.Count == 0 ? [] : new[] { "\nWarnings:" }.Concat(Warnings.Select(w => "- " + w))));

        /// <summary>Writes to a hidden staging directory first. A failed write leaves no accepted-looking split.</summary>
        public void Write(string directory, CancellationToken token)
        {
            // The output folder must not exist yet, but its parent must. This keeps an existing
            // split from being overwritten or merged.
            string output = Path.GetFullPath(directory);
            string parent = Path.GetDirectoryName(output);
            if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
                throw new DirectoryNotFoundException("Choose an existing output folder.");
            if (Directory.Exists(output) || System.IO.File.Exists(output))
                throw new IOException("The split output already exists. Choose a new output folder.");
            token.ThrowIfCancellationRequested();

            // Staging sits beside the output in the same parent, so the final Directory.Move is a
            // rename within one volume.
            string staging = Path.Combine(parent, ".goldenset-split-" + Guid.NewGuid().ToString("N"));
            void WriteCsv(string name, List<string[]> rows)
            {
                // The CSVs are written with a UTF-8 BOM and ';' separators. The report and
                // manifest below are written without a BOM.
                using var writer = new StreamWriter(Path.Combine(staging, name), false, new UTF8Encoding(true));
                writer.WriteLine(string.Join(";", Headers.Select(Quote)));
                foreach (string[] row in rows)
                {
                    token.ThrowIfCancellationRequested();
                    writer.WriteLine(string.Join(";", row.Select(Quote)));
                }
            }

            Directory.CreateDirectory(staging);
            try
            {
                WriteCsv("GoldenSet.training.csv", TrainingRows);
                WriteCsv("GoldenSet.test.csv", TestRows);
                // The ignored file exists only when rows were ignored, so the manifest's Files
                // list changes to match.
                if (IgnoredCount > 0) WriteCsv("GoldenSet.ignored.csv", IgnoredRows);
                System.IO.File.WriteAllText(
                    Path.Combine(staging, "split-report.txt"),
                    Summary + Environment.NewLine + """

                    Use GoldenSet.training.csv for training export; use GoldenSet.test.csv for Designer tests or Builder test export.
                    Ignored rows are kept separately. No documents or model data have been changed.
                    Keep this split fixed. Documents already used for training cannot become an independent test set for that model.
                    Changing groups, labels, source rows or the training percentage can change assignments.
                    Review label validity against your catalog when importing. No calibration set is created.

                    """,
                    new UTF8Encoding(false));
                // Hashes are taken after the CSVs and report are written, so they cover those
                // files but not the manifest itself. Files are read in ordinal name order.
                var hashes = Directory.GetFiles(staging).Order(StringComparer.Ordinal).ToDictionary(
                    Path.GetFileName, file => Convert.ToHexStringLower(SHA256.HashData(System.IO.File.ReadAllBytes(file))));
                System.IO.File.WriteAllText(Path.Combine(staging, "split-manifest.json"),
                    JsonSerializer.Serialize(new
                    {
                        Version = 1, Algorithm = "grouped-label-split-v1", Seed, SourceSha256,
                        TrainingPercent, TextChecked, TrainingCount, TestCount, IgnoredCount, Labels, Warnings, Files = hashes,
                    }, new JsonSerializerOptions { WriteIndented = true }),
                    new UTF8Encoding(false));
                // Last chance to cancel. After the move, the staging path is gone and the finally
                // block has nothing to delete.
                token.ThrowIfCancellationRequested();
                Directory.Move(staging, output);
            }
            finally
            {
                // On failure or cancellation, the staging folder is removed, but only when it
                // still sits directly under the checked parent.
                if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == parent)
                    Directory.Delete(staging, true);
            }
        }
    }

    /// <summary>
    /// readText is optional. When it is given, every usable row's text is fetched and rows with
    /// identical fingerprints are forced to the same side. catalog is required only for the named
    /// (Bestand) column layout.
    /// </summary>
    public static Plan Create(
        string csvPath,
        int trainingPercent,
        CancellationToken token,
        Func<Document, string> readText = null,
        SelectionListCatalog catalog = null)
    {
        if (trainingPercent is < 1 or > 99)
            throw new ArgumentOutOfRangeException(nameof(trainingPercent), "Training percentage must be between 1 and 99.");
        token.ThrowIfCancellationRequested();

        byte[] bytes = System.IO.File.ReadAllBytes(csvPath);
        // The strict decoder throws on invalid UTF-8 instead of silently replacing bytes. A
        // leading BOM is removed before parsing.
        List<List<string>> records = SelectionListGoldenSet.Parse(
            new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'));
        if (records.Count == 0)
            throw new InvalidDataException("Golden set CSV is empty.");
        // Header names are trimmed and must be unique without regard to case, so "GroupId" and
        // "groupid" together are rejected.
        string[] headers = records[0].Select(h => h.Trim()).ToArray();
        if (headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length)
            throw new InvalidDataException("Golden set CSV has empty or duplicate column names.");
        var columns = headers.Select((h, i) => (h, i))
            .ToDictionary(x => x.h, x => x.i, StringComparer.OrdinalIgnoreCase);
        // A Bestand column switches to the named layout. In that layout Field maps "FileName" to
        // "Bestand", and labels come from the catalog-loaded set rather than the CSV cells.
        bool named = columns.ContainsKey("Bestand");
        string Field(Row row, string name)
        {
            if (!columns.TryGetValue(named && name == "FileName" ? "Bestand" : name, out int index)) return "";
            return row.Cells[index].Trim();
        }
        Dictionary<int, SelectionListGoldenRow> loadedRows = null;
        SelectionListGoldenSet set = null;
        if (named)
        {
            if (catalog == null)
                throw new InvalidDataException("Select a model root with a catalog before splitting named golden labels.");
            // Loaded rows are keyed by LineNumber and looked up later with i + 1, so their line
            // numbers must match these record numbers.
            set = SelectionListGoldenSet.LoadForModel(csvPath, catalog);
            loadedRows = set.Rows.ToDictionary(r => r.LineNumber);
        }
        string[] required = named
            ? ["Bestand", "Selectielijst", "Hoofdproces", "Werkproces"]
            : ["FileName", "ExpectedProcessKey"];
        foreach (string column in required)
            if (!columns.ContainsKey(column))
                throw new InvalidDataException("Golden set CSV is missing required column '" + column + "'.");

        var parsed = new List<Row>();
        for (int i = 1; i < records.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            List<string> cells = records[i];
            // Blank records are dropped completely and do not appear in any output file.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // Already merged with the existing document's rows.
            if (set?.DuplicateRows.ContainsKey(i + 1) == true) continue;
            // Short records are padded with empty cells. Records longer than the header are
            // rejected.
            if (cells.Count > headers.Length) throw new InvalidDataException($"Record {i + 1}: more fields than CSV headers.");
            while (cells.Count < headers.Length) cells.Add("");
            string Value(string name)
            {
                if (!columns.TryGetValue(name, out int index)) return "";
                return cells[index].Trim();
            }
            // An empty Ignore means false. bool.TryParse accepts "true"/"false" in any case, and
            // any other value throws.
            string ignoreValue = Value("Ignore");
            if (ignoreValue.Length > 0 && !bool.TryParse(ignoreValue, out _))
                throw new InvalidDataException($"Record {i + 1}: Ignore must be true or false.");
            bool ignore = bool.TryParse(ignoreValue, out bool flag) && flag;

            string file = Value(named ? "Bestand" : "FileName");
            string relative = Value("RelativePath");
            // In the named layout, both the process and work-process keys come from the loaded
            // set. A null key becomes "" and is then rejected for non-ignored rows.
            string key = named ? loadedRows[i + 1].ExpectedProcessKey : Value("ExpectedProcessKey");
            string workProcess = named ? loadedRows[i + 1].ExpectedWorkProcessKey : Value("ExpectedSubprocessKeys");
            key ??= "";
            if (!ignore && (file.Length == 0 || key.Length == 0))
                throw new InvalidDataException($"Record {i + 1}: FileName and ExpectedProcessKey are required.");
            // Identity example: RelativePath "\Docs\a.pdf " becomes "DOCS/A.PDF". The duplicate
            // check below relies on this.
            parsed.Add(new Row(i + 1, cells.ToArray(),
                NormalizePath(relative.Length == 0 ? file : relative).ToUpperInvariant(),
                key, Value("GroupId"), ignore, workProcess));
        }
        // Sorting by identity makes unit membership and greedy choices independent of the CSV row
        // order.
        var active = parsed.Where(r => !r.Ignore).OrderBy(r => r.Identity, StringComparer.Ordinal).ToArray();
        if (active.Length == 0)
            throw new InvalidDataException("No usable golden rows to split.");
        if (active.GroupBy(r => r.Identity, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidDataException("Duplicate document identity in the golden set. Resolve duplicates or conflicting labels before splitting.");
        // A file name used by several rows is accepted only if every one of those rows has a
        // RelativePath to tell them apart.
        foreach (var fileGroup in active.GroupBy(r => Field(r, "FileName"), StringComparer.OrdinalIgnoreCase))
        {
            if (fileGroup.Count() > 1 && fileGroup.Any(r => string.IsNullOrWhiteSpace(Field(r, "RelativePath"))))
                throw new InvalidDataException(
                    "Ambiguous filename; provide RelativePath for every duplicate name: " + fileGroup.Key);
        }

        // Union-find over indexes into active. Find halves paths as it walks, and Union attaches
        // b's root under a's root.
        int[] parents = Enumerable.Range(0, active.Length).ToArray();
        int Find(int x) { while (parents[x] != x) { parents[x] = parents[parents[x]]; x = parents[x]; } return x; }
        void Union(int a, int b) => parents[Find(b)] = Find(a);
        var firstByGroup = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstByText = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < active.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var row = active[i];
            if (row.Group.Length > 0)
            {
                // GroupId values are compared ordinally, so "A1" and "a1" form separate groups,
                // unlike labels.
                if (firstByGroup.TryGetValue(row.Group, out int prior)) Union(prior, i);
                else firstByGroup.Add(row.Group, i);
            }
            if (readText != null)
            {
                // Every usable row must yield text. Otherwise a duplicate could slip across the
                // split unchecked.
                string text = readText(new Document(Field(row, "FileName"), Field(row, "RelativePath"), row.Label, row.Number));
                if (string.IsNullOrWhiteSpace(text))
                    throw new InvalidDataException($"Record {row.Number}: no readable text. The duplicate check must cover every usable golden row.");
                string digest = CESelectionListBuilder.DatasetStore.Fingerprint(text);
                if (firstByText.TryGetValue(digest, out int prev))
                {
                    // Same text counts as a conflict when the process labels differ, or when both
                    // rows have a work process and those differ. One empty work process is
                    // allowed.
                    if (!string.Equals(active[prev].Label, row.Label, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrEmpty(active[prev].WorkProcess) && !string.IsNullOrEmpty(row.WorkProcess) &&
                         !string.Equals(active[prev].WorkProcess, row.WorkProcess, StringComparison.OrdinalIgnoreCase)))
                        throw new InvalidDataException($"Records {active[prev].Number} and {row.Number}: identical normalized text has conflicting labels.");
                    Union(prev, i);
                    // The text representative moves to a row that has a work process. For rows A
                    // (none), B (X), C (Y) with the same text, C is then checked against X and
                    // rejected, which would not happen if A stayed the representative.
                    if (string.IsNullOrEmpty(active[prev].WorkProcess) && !string.IsNullOrEmpty(row.WorkProcess)) firstByText[digest] = i;
                }
                else firstByText.Add(digest, i);
            }
        }
        // Each connected group is one unit for splitting. Each un-merged row remains its own unit.
        var units = Enumerable.Range(0, active.Length).GroupBy(Find)
            .Select(g =>
            {
                var rows = g.Select(i => active[i]).ToArray();
                var counts = rows.GroupBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.Count(), StringComparer.OrdinalIgnoreCase);
                // Ordering by a document hash that does not depend on the CSV
                // file name or row order. HashCode is unsuitable for this.
                string stable = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Seed +
                    "\n" + string.Join("\n", rows.Select(r => r.Identity)))));
                // The OrderKey hashes the seed and member identities, so it depends only on which
                // documents the unit contains.
                return new Unit(rows, counts, stable);
            }).OrderBy(g => g.OrderKey, StringComparer.Ordinal).ToArray();
        var totals = active.GroupBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // groupCounts counts independent units per label, not rows.
        var groupCounts = totals.Keys.ToDictionary(label => label, label => units.Count(u => u.Counts.ContainsKey(label)), StringComparer.OrdinalIgnoreCase);
        // Unmatched labels go entirely to test. Labels in a single unit get 0. Other labels get
        // round(total × (100 − p) / 100), rounding halves up, clamped to [1, total − 1]. For
        // example, total 10 at p = 75 gives 2.5, which becomes 3, and total 3 at p = 80 gives 0.6,
        // which clamps up to 1.
        var targets = totals.ToDictionary(x => x.Key, x => IsUnmatched(x.Key) ? x.Value :
            groupCounts[x.Key] < 2 ? 0 : Math.Clamp((int)Math.Round(x.Value * (100 - trainingPercent) / 100.0, MidpointRounding.AwayFromZero), 1, x.Value - 1),
            StringComparer.OrdinalIgnoreCase);
        // Every unit holding an unmatched row starts in test, together with any labelled rows
        // grouped with it.
        var test = units.Where(u => u.Counts.Any(x => IsUnmatched(x.Key))).ToHashSet();
        var testCounts = totals.Keys.ToDictionary(label => label, label => test.Sum(u => u.Counts.GetValueOrDefault(label)), StringComparer.OrdinalIgnoreCase);
        // A unit may move only if each labelled row's label spans more than one unit and at least
        // one row of that label would stay in training.
        bool Safe(Unit unit) => unit.Counts.All(x => IsUnmatched(x.Key) ||
            (groupCounts[x.Key] > 1 && testCounts[x.Key] + x.Value < totals[x.Key]));
        // Squared relative distance from the target. The denominator is at least 1 so a zero
        // target does not divide by zero. For target 2, a count of 0 gives 1 and a count of 2
        // gives 0.
        double Error(string label, int count)
        {
            double denominator = Math.Max(1, targets[label]);
            return Math.Pow((count - targets[label]) / denominator, 2);
        }
        // Each pass moves one unit. It prefers units that bring the most labels their first needed
        // test row, then the largest error reduction, then the lowest OrderKey. The loop ends when
        // no unit helps, and it must end because units are finite.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var best = units.Where(u => !test.Contains(u) && Safe(u))
                .Select(u => new
                {
                    Unit = u,
                    Missing = u.Counts.Keys.Count(l => testCounts[l] == 0 && targets[l] > 0),
                    Gain = u.Counts.Sum(x => Error(x.Key, testCounts[x.Key]) - Error(x.Key, testCounts[x.Key] + x.Value))
                })
                .Where(x => x.Missing > 0 || x.Gain > 1e-12)
                .OrderByDescending(x => x.Missing).ThenByDescending(x => x.Gain).ThenBy(x => x.Unit.OrderKey, StringComparer.Ordinal)
                .FirstOrDefault();
            if (best == null) break;
            test.Add(best.Unit);
            foreach (var item in best.Unit.Counts)
                testCounts[item.Key] += item.Value;
        }
        var testRows = test.SelectMany(u => u.Rows).Select(r => r.Number).ToHashSet();
        var warnings = new List<string>();
        // DuplicateRows were skipped during parsing, so this warning is the only trace of them in
        // the plan.
        if (set?.DuplicateRows.Count > 0)
            warnings.Add($"{set.DuplicateRows.Count} identical duplicate CSV row(s) merged; each document is counted once.");
        var labels = totals.Keys.Order(StringComparer.Ordinal).Select(label => new LabelCount(label,
            totals[label], groupCounts[label], totals[label] - testCounts[label], testCounts[label])).ToArray();
        foreach (var label in labels)
        {
            // Unmatched labels get only the test-only notice and skip the per-label checks below.
            if (IsUnmatched(label.ProcessKey))
            {
                warnings.Add("Unmatched examples are assigned to test only; they are not a training class.");
                continue;
            }
            if (label.Groups < 2) warnings.Add(label.ProcessKey + ": only one independent group; no reliable train/test split is possible.");
            if (label.Test == 0) warnings.Add(label.ProcessKey + ": no test examples; this type cannot be evaluated independently in this split.");
            else if (label.Test < 5) warnings.Add(label.ProcessKey + ": fewer than five test documents; per-type scores will be unstable.");
            // Training can be empty here only when all of a label's rows share units with
            // unmatched rows that were forced into test.
            if (label.Training == 0) warnings.Add(label.ProcessKey + ": no training examples because of grouping with test-only examples.");
        }
        if (testRows.Count == 0) warnings.Add("The test set is empty. Add independent examples before evaluating.");
        if (testRows.Count == active.Length) warnings.Add("The training set is empty. Add learnable examples before training.");
        warnings.Add("The requested ratio is approximate when preserving groups and rare types. Unknown examples are additional test-only rows.");
        // Training and test rows keep identity order, while ignored rows keep CSV order.
        // SourceSha256 covers the exact bytes that were parsed.
        return new Plan
        {
            Headers = records[0].ToArray(),
            TrainingRows = active.Where(r => !testRows.Contains(r.Number)).Select(r => r.Cells).ToList(),
            TestRows = active.Where(r => testRows.Contains(r.Number)).Select(r => r.Cells).ToList(),
            IgnoredRows = parsed.Where(r => r.Ignore).Select(r => r.Cells).ToList(),
            SourceSha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            TrainingPercent = trainingPercent,
            TextChecked = readText != null,
            Labels = labels,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// The returned callback resolves each row to exactly one file and passes its full path to
    /// readText. Paths are de-duplicated case-insensitively first.
    /// </summary>
    public static Func<Document, string> DocumentReader(IEnumerable<string> files, string documentRoot, Func<string, string> readText)
    {
        var all = files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var byName = all.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Without a document root, byPath is empty, so any row with a RelativePath fails to
        // resolve.
        var byPath = string.IsNullOrWhiteSpace(documentRoot) ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) :
            all.ToDictionary(p => NormalizePath(Path.GetRelativePath(documentRoot, p)), StringComparer.OrdinalIgnoreCase);
        return document =>
        {
            string file;
            if (!string.IsNullOrWhiteSpace(document.RelativePath))
            {
                if (!byPath.TryGetValue(NormalizePath(document.RelativePath), out file))
                    throw new InvalidDataException($"Record {document.RecordNumber}: RelativePath was not found in the selected Test documents set: {document.RelativePath}");
            }
            else if (!byName.TryGetValue(document.FileName, out string[] matches) || matches.Length != 1)
                throw new InvalidDataException($"Record {document.RecordNumber}: select exactly one matching document, or provide RelativePath: {document.FileName}");
            else file = matches[0];
            return readText(file);
        };
    }

    /// <summary>
    /// Passed to the text callback. ProcessKey carries the row's label, and RecordNumber is used in
    /// error messages.
    /// </summary>
    public sealed record Document(string FileName, string RelativePath, string ProcessKey, int RecordNumber);

    /// <summary>
    /// Null becomes "". Backslashes become '/', and the path is trimmed with leading slashes
    /// removed, so " /a\b" becomes "a/b".
    /// </summary>
    private static string NormalizePath(string path) => (path ?? "").Replace('\\', '/').Trim().TrimStart('/');

    /// <summary>
    /// Values containing a quote, CR, LF or ';' are wrapped in quotes with inner quotes doubled, so
    /// a;"b" is written as "a;""b""".
    /// </summary>
    private static string Quote(string value) => value.IndexOfAny(['"', '\r', '\n', ';']) >= 0
        ? "\"" + value.Replace("\"", "\"\"") + "\""
        : value;

    /// <summary>
    /// The sentinel is compared without regard to case, matching how labels are grouped everywhere
    /// else.
    /// </summary>
    internal static bool IsUnmatched(string label)
        => string.Equals(label, "__SELECTIONLIST_UNMATCHED__", StringComparison.OrdinalIgnoreCase);
}
