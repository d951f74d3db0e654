/*
 * Runs a user-written locator script and keeps its script document in step with the locator.
 * Execute finds the script class by matching Name case-insensitively against exported types. In
 * CEManager advanced mode that type comes from a fresh in-memory build; otherwise it comes from an
 * already loaded assembly whose full name contains ProjectId. Execute then creates the instance as
 * LocatorScriptBase, wires logging, cancellation and the batch into it, runs it, and returns the
 * unwrapped alternatives. The Name setter, XML loading and the Store/UnStore/UpdateFromStored
 * methods cooperate so that script documents are created, renamed or pasted along with the
 * locator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CECommon;
using CECommon.Interfaces;
using Aspose.Pdf;
using System.Xml;
using Aspose.Cells;
using CECommon.Structures;
using CEScriptObjects;
using CEScripting;
using System.Diagnostics;
using System.Linq.Expressions;

namespace CEActExtraction.Settings.ExtractionTypes
{
  [Serializable]
  public class ScriptLocator : BaseLocator, IScriptObject
  {   
    /// <summary>
    /// Folder and template names passed to Scripting when script documents are created or pasted.
    /// </summary>
    public const string FolderName = "Locators";
    public const string DefaultName = "SampleLocator";

    /// <summary>
    /// True only while LoadFromXml runs, so a Name read from XML does not create a new default
    /// script document.
    /// </summary>
    private bool isLoading;

    public override LocatorTypes LocatorType
    {
      get
      {
        return LocatorTypes.Script;
      }
    }

    public ScriptLocator()
    {
    }

    public override string Name
    {
      get => base.Name;
      set
      {
        // Document updates happen only in CEManager and only while StoredScript is null, meaning
        // no pasted copy is pending. An invalid class name is silently ignored there, while other
        // executables store any value.
        if (Global.ExecutingAssembly == ExecutingAssembly.CEManager && StoredScript == null)
        {
          if (Scripting.IsValidClassName(value))
          {
            // Renaming "A" to "B" renames the script document. The first assignment, while
            // base.Name is still null and no load is running, creates a document from the default
            // template instead.
            if (!string.IsNullOrEmpty(base.Name) && !base.Name.Equals(value))
              Scripting.UpdateDocumentName(base.Name, value);
            if (base.Name == null && !isLoading)
              CEScripting.Scripting.AddDocumentDefault(value, FolderName, DefaultName);
            base.Name = value;
          }
        }
        else
          base.Name = value;
      }
    }

    /// <summary>
    /// Sets the name without touching script documents, and silently ignores names that are invalid
    /// or already used by a class.
    /// </summary>
    public string NameNoScriptUpdate
    {
      set
      {
        if (Scripting.IsValidClassName(value) && !Scripting.ClassNameExists(value))
          base.Name = value;
      }
    }

    private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
    {
      return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
    }

    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
    {
      progress.Report(new ProgressMessage("Executing script locator: " + Name, processId, ProgressTypes.Debug));

      Type type = null;

      if (Global.ExecutingAssembly == ExecutingAssembly.CEManager && Scripting.IsAdvancedMode)
      {
        var build = Scripting.BuildInMemoryAsync(ct).Result;
        if (build.InMemoryAssembly != null)
        {
          var assembly = System.Reflection.Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);
          // Matching ignores case and uses the simple type name, so the first exported type with
          // that name wins.
          type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
        }
        else
          throw new Exception("Script contains compilation errors and cannot be executed");
      }
      else
      {
        var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(ProjectId.ToString()));
        if (assembly == null)
          throw new Exception("Scripting assembly was not loaded");
        type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase));
      }

      if (type == null)
        throw new Exception($"Script locator {Name} has no corresponding class in scripting solution");

      // The cast sits outside the try, so a class that does not derive from LocatorScriptBase
      // surfaces as a plain InvalidCastException and not as a ScriptException.
      var script = (LocatorScriptBase)Activator.CreateInstance(type);
      script.LogMsg = (string s) => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Info));
      script.LogInfo = (string s) => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Debug));
      script.SourceApplication = SourceApplications.CEManager;
      script.CancellationToken = ct;

      // The script gets its own SCProcess wrapper around docProcess, which may be null when the
      // caller passes none.
      script.Batch = new SCProcess();
      script.Batch.Initialize(docProcess);

      List<SCAlternative> retval = null;
      try
      {
        // A null files list reaches the script as null rather than as an empty list.
        var scFiles = files?.Select(p => new SCDocument(p)).ToList();
        retval = script.Execute(targetText, scFiles, ignorePageRestrictions, fileCriteria);
      }
      catch (Exception ex)
      {
        StackTrace st = new StackTrace(ex, true);
        var frames = st.GetFrames();
        int lineNbr = 0;
        // The reported line comes from the first stack frame of the script class or in a file
        // under the scripting folder, whatever the path separator; 0 when no frame carries file
        // information there.
        foreach (var frame in frames)
          if (frame.GetMethod()?.DeclaringType == type || frame.GetFileName()?.Replace('\\', '/').ToLower().Contains("scripting/octoboxscripting/") == true)
          {
            lineNbr = frame.GetFileLineNumber();
            break;
          }
        throw new ScriptException($"Script Error: Line: {lineNbr} : Message: {ex.Message}") { Line = lineNbr };
      }

      List<IAlternative> alternatives = null;
      if (retval != null)
      {
        // Null entries are dropped and each result is unwrapped to its BaseObject.
        // StoredAlternatives changes only when the script returns a list; a null result leaves it
        // untouched and returns null.
        alternatives = retval.Where(p => p != null).Select(p=>p.BaseObject).ToList();
        StoredAlternatives = alternatives;
        return alternatives;
      }

      return null;
    }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
      return base.SaveToXml(xml);
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
      isLoading = true;
      base.LoadFromXml(xnMain, optional);
      isLoading = false;
      return this;
    }

    public string StoredScript { get; set; }

    public override void StoreItems()
    {
      base.StoreItems();
      // Captures the current script text so a copied locator carries it. While it is non-null, the
      // Name setter also stops editing documents.
      StoredScript = Scripting.DocumentLoadAndGetText(Name, FolderName, "", true, true);
    }

    public override void UnStoreItems()
    {
      base.UnStoreItems();
      StoredScript = null;
    }

    public override void UpdateFromStored(RulePasteLogic logic)
    {
      base.UpdateFromStored(logic);
      // NewName and NewNumberedName differ only in the flag passed to AddDocument. Any other paste
      // logic leaves script documents untouched.
      switch (logic)
      {
        case RulePasteLogic.NewName:
          CEScripting.Scripting.AddDocument(FolderName, Name, StoredScript, false, true);
          break;
        case RulePasteLogic.NewNumberedName:
          Scripting.AddDocument(FolderName, Name, StoredScript, true, true);
          break;
        case RulePasteLogic.Overwrite:
          Scripting.OverwriteDocument(FolderName, Name, StoredScript);
          break;
      }
    }
  }
}
