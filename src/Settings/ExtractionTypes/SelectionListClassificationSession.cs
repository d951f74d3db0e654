/*
 * Runs the Document_AfterClassify event of a selection-list script for one locator and publishes
 * the validated result. Load resolves the configured class and returns null when no script is
 * configured. The class comes from an in-memory build in advanced designer mode, from the compiled
 * assembly elsewhere in CEManager, or from a loaded assembly matched by ProjectId in other
 * executables. The constructor wires the batch, logging, cancellation and claims into the script.
 * Complete serialises calls under a lock, switches batch.SelectedDocument to the document for the
 * duration of the event, and records each finished document. A per-flow chain of active (project,
 * locator) frames turns nested runs of the same locator into a ScriptException.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes.SelectionList;
using CEScriptObjects;
using CEScripting;
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CEActExtraction.Settings.ExtractionTypes
{
  /// <summary>
  /// Executes the script instance owned by one selection-list locator at most once
  /// per document and blocks recursive execution of the same locator.
  /// </summary>
  public sealed class SelectionListClassificationSession
  {
    private readonly SelectionListScriptBase script;
    private readonly IDocumentProcess batch;
    private readonly CancellationToken ct;
    private readonly string name;
    /// <summary>
    /// Hash of the module version id and the full type name, so it identifies the exact compiled
    /// script class; it is published with every output.
    /// </summary>
    private readonly string fingerprint;
    private readonly Guid projectId;
    private readonly Guid locatorId;
    /// <summary>
    /// AsyncLocal, so each logical call flow sees its own chain of frames, linked innermost-first
    /// through Parent.
    /// </summary>
    private static readonly AsyncLocal<Frame> Active = new();
    internal static void CheckRecursion(Guid project, Guid locator)
    {
      // Walks the whole chain, not just the innermost frame. Example: with (P,L2) inside (P,L1),
      // CheckRecursion(P,L1) throws.
      for (var frame = Active.Value; frame != null; frame = frame.Parent)
      {
        if (frame.ProjectId == project && frame.LocatorId == locator)
          throw new ScriptException("Document_AfterClassify: recursive execution of the same SelectionListModelLocator is not allowed.");
      }
    }
    /// <summary>
    /// Throws before changing any state. Callers must dispose the returned scope to restore the
    /// previous frame.
    /// </summary>
    public static IDisposable Enter(Guid project, Guid locator)
    {
      CheckRecursion(project, locator);
      var previous = Active.Value;
      Active.Value = new Frame(project, locator, previous);
      return new Scope(previous);
    }
    private sealed record Frame(Guid ProjectId, Guid LocatorId, Frame Parent);
    private sealed class Scope : IDisposable
    {
      private Frame previous;
      public Scope(Frame previous) { this.previous = previous; }
      /// <summary>
      /// Restores the frame captured at Enter instead of popping one frame.
      /// </summary>
      public void Dispose() => Active.Value = previous;
    }
    /// <summary>
    /// Documents whose event finished and was published; guarded by gate together with the run
    /// itself.
    /// </summary>
    private readonly HashSet<WorkflowDocument> completed = new();
    private readonly object gate = new();
    /// <summary>
    /// A null progress is tolerated because the log callbacks report through progress?, but a null
    /// script or batch throws.
    /// </summary>
    public SelectionListClassificationSession(SelectionListScriptBase script, IDocumentProcess batch, Guid projectId, Guid locatorId, IProgress<ProgressMessage> progress, int processId, CancellationToken ct, string currentUser = null, Func<SCClaimTypesGeneral, bool> hasGeneralClaim = null)
    { this.script = script ?? throw new ArgumentNullException(nameof(script)); this.batch = batch ?? throw new ArgumentException("Document_AfterClassify requires a document process context.", nameof(batch)); this.projectId = projectId; this.locatorId = locatorId; this.ct = ct; name = script.GetType().Name; fingerprint = global::CESelectionListModel.ModelJson.Hash(script.GetType().Assembly.ManifestModule.ModuleVersionId + "\n" + script.GetType().FullName); script.Batch = new SCProcess(); script.Batch.Initialize(batch); script.CancellationToken = ct; script.SourceApplication = SourceApplications.SelectionList; script.CurrentUser = currentUser; script.HasGeneralClaim = hasGeneralClaim; script.LogMsg = s => progress?.Report(new(s, processId, ProgressTypes.Info)); script.LogInfo = s => progress?.Report(new(s, processId, ProgressTypes.Debug)); }
    internal static SelectionListClassificationSession Load(SelectionListModelLocator locator, IDocumentProcess batch, IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
    {
      // A blank script name means there is no event to run, which callers receive as a null
      // session.
      if (string.IsNullOrWhiteSpace(locator.AfterClassifyScript))
        return null;
      try
      {
        ct.ThrowIfCancellationRequested();
        Assembly assembly;
        if (Global.ExecutingAssembly == ExecutingAssembly.CEManager)
        {
          if (Global.IsDesignerModeAdvanced)
          {
            var build = Scripting.BuildInMemoryAsync(ct).GetAwaiter().GetResult();
            if (build.InMemoryAssembly == null)
            {
              var diagnostics = build.Diagnostic.Where(d => d.Severity == DiagnosticSeverity.Error).ToArray();
              var line = diagnostics.FirstOrDefault()?.Location.GetLineSpan().StartLinePosition.Line + 1 ?? 0;
              throw new ScriptException($"Script {locator.AfterClassifyScript}, event Document_AfterClassify, line {line}: {string.Join(Environment.NewLine, diagnostics.Select(d => d.ToString()))}") { Line = line };
            }
            assembly = Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);
          }
          else
            assembly = Scripting.GetCompilationAssembly(ct).GetAwaiter().GetResult();
        }
        else
          assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Contains(locator.ProjectId.ToString()));
        var type = assembly?.ExportedTypes.FirstOrDefault(t => t.Name.Equals(locator.AfterClassifyScript, StringComparison.OrdinalIgnoreCase));
        // A missing assembly also ends here, because type is then null, and the resulting
        // exception is wrapped by Error.
        if (type == null || type.IsAbstract || !typeof(SelectionListScriptBase).IsAssignableFrom(type))
          throw new InvalidOperationException("No concrete SelectionListScriptBase class exists for the configured script.");
        return new(
          (SelectionListScriptBase)Activator.CreateInstance(type),
          batch,
          locator.ProjectId,
          locator.Id,
          progress,
          processId,
          ct);
      }
      catch (OperationCanceledException) { throw; }
      catch (ScriptException) { throw; }
      catch (Exception ex) { throw Error(locator.AfterClassifyScript, ex); }
    }
    public void Complete(SelectionListModelLocatorResult result, SelectionListCatalog catalog)
    {
      lock (gate)
      {
        ct.ThrowIfCancellationRequested();
        // This check runs before the try, so the repeat error is not wrapped. A document is added
        // only after a successful publish, so a failed run can be retried.
        if (completed.Contains(result.Document)) throw new InvalidOperationException("Document_AfterClassify has already run for this document.");
        var previousBatchDocument = batch.SelectedDocument;
        try
        {
          var scriptCatalog = new SCSelectionListResult(
            SCSelectionListResult.FieldNames.ToDictionary(f => f, result.GetOriginalValue),
            catalog.Processes.Select(p => new SCSelectionListMainProcess(p.ProcessKey, p.Code, p.Official.Title, p.SelectionListTitle)),
            catalog.Processes.SelectMany(p => p.Subprocesses.Select(w => new SCSelectionListWorkProcess(w.SubprocessKey, w.SourceRecordId, w.Name, p.ProcessKey))));
          batch.SelectedDocument = result.Document;
          // No frame is pushed when this locator is already innermost. Otherwise Enter checks the
          // whole chain, so a nested run of this locator deeper in the chain throws here.
          using var classificationScope = Active.Value?.ProjectId == projectId && Active.Value?.LocatorId == locatorId ? null : Enter(projectId, locatorId);
          script.Document_AfterClassify(new SCDocument(result.Document), scriptCatalog);
          // Checked again after the script returns, so output from a cancelled run is never
          // validated or published.
          ct.ThrowIfCancellationRequested();
          var output = scriptCatalog.ValidateAndSnapshot();
          result.PublishScriptOutput(output, scriptCatalog.Original, fingerprint, scriptCatalog.ExplicitScriptAcceptance);
          completed.Add(result.Document);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { throw Error(name, ex); }
        finally { batch.SelectedDocument = previousBatchDocument; }
      }
    }
    private static ScriptException Error(string name, Exception ex)
    {
      // Reflection wraps script failures in TargetInvocationException, so the inner exception
      // carries the script's own message and frames.
      if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
      // Takes the first frame in the script class, matched by simple name, or in a file under the
      // scripting folder, and only if it has a positive line number; otherwise the line is 0.
      var line = new System.Diagnostics.StackTrace(ex, true).GetFrames()?.Where(f => f.GetMethod()?.DeclaringType?.Name == name || (f.GetFileName()?.Replace('\\','/').Contains("scripting/octoboxscripting/", StringComparison.OrdinalIgnoreCase) ?? false)).Select(f => f.GetFileLineNumber()).FirstOrDefault(n => n > 0) ?? 0;
      return new(
        $"Script {name}, event Document_AfterClassify, line {line}: {ex.Message}")
        { Line = line };
    }
  }
}
