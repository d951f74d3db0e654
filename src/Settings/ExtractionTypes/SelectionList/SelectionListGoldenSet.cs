/*
 * Loads a semicolon-separated golden-set CSV of expected selection-list outcomes, validates every
 * row against a process catalog, and looks up the expected row for a document. LoadCore parses the
 * text with Parse, picks a column schema, checks each record, and gathers every problem before
 * throwing a single exception, so a new set only exists when the whole file passes. Find uses the
 * path and file-name indexes built in the constructor. SelectionListEvaluationRow then compares
 * one golden row with a locator result, field by field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace CEActExtraction.Settings.ExtractionTypes.SelectionList {
public sealed class SelectionListGoldenSet {
    /// <summary>
    /// Keyed by normalized RelativePath, ignoring case. Rows without a path are left out, so these
    /// rows can only be found by file name.
    /// </summary>
    private readonly Dictionary<string, SelectionListGoldenRow> _byPath;
    /// <summary>
    /// All rows sharing a file name, ignoring case. Find uses a group only when it holds exactly
    /// one row.
    /// </summary>
    private readonly Dictionary<string, List<SelectionListGoldenRow>> _byFileName;

    /// <summary>
    /// Only LoadCore calls this, after it has rejected repeated non-empty normalized paths, so the
    /// ToDictionary on paths cannot meet a duplicate key.
    /// </summary>
    private SelectionListGoldenSet(List<SelectionListGoldenRow> rows,Dictionary<int,int> duplicateRows) {
        Rows=rows;
        DuplicateRows=duplicateRows;
        _byPath=rows.Where(row=>!string.IsNullOrWhiteSpace(row.RelativePath))
            .ToDictionary(row=>NormalizePath(row.RelativePath), StringComparer.OrdinalIgnoreCase);
        _byFileName=rows.GroupBy(row=>row.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group=>group.Key, group=>group.ToList(), StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<SelectionListGoldenRow> Rows { get; }
    /// <summary>
    /// Maps the record number of a dropped duplicate row to the record number of the first row with
    /// the same content. It is filled only for the named-column schema.
    /// </summary>
    public IReadOnlyDictionary<int,int> DuplicateRows { get; }
    /// <summary>
    /// True when the first parsed record has a trimmed "Bestand" header, ignoring case. An empty
    /// file gives false.
    /// </summary>
    public static bool UsesNamedLabels(string path) { var first=Parse(File.ReadAllText(path,System.Text.Encoding.UTF8)).FirstOrDefault(); return first is not null && first.Any(h=>string.Equals(h.Trim(),"Bestand",StringComparison.OrdinalIgnoreCase)); }
    public static SelectionListGoldenSet Load(string path,SelectionListCatalog catalog)=>LoadCore(path,catalog,false);
    /// <summary>
    /// The only entry point that passes allowNamed, which enables the named-column schema, the
    /// stricter Ignore and field-count checks, and key canonicalization.
    /// </summary>
    public static SelectionListGoldenSet LoadForModel(string path,SelectionListCatalog catalog)=>LoadCore(path,catalog,false,true);

    /// <summary>
    /// Builds a catalog from bare labels, without subprocesses or valuation rules, and sets
    /// classifierOnly so that the checks needing those parts are skipped.
    /// </summary>
    public static SelectionListGoldenSet LoadForClassifier(string path, IReadOnlyList<string> labels) =>
        LoadCore(path,
            new SelectionListCatalog { Processes=labels.Select(label=>new SelectionListProcess{ProcessKey=label}).ToList() },
            classifierOnly:true);

    private static SelectionListGoldenSet LoadCore(string path,SelectionListCatalog catalog,bool classifierOnly,bool allowNamed=false) {
        if(!File.Exists(path)) throw new FileNotFoundException("Selection list golden set was not found.",path);
        var records=Parse(File.ReadAllText(path,System.Text.Encoding.UTF8));
        if(records.Count==0) throw new InvalidDataException("Golden set CSV is empty.");
        // Headers are trimmed before the duplicate test, so "FileName" and " filename " count as
        // the same column.
        if(records[0].Any(string.IsNullOrWhiteSpace) || records[0].Select(h=>h.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=records[0].Count)
            throw new InvalidDataException("Golden set CSV has empty or duplicate column names.");
        var headers=records[0].Select((value,index)=>(value:value.Trim(),index)).ToDictionary(item=>item.value, item=>item.index, StringComparer.OrdinalIgnoreCase);
        bool namedSchema=allowNamed && headers.ContainsKey("Bestand");
        string[] required=namedSchema?new[] {"Bestand","Selectielijst","Hoofdproces","Werkproces"}:new[] {"FileName","ExpectedProcessKey"};
        foreach(string h in required) if(!headers.ContainsKey(h)) throw new InvalidDataException($"Golden set CSV is missing required column '{h}'.");
        var processKeys=catalog.Processes.Select(process=>process.ProcessKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var valuationRuleIds=catalog.Processes.SelectMany(process=>process.ValuationRules).Select(rule=>rule.RuleId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows=new List<SelectionListGoldenRow>();
        var errors=new List<string>();
        var recordsByContent=new Dictionary<string,int>(StringComparer.Ordinal);
        var duplicateRows=new Dictionary<int,int>();
        for(int i=1;i<records.Count;i++) {
            var record=records[i];
            // Returns an empty string for an absent column or a record shorter than the header, so
            // optional columns never throw.
            string cell(string header){ int idx; return !headers.TryGetValue(header,out idx)||idx>=record.Count?string.Empty:record[idx].Trim(); }
            // A blank line parses to a single empty cell and is skipped here.
            if(record.All(string.IsNullOrWhiteSpace)) continue;
            // One-based record number with the header as 1. A quoted field holding line breaks can
            // make it differ from the physical line.
            int line=i+1;
            string fileName=cell(namedSchema?"Bestand":"FileName");
            string? expected=cell("ExpectedProcessKey");
            // Only a value that parses as true sets Ignore. Text such as "yes" leaves it false,
            // and under allowNamed it is also reported.
            bool ignored=bool.TryParse(cell("Ignore"),out var ignoreValue)&&ignoreValue;
            if(allowNamed&&cell("Ignore").Length>0&&!bool.TryParse(cell("Ignore"),out _)) errors.Add($"Line {line}: Ignore must be true or false.");
            if(allowNamed&&record.Count>records[0].Count) errors.Add($"Line {line}: more fields than CSV headers.");
            SelectionListProcess? namedParent=null;
            SelectionListSubprocess? namedSubprocess=null;
            // The named labels decide the process. A filled ExpectedProcessKey column must agree
            // with them, and is then replaced by the resolved key. Resolver failures become row
            // errors, so all other rows are still checked.
            if(namedSchema&&!ignored){try{namedParent=SelectionListNamedLabels.ResolveMainProcess(catalog,cell("Selectielijst"),cell("Hoofdproces"),line);if(!string.IsNullOrWhiteSpace(expected)&&!string.Equals(expected,namedParent.ProcessKey,StringComparison.OrdinalIgnoreCase))errors.Add($"Line {line}: ExpectedProcessKey conflicts with Selectielijst/Hoofdproces.");expected=namedParent.ProcessKey;namedSubprocess=SelectionListNamedLabels.ResolveWorkProcess(namedParent,cell("Werkproces"),line);}catch(InvalidDataException ex){errors.Add(ex.Message);}}
            if(!ignored&&string.IsNullOrWhiteSpace(fileName)) errors.Add($"Line {line}: FileName is required.");
            if(!namedSchema&&!ignored&&string.IsNullOrWhiteSpace(expected)) errors.Add($"Line {line}: ExpectedProcessKey is required.");
            // The unmatched sentinel skips the catalog check. A classifier set with an empty label
            // list accepts any key.
            if(!string.IsNullOrWhiteSpace(expected)&&expected!="__SELECTIONLIST_UNMATCHED__"&&(!classifierOnly||processKeys.Count>0)&&!processKeys.Contains(expected))
                errors.Add($"Line {line}: unknown ExpectedProcessKey '{expected}'.");
            string valuationRuleId=cell("ExpectedValuationRuleId");
            if(!classifierOnly&&!string.IsNullOrWhiteSpace(valuationRuleId)&&!valuationRuleIds.Contains(valuationRuleId)) errors.Add($"Line {line}: unknown ExpectedValuationRuleId '{valuationRuleId}'.");
            // Splits on '|', trims, and removes case-insensitive repeats: "A| a |B" becomes
            // ["A","B"].
            var subprocessKeys=cell("ExpectedSubprocessKeys").Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if(namedSubprocess!=null&&subprocessKeys.Length>0&&(subprocessKeys.Length!=1||!string.Equals(subprocessKeys[0],namedSubprocess.SubprocessKey,StringComparison.OrdinalIgnoreCase))) errors.Add($"Line {line}: ExpectedSubprocessKeys conflicts with Werkproces.");
            // The resolved work process replaces any keys listed in the column, which were checked
            // for agreement just above.
            if(namedSubprocess!=null) subprocessKeys=new[] {namedSubprocess.SubprocessKey};
            if(allowNamed&&subprocessKeys.Length>1) errors.Add($"Line {line}: the model locator expects at most one work process per document.");
            // Subprocess keys of the expected process, or an empty set when the process is
            // unknown, so every listed key is then reported.
            var subprocesses=(catalog.Processes.FirstOrDefault(process=>string.Equals(process.ProcessKey,expected,StringComparison.OrdinalIgnoreCase))?.Subprocesses.Select(subprocess=>subprocess.SubprocessKey).ToHashSet(StringComparer.OrdinalIgnoreCase))??new HashSet<string>();
            foreach(string key in subprocessKeys) if(!classifierOnly&&!subprocesses.Contains(key)) errors.Add($"Line {line}: unknown ExpectedSubprocessKey '{key}' within process '{expected}'.");
            // Rewrites the process and subprocess keys to the catalog's spelling, so a file entry
            // "proc-a" is stored as the catalog's "PROC-A". Keys not found are kept as written.
            if(allowNamed) {
                var canonicalParent=catalog.Processes.FirstOrDefault(p=>string.Equals(p.ProcessKey,expected,StringComparison.OrdinalIgnoreCase));
                expected=canonicalParent?.ProcessKey??expected;
                subprocessKeys=subprocessKeys.Select(key=>canonicalParent?.Subprocesses.FirstOrDefault(s=>string.Equals(s.SubprocessKey,key,StringComparison.OrdinalIgnoreCase))?.SubprocessKey??key).ToArray();
            }
            SelectionListDecisionStatus? status=null;
            string? statusText=cell("ExpectedDecisionStatus");
            if(!string.IsNullOrWhiteSpace(statusText)) { if(Enum.TryParse<SelectionListDecisionStatus>(statusText,true,out var parsed)) status=parsed; else errors.Add($"Line {line}: invalid ExpectedDecisionStatus '{statusText}'."); }
            var goldenRow = new SelectionListGoldenRow
            {
                LineNumber=line,FileName=fileName,RelativePath=cell("RelativePath"),ExpectedProcessKey=expected,
                ExpectedSelectionList=namedParent?.SelectionListTitle,ExpectedMainProcess=namedParent?.Official.Title,
                ExpectedWorkProcess=namedSubprocess?.Name,ExpectedWorkProcessKey=namedSubprocess?.SubprocessKey??(allowNamed&&subprocessKeys.Length==1?subprocessKeys[0]:null),
                ExpectedWorkProcessId=namedSubprocess?.SourceRecordId,ExpectedValuationRuleId=valuationRuleId,
                ExpectedSubprocessKeys=subprocessKeys,ExpectedDecisionStatus=status,Ignore=ignored,Comment=cell("Comment"),GroupId=cell("GroupId")
            };
            // Gives each column a comparison value for duplicate detection. Paths and labels are
            // normalized and upper-cased, parsed columns use their parsed values, and any other
            // column uses its trimmed cell as is.
            string columnKey(string header)=>header.Trim().ToUpperInvariant() switch {
                "BESTAND" or "RELATIVEPATH"=>NormalizePath(cell(header)).ToUpperInvariant(),
                "SELECTIELIJST" or "HOOFDPROCES" or "WERKPROCES"=>SelectionListNamedLabels.Normalize(cell(header)).ToUpperInvariant(),
                "EXPECTEDPROCESSKEY"=>(goldenRow.ExpectedProcessKey??"").ToUpperInvariant(),
                "EXPECTEDSUBPROCESSKEYS"=>string.Join("|",goldenRow.ExpectedSubprocessKeys).ToUpperInvariant(),
                "EXPECTEDDECISIONSTATUS"=>goldenRow.ExpectedDecisionStatus?.ToString() ?? "",
                "IGNORE"=>goldenRow.Ignore.ToString(),_=>cell(header)};
            if(namedSchema) {
                // Serializing the per-column values as a JSON array gives one string key, and the
                // escaping keeps a value containing a separator from colliding with two values.
                string contentKey=JsonSerializer.Serialize(records[0].Select(header=>columnKey(header.Trim())));
                // A row with the same content as an earlier one is dropped without error and
                // recorded in duplicateRows.
                if(recordsByContent.TryGetValue(contentKey,out int first)) { duplicateRows.Add(line,first); continue; }
                recordsByContent.Add(contentKey,line);
            }
            rows.Add(goldenRow);
        }
        foreach(var pathGroup in rows.GroupBy(row=>NormalizePath(row.RelativePath),StringComparer.OrdinalIgnoreCase)) {
            if(!string.IsNullOrWhiteSpace(pathGroup.Key)&&pathGroup.Count()>1) errors.Add($"RelativePath '{pathGroup.Key}' occurs more than once (lines {string.Join(", ",pathGroup.Select(row=>row.LineNumber))}).");
        }
        foreach(var group in rows.GroupBy(row=>row.FileName,StringComparer.OrdinalIgnoreCase)) {
            // Repeated file names are allowed only when every row in the group has a RelativePath,
            // because Find cannot choose between them by name.
            if(group.Count()>1 && group.Any(row=>string.IsNullOrWhiteSpace(row.RelativePath))) errors.Add(namedSchema
                ? $"FileName '{group.Key}' is ambiguous: different labels, metadata or document paths (lines {string.Join(", ",group.Select(row=>row.LineNumber))}). For one document, correct the conflicting rows. For different documents, provide a unique RelativePath on every row."
                : $"FileName '{group.Key}' is ambiguous; every duplicate row must have RelativePath (lines {string.Join(", ",group.Select(row=>row.LineNumber))}).");
        }
        // All collected errors are reported together, one per line, each prefixed with "- ".
        if(errors.Count>0) throw new InvalidDataException("Golden set CSV is invalid:"+Environment.NewLine+string.Join(Environment.NewLine,errors.Select(error=>"- "+error)));
        return new SelectionListGoldenSet(rows,duplicateRows);
    }

    public SelectionListGoldenRow? Find(string fileName,string? relativePath=null) {
        // The path is tried first. A path that is not in the index falls back to the file name.
        if(!string.IsNullOrWhiteSpace(relativePath)&&_byPath.TryGetValue(NormalizePath(relativePath),out var exact))return exact;
        return _byFileName.TryGetValue(fileName??string.Empty,out var matches)&&matches.Count==1?matches[0]:null;
    }
    /// <summary>
    /// Converts backslashes to slashes, trims, then drops leading slashes: "\docs\a.pdf " becomes
    /// "docs/a.pdf". Null becomes empty.
    /// </summary>
    private static string NormalizePath(string value)=>(value??string.Empty).Replace('\\','/').Trim().TrimStart('/');

    /// <summary>
    /// Splits text into records on LF, CR or CRLF and into cells on ';'. A quote opens quoting only
    /// at the start of a cell, and a doubled quote inside quoting yields one quote. Text after a
    /// closing quote is appended to the same cell.
    /// </summary>
    internal static List<List<string>> Parse(string value) {
        var result=new List<List<string>>();var current=new List<string>();var cell=new System.Text.StringBuilder();bool quoted=false;
        for(int i=0;i<value.Length;i++) {
            char c=value[i];
            if(quoted) {
                if(c=='"'&&i+1<value.Length&&value[i+1]=='"'){cell.Append('"');i++;}
                else if(c=='"') quoted=false; else cell.Append(c);
            } else if(c=='"'&&cell.Length==0) quoted=true;
            else if(c==';') { current.Add(cell.ToString());cell.Clear(); }
            else if(c is '\n' or '\r') { if(c=='\r'&&i+1<value.Length&&value[i+1]=='\n')i++; current.Add(cell.ToString());cell.Clear();result.Add(current);current=new(); }
            else cell.Append(c);
        }
        if(quoted) throw new InvalidDataException("Golden set CSV ends inside a quoted field.");
        // Keeps a last record that has no trailing line break.
        if(cell.Length>0||current.Count>0){current.Add(cell.ToString());result.Add(current);}
        return result;
    }
}

public sealed class SelectionListEvaluationRow {
    public required SelectionListGoldenRow Golden { get; init; }
    public required SelectionListLocatorResult Actual { get; init; }
    /// <summary>
    /// The unmatched sentinel is correct only when the locator reports Unmatched. Otherwise the
    /// firm ProcessKey is compared, or SuggestedProcessKey when it is null.
    /// </summary>
    public bool ProcessCorrect => string.Equals(Golden.ExpectedProcessKey,"__SELECTIONLIST_UNMATCHED__",StringComparison.OrdinalIgnoreCase)
        ? Actual.DecisionStatus==SelectionListDecisionStatus.Unmatched
        : string.Equals(Golden.ExpectedProcessKey,Actual.ProcessKey??Actual.SuggestedProcessKey,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An empty expected rule counts as correct.
    /// </summary>
    public bool ValuationCorrect => string.IsNullOrWhiteSpace(Golden.ExpectedValuationRuleId)
        || string.Equals(Golden.ExpectedValuationRuleId,Actual.ValuationRuleId,StringComparison.OrdinalIgnoreCase);
    public bool StatusCorrect => Golden.ExpectedDecisionStatus==null || Golden.ExpectedDecisionStatus==Actual.DecisionStatus;
    public bool SubprocessCorrect {
        get {
            if(Golden.ExpectedSubprocessKeys.Count==0) return true;
            // Requires a resolved status and a match on the firm ProcessKey, not the suggested
            // one. Actual keys are split on ';' and compared as a set, so golden ["A","B"] matches
            // "b; a".
            return Actual.SubprocessStatus==SelectionListSubprocessStatus.Resolved
                && string.Equals(Golden.ExpectedProcessKey,Actual.ProcessKey,StringComparison.OrdinalIgnoreCase)
                && new HashSet<string>(Golden.ExpectedSubprocessKeys,StringComparer.OrdinalIgnoreCase)
                    .SetEquals((Actual.SubprocessKeys??string.Empty).Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries));
        }
    }
    /// <summary>
    /// A row is correct only when all four checks pass. Checks whose expected value was left empty
    /// pass on their own.
    /// </summary>
    public bool IsCorrect => ProcessCorrect && ValuationCorrect && StatusCorrect && SubprocessCorrect;
}
}
