/*
 * Classifies workflow documents with a BERT model snapshot loaded from a project-relative model
 * folder, and writes each document's prediction into Results and into its media's classifier
 * results. ReadText gathers OCR text from every page, drops pages reported by an optional
 * page-exclusion locator, renumbers the pages that remain and then applies the configured page
 * range and step. ExecuteCore serves both Execute and ExecuteForFusion: it runs under a
 * per-instance lock, predicts in batches of 32 documents and, for fusion, records the raw
 * predictions plus the model and text-profile identity in an OnnxClassifierVotes. StoreItems and
 * UpdateFromStored carry the exclusion locator along when this locator is copied and pasted.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRouting.Settings;
using CEClassifierBuilder;
using CEClassifierModel;
using CESelectionListBuilder;
using CESelectionListModel;

namespace CEActExtraction.Settings.ExtractionTypes;

[Serializable]
public class OnnxClassifierLocator : FormatLocator, IClassificationLocator
{
    /// <summary>
    /// Not serialized, so it is null after construction or deserialization; ExecuteCore and
    /// ExecuteClassification create it on first use.
    /// </summary>
    [NonSerialized] private object? executionLock = null;
    public override LocatorTypes LocatorType => LocatorTypes.OnnxClassifier;
    public string ModelFolder { get; set; }
    public string ActiveModel { get; set; } = "active";
    public Guid LocatorPageIgnoreId { get; set; } = Guid.Empty;
    public string? GoldenSetPath { get; set; } = null;
    /// <summary>
    /// Looked up in the global locator collection on every access, so it reflects whatever item
    /// currently has that id.
    /// </summary>
    public ILocator? LocatorPageIgnore => LocatorsCollection.GetItem(LocatorPageIgnoreId);
    /// <summary>
    /// Snapshot taken by StoreItems so the exclusion locator travels with this one during copy and
    /// paste; TextProfile and ReadText use it before any other lookup.
    /// </summary>
    private ILocator? StoredPageIgnore { get; set; } = null;
    public string ResolvedModelFolder => ProjectsCollection.ParseRelativePath(ModelFolder, ProjectId);
    /// <summary>
    /// Builds a fingerprint of everything that shapes the classifier's input text. The OCR and
    /// region settings come in through a selection-list locator's text profile, and the exclusion
    /// locator comes in as its full XML if it is a BaseLocator, otherwise as its id only.
    /// ExecuteCore compares this value before and after a fusion run to detect a settings change
    /// during the run.
    /// </summary>
    public string TextProfile(bool ignorePageRestrictions = false, IDocumentProcess? process = null)
    {
        var selectionListLocator = new SelectionListModelLocator
        {
            Region = Region,
            OcrSettingsId = OcrSettingsId,
            LocatorOcrType = LocatorOcrType,
            UseFirstAvailableOcrResult = UseFirstAvailableOcrResult
        };
        // Same lookup order as ReadText: the stored copy, then the process's stored locators, then
        // the global collection.
        var pageIgnoreLocator = StoredPageIgnore ?? (process?.StoredLocators?.FirstOrDefault(l => l.Id == LocatorPageIgnoreId)) ?? LocatorPageIgnore;
        var pageIgnoreProfile = pageIgnoreLocator is BaseLocator baseLocator
            ? baseLocator.SaveToXml(new XmlDocument()).OuterXml
            : LocatorPageIgnoreId.ToString();
        return "octobox-bert-text-v1:" + ModelJson.Hash(selectionListLocator.TextProfile(ignorePageRestrictions) + "\n" + pageIgnoreProfile);
    }

    /// <summary>
    /// Eleven output fields with stable ids; they are rebuilt after loading from XML.
    /// </summary>
    public List<ILocatorField> Fields { get; set; } = CreateFields();
    /// <summary>
    /// Holds only the latest run's results; ExecuteCore clears it at the start of each run.
    /// </summary>
    public List<IClassLocatorResult> Results { get; set; } = [];

    /// <summary>
    /// By default the classifier reads the first two pages from existing OCR.
    /// </summary>
    public OnnxClassifierLocator()
    {
        Region = new Region { SearchablePages = "1-2" };
        LocatorOcrType = LocatorOcrTypes.OcrExisting;
        UseFirstAvailableOcrResult = true;
    }

    /// <summary>
    /// Reads every page first, so that excluded pages are removed and the rest renumbered before
    /// the configured page range is applied. The result is one whitespace-normalized line with a
    /// marker before each page.
    /// </summary>
    public string ReadText(WorkflowDocument document, IProgress<ProgressMessage> progress,
                           CancellationToken ct, int processId = 0,
                           IDocumentProcess? docProcess = null,
                           IReadOnlyList<string>? targetText = null,
                           bool ignorePageRestrictions = false)
    {
        ct.ThrowIfCancellationRequested();
        var reader = new SelectionListLocator
        {
            OcrSettingsId = OcrSettingsId,
            LocatorOcrType = LocatorOcrType,
            UseFirstAvailableOcrResult = UseFirstAvailableOcrResult,
            Region = new Region { SearchablePages = "1-N" }
        };
        var pages = reader.ReadModelPages(document, targetText, processId, progress, ct, docProcess, true);
        var pageIgnoreLocator = StoredPageIgnore ?? (docProcess?.StoredLocators?.FirstOrDefault(l => l.Id == LocatorPageIgnoreId)) ?? LocatorPageIgnore;
        // Rejects an exclusion id that does not resolve, one that points to this locator and one
        // that points to another classifier, since each of these could recurse back into
        // classification.
        if (LocatorPageIgnoreId != Guid.Empty && (pageIgnoreLocator is null || pageIgnoreLocator.Id == Id || pageIgnoreLocator is IClassificationLocator))
            throw new InvalidOperationException("The page exclusion locator is missing or recursive.");
        // The exclusion locator runs across all pages. Its zero-based PageIndex values become
        // one-based page numbers, and any page that was not read is ignored.
        var excluded = (pageIgnoreLocator?.Execute(null, [document], processId, progress, ct, ignorePageRestrictions: true, docProcess: docProcess)?
            .Select(a => a.PageIndex + 1).Where(pages.ContainsKey).ToHashSet()) ?? [];
        var preprocessedPages = pages.OrderBy(p => p.Key).Where(p => !excluded.Contains(p.Key)).ToList();
        // The page count is the highest page number minus the excluded count, which matches the
        // renumbered indices. Ignoring restrictions selects every page with step 1, and a step
        // below 1 is raised to 1.
        var configuredPages = ProcessPagesGenerator.GenerateProcessPages(
            ignorePageRestrictions ? "1-N" : Region.SearchablePages,
            pages.Keys.DefaultIfEmpty(0).Max() - excluded.Count,
            ignorePageRestrictions ? 1 : Math.Max(1, Region.Step)
        ).ToHashSet();
        var text = new StringBuilder();
        foreach (var page in preprocessedPages)
        {
            ct.ThrowIfCancellationRequested();
            // Renumbers past excluded pages: with pages 1-5 read and page 2 excluded, pages 3, 4
            // and 5 become 2, 3 and 4, so a range of "1-2" keeps original pages 1 and 3.
            var preprocessedIndex = page.Key - excluded.Count(p => p < page.Key);
            // Blank pages are skipped and get no marker.
            if (!configuredPages.Contains(preprocessedIndex) || string.IsNullOrWhiteSpace(page.Value)) continue;
            // The marker is four digits wide, so renumbered page 3 becomes "[PAGE0003] ".
            text.Append($"[PAGE{preprocessedIndex:D4}] ").Append(page.Value.Trim()).AppendLine();
        }
        // Flattens the text to one line: lines are trimmed, one-character lines are dropped, runs
        // of whitespace collapse to a single space and the lines are joined with spaces.
        return string.Join(" ",
            text.ToString().Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim()).Where(line => line.Length > 1)
            .Select(line => Regex.Replace(line, "\\s+", " "))).Trim();
    }

    /// <summary>
    /// Always returns null; callers read the output from Results or from each document's media
    /// classifier results.
    /// </summary>
    public override List<IAlternative>? Execute(List<string>? targetText, List<WorkflowDocument>? docs,
        int processId, IProgress<ProgressMessage>? progress, CancellationToken ct,
        bool ignorePageRestrictions = false, string fileCriteria = ResultFiltersHelper.FileCriteria,
        IDocumentProcess? docProcess = null, bool stopOnFirst = false)
        => ExecuteCore(targetText, docs, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, null);

    /// <summary>
    /// Performs the same run as Execute, and also returns the raw per-document predictions with the
    /// model and text identity they came from; with captureTrainingHistory set, the model folder's
    /// training state file is read as well.
    /// </summary>
    public OnnxClassifierVotes ExecuteForFusion(List<string>? targetText, List<WorkflowDocument>? docs,
        int processId, IProgress<ProgressMessage>? progress, CancellationToken ct,
        bool ignorePageRestrictions = false, string fileCriteria = ResultFiltersHelper.FileCriteria,
        IDocumentProcess? docProcess = null, bool captureTrainingHistory = false)
    {
        var votes = new OnnxClassifierVotes { CaptureTrainingHistory = captureTrainingHistory };
        ExecuteCore(targetText, docs, processId, progress, ct,
            ignorePageRestrictions, fileCriteria, docProcess, votes);
        return votes;
    }

    private List<IAlternative>? ExecuteCore(List<string>? targetText, List<WorkflowDocument>? docs,
        int processId, IProgress<ProgressMessage>? progress, CancellationToken ct,
        bool ignorePageRestrictions, string fileCriteria, IDocumentProcess? docProcess,
        OnnxClassifierVotes? votes)
    {
        // Creates the lock object exactly once even when threads race, because only the first
        // CompareExchange from null succeeds.
        Interlocked.CompareExchange(ref executionLock, new object(), null);
        lock (executionLock!)
        {
        Results = [];
        // Target text supplied without documents is classified through a placeholder document.
        if (docs is null && targetText is { Count: > 0 })
            docs = [new WorkflowDocument("text.txt", "text.txt")];
        if (docs is null || docs.Count == 0)
            return null;
        BertModelSnapshot.PreloadNative();
        // The snapshot is disposed when the run ends.
        using var model = new BertModelSnapshot(ResolvedModelFolder, ActiveModel, progress, processId);
        if (votes is not null)
        {
            votes.ModelIdentity = model.ContentIdentity;
            votes.TextProfile = TextProfile(ignorePageRestrictions, docProcess);
            votes.Labels = ClassLocatorModelContractInspector.InspectActiveModelFolder(model.Folder).Labels.ToArray();
            votes.ActiveLabels = model.ActiveLabels;
            votes.ModelFolder = model.Folder;
            if (votes.CaptureTrainingHistory)
            {
                var statePath = Path.Combine(model.Folder, ".training-state.json");
                votes.TrainingStateJson = File.Exists(statePath) ? File.ReadAllText(statePath) : null;
            }
        }
        // Documents without an original file name bypass the file filter.
        var filter = new Regex(fileCriteria, RegexOptions.IgnoreCase);
        foreach (var chunk in docs.Where(d => d != null &&
            (string.IsNullOrEmpty(d.OriginalFileName) || filter.IsMatch(d.OriginalFileName))).Chunk(32))
        {
            var batch = new List<(WorkflowDocument Document, string Text)>();
            foreach (var document in chunk)
            {
                ct.ThrowIfCancellationRequested();
                // Results are stored on Media[0], so any document that does not have exactly one
                // media file throws.
                if (document.Media.Count != 1) throw new InvalidOperationException("Classifier locator requires one media file per document.");
                // Clears this locator's earlier result before any skip, so a ".none" file or a
                // document without text keeps no stale classification.
                document.Media[0].ClassifierResults?.RemoveAll(r => r.LocatorId == Id);
                if (Path.GetExtension(document.StoredFullName).Equals(".none", StringComparison.OrdinalIgnoreCase)) continue;
                var text = ReadText(document, progress!, ct, processId, docProcess, targetText, ignorePageRestrictions);
                if (string.IsNullOrWhiteSpace(text))
                    progress?.Report(new ProgressMessage($"Classifier '{Name}': no text for '{Path.GetFileName(document.StoredFullName)}'.", processId, ProgressTypes.Info));
                else batch.Add((document, text));
            }
            if (batch.Count == 0) continue;
            // Predictions come back in batch order, so predictions[index] belongs to batch[index].
            var predictions = model.PredictBatch(batch.Select(p => p.Text).ToArray(), progress, processId);
            ct.ThrowIfCancellationRequested();
            for (var index = 0; index < batch.Count; index++)
            {
                var document = batch[index].Document;
                if (votes is not null)
                {
                    votes.Predictions.Add(document, predictions[index].ToArray());
                    votes.TextHashes.Add(document, ModelJson.Hash(batch[index].Text));
                }
                // When FromPredictions yields null, the document ends up with no result from this
                // locator.
                var result = OnnxClassifierResult.FromPredictions(document, predictions[index]);
                if (result is not null) Results.Add(result);
                document.Media[0].ClassifierResults ??= [];
                document.Media[0].ClassifierResults!.RemoveAll(r => r.LocatorId == Id);
                // Confidence is stored as a fraction, so 87 percent becomes 0.87.
                if (result is not null)
                    document.Media[0].ClassifierResults!.Add(new ClassifierResult
                    { LocatorId = Id, MediaFileName = document.Media[0].FileName,
                      DocumentType = result.Type, Confidence = result.ConfidencePercent / 100.0 });
            }
        }
        // Rechecks the model identity and text profile captured at the start, so fusion votes
        // never mix results from a changed model or changed text settings.
        if (votes is not null && (votes.ModelIdentity != model.ContentIdentity ||
            votes.TextProfile != TextProfile(ignorePageRestrictions, docProcess)))
            throw new IOException("Classifier model or text settings changed during combined inference.");
        return null;
        }
    }

    public IClassLocatorResult? ExecuteClassification(WorkflowDocument document, int processId,
        IProgress<ProgressMessage>? progress, CancellationToken ct, IDocumentProcess process)
    {
        Interlocked.CompareExchange(ref executionLock, new object(), null);
        lock (executionLock!)
        {
        // The lock is re-entrant, so Execute can take it again. Holding it here stops another run
        // from resetting Results before the first result is read.
        Execute(null, [document], processId, progress, ct, docProcess: process);
        return Results.FirstOrDefault();
        }
    }

    /// <summary>
    /// Reads the text with the configured page range and adds it to the model's workspace under
    /// label, passing along this locator's current prediction for the document if there is one.
    /// </summary>
    public string ExportTraining(WorkflowDocument document, string label,
        IProgress<ProgressMessage>? progress, CancellationToken ct, int processId = 0, IDocumentProcess? docProcess = null)
    {
        var text = ReadText(document, progress!, ct, processId, docProcess);
        var result = document.Media[0].ClassifierResults?.FirstOrDefault(r => r.LocatorId == Id);
        return BuilderWorkspace.ImportText(ResolvedModelFolder, label, text, result?.DocumentType, result?.Confidence);
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        var element = base.SaveToXml(xml);
        // Writes four settings as child elements; a null GoldenSetPath is saved as empty text.
        foreach (var (name, value) in new (string Name, string Value)[]
        {
            (nameof(ModelFolder), ModelFolder), (nameof(ActiveModel), ActiveModel),
            (nameof(LocatorPageIgnoreId), LocatorPageIgnoreId.ToString()),
            (nameof(GoldenSetPath), GoldenSetPath ?? string.Empty)
        })
        {
            var child = xml.CreateElement(name); child.InnerText = value ?? string.Empty; element.AppendChild(child);
        }
        return element;
    }

    public override ISettingsObject LoadFromXml(XmlNode? node, bool optional)
    {
        base.LoadFromXml(node, optional);
        ModelFolder = SettingsLoader.LoadString(node, nameof(ModelFolder), true);
        ActiveModel = SettingsLoader.LoadString(node, nameof(ActiveModel), true);
        // A blank or missing value falls back to "active", the same as the property default.
        if (string.IsNullOrWhiteSpace(ActiveModel)) ActiveModel = "active";
        LocatorPageIgnoreId = SettingsLoader.LoadGuid(node, nameof(LocatorPageIgnoreId), true);
        GoldenSetPath = SettingsLoader.LoadString(node, nameof(GoldenSetPath), true);
        // Fields and Results are rebuilt rather than loaded.
        Fields = CreateFields();
        Results = [];
        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var results = base.Validate();
        // Any failure while resolving or inspecting the active model folder becomes a validation
        // message instead of an exception.
        try { ClassLocatorModelContractInspector.InspectActiveModelFolder(ClassBuilderModelLayout.ResolveActiveModelFolder(ResolvedModelFolder, ActiveModel)); }
        catch (Exception ex) { results.Add(new ValidateResult("Classifier: " + ex.Message)); }
        if (LocatorPageIgnoreId != Guid.Empty && (LocatorPageIgnore is null || LocatorPageIgnore is IClassificationLocator))
            results.Add(new ValidateResult("Select a valid non-classifier page exclusion locator."));
        return results;
    }

    /// <summary>
    /// An empty id never counts as a reference to the exclusion locator.
    /// </summary>
    public override bool HasLocatorId(Guid id) => base.HasLocatorId(id) || id != Guid.Empty && LocatorPageIgnoreId == id;
    public override void ReplaceLocatorId(Guid oldId, Guid newId)
    {
        base.ReplaceLocatorId(oldId, newId);
        if (oldId != Guid.Empty && LocatorPageIgnoreId == oldId) LocatorPageIgnoreId = newId;
    }

    public override void StoreItems()
    {
        base.StoreItems();
        // Captures the exclusion locator and its own stored items so that a copy carries them.
        StoredPageIgnore = LocatorPageIgnore;
        StoredPageIgnore?.StoreItems();
    }

    public override void UnStoreItems()
    {
        base.UnStoreItems();
        StoredPageIgnore?.UnStoreItems();
        StoredPageIgnore = null;
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
        base.UpdateFromStored(logic);
        if (StoredPageIgnore is not BaseLocator pageIgnore)
            return;
        if (logic == RulePasteLogic.Overwrite)
            LocatorsCollection.ReplaceItemGlobal(pageIgnore);
        else
            LocatorsCollection.AddItemGlobal(pageIgnore, logic == RulePasteLogic.NewNumberedName);
        // After pasting, the exclusion id is pointed at the pasted locator, whose id may have
        // changed under NewNumberedName.
        LocatorPageIgnoreId = pageIgnore.Id;
        // The pasted locator then restores its own stored items with the same paste logic.
        pageIgnore.UpdateFromStored(logic);
    }

    /// <summary>
    /// The first two fields have fixed ids. The rest derive their ids from the index, so index 4
    /// ends in 000000000004, and the ids stay the same across instances.
    /// </summary>
    private static List<ILocatorField> CreateFields() =>
        new[] {
            "Type", "Confidence", "IsConfident", "DecisionScore", "Threshold", "ThresholdKind",
            "SuggestedType", "SuggestedType2", "SuggestedType3", "SuggestedConfidence2", "SuggestedConfidence3"
        }.Select((name, i) => new ClassLocatorField
        {
            Name = name,
            Id = i == 0 ? new Guid("936FA57E-2DEC-4E16-81A3-89FB40C71BC0") :
                 i == 1 ? new Guid("85A177F8-B14E-4133-AAC9-3F67FDA4CF62") : new Guid($"18d53c15-94af-4ec3-ab40-{i:D12}")
        }).ToList<ILocatorField>();
}
