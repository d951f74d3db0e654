/*
 * Runs the sample project scripts.xml, and temporary copies of it, through ExtractionHost to check
 * how the project's C# scripts are compiled and called. The scripts cover extraction hooks, script
 * locators, rule-pattern scripts and the renaming of pasted script patterns. Run loads a settings
 * file and extracts a fixed batch of two generated PDFs, collecting progress texts when a list is
 * given. Project writes a copy under a fresh project id with the sample's scripts folder, then
 * overwrites the named script files. Result picks one field's extraction result from a document by
 * field name.
 */
using CEActExtraction.Settings.Patterns.PatternTypes;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEScripting;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The project's scripts: the sample project scripts.xml and copies of it with scripts of a test's own.</summary>
    public class ScriptingTests
    {
        /// <summary>
        /// Page 0 opens with the invoice line and page 1 ends with the template line; the script
        /// locator test expects exactly these first and last lines.
        /// </summary>
        private static readonly string Invoice1 = TestPdf.Write(
            new[] { "Invoice INV-1001", "Amount due 120.00 USD" },
            new[] { "Credit note INV-1002", "Template number INV-0000 is not used" });

        private static BatchProcess Run(string settingsFile, List<string> messages = null)
        {
            var profile = ExtractionHost.LoadProject(settingsFile);
            // Every run has these two documents in this order, and the hook test lists its
            // expected messages in that order.
            var batch = new BatchProcess(new[] { Invoice1, TestPdf.Write(new[] { "Invoice INV-2001" }) }, false);
            // Each progress message's text is added to messages only when a list was passed; with
            // null, the ?. skips it.
            ExtractionHost.Run(profile, batch, new ProgressMessage.ConsoleProgress<ProgressMessage>(m => messages?.Add(m.Message)));
            return batch;
        }

        /// <summary>A copy of the sample project under a new project id, its scripts replaced by the ones given.</summary>
        private static string Project(params (string Path, string Text)[] scripts)
        {
            // Every call gets its own temp folder; the project id in scripts.xml becomes a new
            // Guid, so the copy is opened as a project of its own.
            var folder = Directory.CreateTempSubdirectory("ceact-scripts-").FullName;
            File.WriteAllText(Path.Combine(folder, "scripts.xml"), File.ReadAllText("scripts.xml").Replace("cccccccc-0000-0000-0000-000000000011", Guid.NewGuid().ToString()));
            // Paths stay relative, such as scripts/Extraction/ScriptSample.cs, so each subfolder
            // is created first before File.Copy writes into it.
            foreach (var file in Directory.GetFiles("scripts", "*.cs", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.Copy(file, Path.Combine(folder, file));
            }
            foreach (var script in scripts)
                File.WriteAllText(Path.Combine(folder, "scripts", script.Path), script.Text);
            return Path.Combine(folder, "scripts.xml");
        }

        /// <summary>
        /// Single throws if the document has no field of that name or more than one.
        /// </summary>
        private static IExtractionResult Result(WorkflowDocument doc, string name) => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == name);

        [Fact]
        public void ExtractionScriptSetsALiteralFieldBeforeExtractionAndUpperCasesAFieldAfterIt()
        {
            var doc = Run("scripts.xml").AllExportDocuments[0];

            // Reference is set to the PDF's file name without extension, and DocumentKind holds
            // INVOICE upper-cased.
            Assert.Equal(Path.GetFileNameWithoutExtension(Invoice1), Result(doc, "Reference").Value);
            Assert.Equal("INVOICE", Result(doc, "DocumentKind").Value);
        }

        [Fact]
        public void ScriptLocatorReturnsTheAlternativesItsClassComputesFromTheDocumentText()
        {
            var doc = Run("scripts.xml").AllExportDocuments[0];

            var found = Result(doc, "OuterLines").Alternatives.Select(a => (a.Value, a.Confidence, a.PageIndex));
            // The first line of the document is found with confidence 100 on page 0, the last with
            // confidence 50 on page 1.
            Assert.Equal(new[] { ("Invoice INV-1001", 100.0, 0), ("Template number INV-0000 is not used", 50.0, 1) }, found);
        }

        [Fact]
        public void ScriptWithASyntaxErrorStopsTheRunWithTheCompilerMessageAndFile()
        {
            // The class body lacks a semicolon after int x, so compiling the script fails on its
            // first line.
            var settings = Project(("Extraction/ScriptSample.cs", "public class ScriptSample : CEScriptObjects.ExtractionScriptBase { int x }"));

            // ThrowsAny is used because the ScriptException reaches the test as the inner
            // exception of what Run throws.
            var error = Assert.ThrowsAny<Exception>(() => Run(settings));

            var script = Assert.IsType<ScriptException>(error.InnerException);
            // The message gives the script path relative to the project followed by (line,
            // column), then the compiler's error code and text.
            Assert.Contains(Path.Combine("scripts", "Extraction", "ScriptSample.cs") + "(1,", script.Message);
            Assert.Contains("error CS1002: ; expected", script.Message);
            Assert.Equal(1, script.Line);
        }

        [Fact]
        public async Task RulePatternScriptClassFoundIgnoringCaseDecidesTheMatch()
        {
            // The rule script is written to a bare folder opened under a new project id, and
            // compilation is awaited before the pattern is used.
            var projectId = Guid.NewGuid();
            var folder = Directory.CreateTempSubdirectory("ceact-rules-").FullName;
            File.WriteAllText(Path.Combine(folder, "SubjectRule.cs"), """
                public class SubjectRule : CEScriptObjects.RulePatternScriptBase
                {
                    public override bool IsMatch(CEScriptObjects.SCImportInfo info) => info.Subject.Contains("invoice");
                }
                """);
            Scripting.Open(folder, projectId);
            await Scripting.GetCompilationAssembly(default);
            // The class name is given in lower case and still resolves to SubjectRule.
            var pattern = new PatternTypeScript { ScriptClass = "subjectrule" };

            // Only the import info's Subject varies between calls; all other arguments stay fixed.
            bool Matches(string subject) => pattern.IsMatch(new ImportInfo { Subject = subject }, true, "Script", default, default, null, null, new Progress<ProgressMessage>(), default, projectId, null);

            Assert.True(Matches("Your invoice"));
            Assert.False(Matches("Your order"));
        }

        [Fact]
        public void HooksRunForTheBatchThenEachDocumentAndItsFieldsInOrder()
        {
            // The class name scriptsample differs in case from the file ScriptSample.cs, and its
            // hooks still run.
            var settings = Project(("Extraction/ScriptSample.cs", """
                using CEScriptObjects;
                public class scriptsample : ExtractionScriptBase
                {
                    public override void Batch_Loaded(SCProcess batch) => LogMsg("hook Batch_Loaded");
                    public override void Document_BeforeExtract(SCDocument doc) => LogMsg("hook BeforeExtract " + doc.FileName);
                    public override void Field_AfterExtract(SCDocument doc, SCExtractionResult result) => LogMsg("hook Field " + result.Name);
                    public override void Document_AfterExtract(SCDocument doc) => LogMsg("hook AfterExtract " + doc.FileName);
                    public override void Batch_Closed(SCProcess batch) => LogMsg("hook Batch_Closed");
                }
                """));
            var messages = new List<string>();

            var batch = Run(settings, messages);

            var names = batch.AllExportDocuments.Select(d => d.OriginalFileName).ToArray();
            var fields = new[] { "hook Field Reference", "hook Field DocumentKind", "hook Field OuterLines" };
            // Batch_Loaded comes first, then BeforeExtract for both documents, then each
            // document's three field hooks in field order followed by its AfterExtract, and
            // Batch_Closed last. So every document gets BeforeExtract before any field of the
            // first is extracted.
            var expected = new[] { "hook Batch_Loaded", "hook BeforeExtract " + names[0], "hook BeforeExtract " + names[1] }
                .Concat(fields).Append("hook AfterExtract " + names[0]).Concat(fields).Append("hook AfterExtract " + names[1]).Append("hook Batch_Closed");
            // Only messages starting with "hook " are compared, so other progress texts do not
            // affect the order.
            Assert.Equal(expected, messages.Where(m => m.StartsWith("hook ")));
        }

        [Fact]
        public void ScriptLocatorErrorNamesTheLineOfTheScript()
        {
            var settings = Project(("Locators/OuterLines.cs", """
                using System.Collections.Generic;
                using CEScriptObjects;
                public class OuterLines : LocatorScriptBase
                {
                    public override List<SCAlternative> Execute(List<string> targetText, List<SCDocument> docs, bool ignorePageRestrictions, string fileCriteria)
                    {
                        return docs[0].Pages.Count > 0 ? throw new System.InvalidOperationException("no lines") : null;
                    }
                }
                """));

            // Unlike the compile error, the runtime ScriptException itself reaches the test, not
            // wrapped.
            var error = Assert.Throws<ScriptException>(() => Run(settings));

            Assert.Equal(7, error.Line);
            Assert.Equal("Script Error: Line: 7 : Message: no lines", error.Message);
        }

        [Fact]
        public void PastedPatternWithANewNameGetsANumberedScriptWhoseClassCarriesThatName()
        {
            // The pattern folder already has SubjectRule.cs, so the pasted pattern's class name is
            // taken.
            var folder = Directory.CreateTempSubdirectory("ceact-paste-").FullName;
            Directory.CreateDirectory(Path.Combine(folder, PatternTypeScript.FolderName));
            File.WriteAllText(Path.Combine(folder, PatternTypeScript.FolderName, "SubjectRule.cs"), "public class SubjectRule { }");
            Scripting.Open(folder, Guid.NewGuid());
            var pattern = new PatternTypeScript { ScriptClass = "SubjectRule" };
            // The pattern's items are stored before UpdateFromStored, in the same order as a
            // paste.
            pattern.StoreItems();

            pattern.UpdateFromStored(RulePasteLogic.NewNumberedName);

            // NewNumberedName appends 1, and the new file SubjectRule1.cs holds the old text with
            // the class declaration renamed.
            Assert.Equal("SubjectRule1", pattern.ScriptClass);
            Assert.Equal("public class SubjectRule1 { }", File.ReadAllText(Path.Combine(folder, PatternTypeScript.FolderName, "SubjectRule1.cs")));
        }
    }
}
