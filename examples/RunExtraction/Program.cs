/*
 * Loads and validates a project, builds a batch from the remaining arguments, runs the extraction
 * and prints batch-level results, then each document's results and classifications. The exit code
 * tells where it stopped: 1 for usage, 2 for settings that fail to load or validate with an error,
 * 3 for a failed extraction, 0 when done.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;

// Loads a project's settings, makes a batch of the files given, runs the extraction activity and
// prints what it found. Progress goes to stderr.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: RunExtraction <settings.xml> [--ignore-error-documents] [--per-document] [--subject TEXT] [--body FILE] [--body-html FILE] [--import Name=Value]... <file>...");
    return 1;
}

CEActExtraction.Settings.ExtractionSettings profile;
try
{
    profile = ExtractionHost.LoadProject(args[0]);
}
catch (Exception ex)
{
    Console.Error.WriteLine("Settings could not be loaded: " + ex.Message);
    return 2;
}
var problems = ExtractionHost.Validate(profile);
foreach (var problem in problems)
    Console.Error.WriteLine(problem);
// Every problem is printed, but only Error-weight problems stop the run; warnings pass.
if (problems.Any(p => p.Weight == ValidateResult.Weights.Error))
    return 2;

BatchProcess batch;
try
{
    // The flags stay in this list; FromArgs keeps only arguments not starting with "--" as files,
    // and --per-document is read here instead.
    batch = BatchProcess.FromArgs(args.Skip(1).ToList());
    ExtractionHost.Run(profile, batch, new ProgressMessage.ConsoleProgress<ProgressMessage>(m => Console.Error.WriteLine(m)), args.Contains("--per-document"));
}
catch (Exception ex)
{
    Console.Error.WriteLine("Extraction failed: " + ex.Message);
    return 3;
}

void Print(IExtractionResult result)
{
    var training = (result as CEActExtraction.Settings.ExtractionResult)?.TrainingState == TrainingStates.Validation ? " [to train: validation]" : "";
    Console.WriteLine($"  {result.ExtractionField.Name} = {result.Value}{training}");
    // An alternative with an empty value but a line, such as a fixed zone's box, prints its box as
    // page fractions instead.
    foreach (var alt in result.Alternatives.Where(a => !string.IsNullOrEmpty(a.Value) || a.Line != null))
        Console.WriteLine($"    - {alt.Value} (confidence {alt.Confidence}, page {alt.PageIndex + 1})"
            + (string.IsNullOrEmpty(alt.Value) ? $" box left {alt.Line.Left:0.###} top {alt.Line.Top:0.###} width {alt.Line.Width:0.###} height {alt.Line.Height:0.###}" : ""));
}

Console.WriteLine("Batch");
batch.ExtractionResults.Results.ForEach(Print);
foreach (var doc in batch.AllExportDocuments)
{
    Console.WriteLine(doc.OriginalFileName + (doc.DocumentState.State == DocumentState.DocumentStates.error ? " [error: " + doc.DocumentState.Note + "]" : ""));
    doc.ExtractionResults.Results.ForEach(Print);
    // ClassifierResults may be null, which is treated as no classification.
    foreach (var classified in doc.Media.SelectMany(m => m.ClassifierResults ?? new List<ClassifierResult>()))
        Console.WriteLine($"  classified as {classified.DocumentType} (confidence {classified.Confidence:0.####})");
}
return 0;
