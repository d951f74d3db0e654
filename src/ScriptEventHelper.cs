/*
 * Binds a user script class to extraction events. Initialize finds an exported type whose name
 * matches scriptName, ignoring case, then creates it, wires its loggers to the progress reporter
 * and gives it a wrapped batch. The Process methods then forward document, field and batch events
 * to that instance. Initialize must run first, because each Process method does nothing until a
 * script is stored. Which assembly supplies the script depends on Global.ExecutingAssembly and the
 * advanced designer mode flag.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScriptObjects;
using System;
using System.Linq;
using System.Reflection;
using CEScripting;

namespace CEActExtraction;

public class ScriptEventHelper
{
  public void Initialize(string scriptName, IProgress<ProgressMessage> progress, int processId, IDocumentProcess docProcess, Guid projectId)
  {
    Type scriptType = null;
    if (Global.ExecutingAssembly == ExecutingAssembly.Service)
    {
      if (Global.IsDesignerModeAdvanced)
      {
        // In advanced designer mode the scripts are compiled in memory on every call, blocking on
        // the task, and loaded together with their symbols. A failed compilation shows up as a
        // null assembly.
        var compilationResult = Scripting.BuildInMemoryAsync(default).Result;
        if (compilationResult.InMemoryAssembly != null)
        {
          var compilationAssembly = Assembly.Load(compilationResult.InMemoryAssembly, compilationResult.InMemorySymbolStore);
          scriptType = compilationAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
        }
        else
        {
          throw new Exception("Script contains compilation errors and cannot be executed");
        }
      }
      else
      {
        // Otherwise the service takes an already compiled assembly, again waiting on the task
        // synchronously.
        var compilationAssembly = Scripting.GetCompilationAssembly(default).Result;
        if (compilationAssembly == null)
        {
          throw new Exception("Scripting assembly was not loaded");
        }
        scriptType = compilationAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
      }
    }
    else
    {
      // Outside the service, the assembly is taken from those already loaded in the app domain:
      // the first whose full name contains the project GUID text.
      var compilationAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString()));
      if (compilationAssembly == null)
      {
        throw new Exception("Scripting assembly was not loaded");
      }
      scriptType = compilationAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(scriptName, StringComparison.InvariantCultureIgnoreCase));
    }

    // A missing class is not an error. It is reported at debug level, and the script field keeps
    // its earlier value, which is null on a first call, so later events are ignored.
    if (scriptType == null)
    {
      progress.Report(new ProgressMessage($"Extraction activity script {scriptName} has no corresponding class in scripting solution", processId, progressType: ProgressTypes.Debug));
      return;
    }

    // The type needs a public parameterless constructor and must derive from ExtractionScriptBase;
    // otherwise creation or the cast throws.
    script = (ExtractionScriptBase)Activator.CreateInstance(scriptType);

    script.SourceApplication = SourceApplications.Extraction;

    // LogMsg reports with the default progress type and LogInfo at debug level, both tagged with
    // processId.
    var msgLogger = new Action<string>(s => progress.Report(new ProgressMessage(s, processId)));
    var infoLogger = new Action<string>(s => progress.Report(new ProgressMessage(s, processId, progressType: ProgressTypes.Debug)));
    script.LogInfo = infoLogger;
    script.LogMsg = msgLogger;
    // script.Batch wraps the process given here, while the batch events below wrap the batch
    // passed to them in a fresh SCProcess each time.
    script.Batch = new SCProcess();
    script.Batch.Initialize(docProcess);
  }

  ExtractionScriptBase script;

  public void ProcessDocument_AfterExtract(WorkflowDocument doc)
  {
    try
    {
      // The document is wrapped in a new SCDocument on every event, and exceptions from the script
      // propagate to the caller.
      script?.Document_AfterExtract(new SCDocument(doc));
    }
    catch (Exception ex)
    {
      throw;
    }
  }

  public void ProcessDocument_BeforeExtract(WorkflowDocument doc)
  {
    try
    {
      script?.Document_BeforeExtract(new SCDocument(doc));
    }
    catch (Exception ex)
    {
      throw;
    }
  }

  public void ProcessBatchLoaded(IDocumentProcess batch)
  {
    try
    {
      if (script != null)
      {
        var scbatch = new SCProcess();
        scbatch.Initialize(batch);
        script.Batch_Loaded(scbatch);
      }
    }
    catch (Exception ex)
    {
      throw;
    }
  }

  public void ProcessBatchClosed(IDocumentProcess batch)
  {
    try
    {
      if (script != null)
      {
        var scbatch = new SCProcess();
        scbatch.Initialize(batch);
        script.Batch_Closed(scbatch);
      }
    }
    catch (Exception ex)
    {
      throw;
    }
  }

  public void ProcessField_AfterExtract(WorkflowDocument doc, IExtractionResult field)
  {
    try
    {
      if (script != null)
      {
        var scdoc = new SCDocument(doc);
        var scfield = new SCExtractionResult();
        scfield.Initialize(field);
        script.Field_AfterExtract(scdoc, scfield);
      }
    }
    catch (Exception ex)
    {
      throw;
    }
  }
}
