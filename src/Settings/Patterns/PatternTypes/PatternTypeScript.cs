/*
 * Lets a pattern's match decision come from a user script class named by ScriptClass. IsMatch
 * finds that compiled class, creates it as a RulePatternScriptBase, gives it logging callbacks and
 * the cancellation token, and returns its IsMatch answer for the wrapped import info. ScriptClass
 * is persisted next to the base settings and checked by Validate. When rules are copied,
 * StoreItems captures the script's source text, UpdateFromStored writes it back into the scripting
 * folder, and UnStoreItems drops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using CECommon.Interfaces;
using CECommon.Structures;
using CECommon;
using Microsoft.CodeAnalysis;
using CEScriptObjects;
using CEScripting;
using CEActExtraction.Settings.ExtractionTypes;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    [Serializable]
    public class PatternTypeScript : PatternTypeSimple
    {
        public const string FolderName = "RulePatterns";
        public const string DefaultName = "SampleRulePattern";
        private string scriptClass;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public PatternTypeScript()
        {
        }

        public string ScriptClass
        {
            get
            {
                return scriptClass;
            }
            set
            {
                // In the Builder a name that fails Scripting.IsValidClassName is dropped silently
                // and the old value stays; any other assembly accepts the value as given.
                if (Global.ExecutingAssembly == ExecutingAssembly.Builder)
                {
                    if (Scripting.IsValidClassName(value))
                        scriptClass = value;
                }
                else
                    scriptClass = value;
            }
        }

        public override bool IsMatch(IImportInfo info, bool bReturn,
            string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject,
            Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            Type type = null;

            if (Global.ExecutingAssembly == ExecutingAssembly.Builder)
            {
                // Getting the assembly of the underlying script
                var compilationAssembly = Scripting.GetCompilationAssembly(ct).Result;

                // Getting the type of the script
                type = compilationAssembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(ScriptClass, StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                // Outside the Builder the script assembly must already be loaded; it is the first
                // loaded assembly whose full name contains the project id in Guid.ToString's
                // default hyphenated form.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(p => p.FullName.Contains(projectId.ToString()));
                if (assembly == null)
                    throw new Exception("Scripting assembly was not loaded");

                // Class lookup ignores case, and the first exported type with a matching simple
                // name is used, whatever its namespace.
                type = assembly.ExportedTypes.FirstOrDefault(p => p.Name.Equals(ScriptClass, StringComparison.InvariantCultureIgnoreCase));
            }

            if (type == null)
                throw new Exception("Script pattern " + ScriptClass + " has no corresponding class in scripting solution");

            Action<string> logMsg = s => progress.Report(new ProgressMessage(s));
            Action<string> logInfo = s => progress.Report(new ProgressMessage(s, type: ProgressTypes.Info));
            // The script class must derive from RulePatternScriptBase and have a public
            // parameterless constructor, or this throws before any matching.
            var obj = (RulePatternScriptBase)Activator.CreateInstance(type);
            obj.LogInfo = logInfo;
            obj.LogMsg = logMsg;
            obj.CancellationToken = ct;

            bool matches = false;

            // Calling the method with parameters
            // obj is the instance of the class
            try
            {
                // The import info is wrapped in SCImportInfo so the script works on that type
                // rather than on IImportInfo.
                SCImportInfo scImportInfo = new SCImportInfo();
                scImportInfo.Initialize(info);
                matches = obj.IsMatch(scImportInfo);
            }
            catch (Exception)
            {
                throw;
            }

            return matches;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);
            XmlElement xn = xml.CreateElement("ScriptClass");
            xn.InnerText = ScriptClass;
            xnMain.AppendChild(xn);

            return xnMain;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            // Loading goes through the ScriptClass setter, so in the Builder an invalid saved name
            // leaves the previous value.
            ScriptClass = SettingsLoader.LoadString(xnMain, "ScriptClass", optional);

            return this;
        }

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> lstReturn = base.Validate(parentIds);
            // A blank name is reported first; only when a name is set does the Builder also check
            // that a script document for it exists.
            if (string.IsNullOrWhiteSpace(ScriptClass))
                lstReturn.Add(new ValidateResult("Script pattern type scriptclass not set"));
            else if (Global.ExecutingAssembly == ExecutingAssembly.Builder && !Scripting.ClassNameExists(ScriptClass))
                lstReturn.Add(new ValidateResult("Script pattern type has no script attached. Please open the script editor to create one."));
            return lstReturn;
        }

        public string StoredScript { get; set; }

        public override void StoreItems()
        {
            // StoreItems must run before UpdateFromStored, since the paste writes StoredScript
            // back as the document text.
            StoredScript = Scripting.DocumentLoadAndGetText(ScriptClass, FolderName);
        }

        public override void UnStoreItems()
        {
            StoredScript = null;
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    Scripting.AddDocument(FolderName, ScriptClass, StoredScript);
                    break;

                // The name AddDocument returns replaces ScriptClass, so the pattern points at the
                // document that was added.
                case RulePasteLogic.NewNumberedName:
                    ScriptClass = Scripting.AddDocument(FolderName, ScriptClass, StoredScript, true);
                    break;

                case RulePasteLogic.Overwrite:
                    Scripting.OverwriteDocument(FolderName, ScriptClass, StoredScript);
                    break;

                // Any other paste logic leaves the scripting documents and ScriptClass unchanged.
                default:
                    break;
            }
        }
    }
}
