using System.Reflection;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;

namespace CEScripting
{
    /// <summary>
    /// The project's scripting solution: one C# document per script class, a .cs file named like
    /// the class in the folder of its kind (Extraction, Locators, RulePatterns,
    /// SelectionListClassification) under the solution folder. All documents build with Roslyn
    /// into one assembly whose name holds the project id, referencing the running program's
    /// assemblies (the script objects and the activity among them).
    /// </summary>
    public static class Scripting
    {
        private static string solutionFolder;
        private static Guid projectId;
        private static Task<Assembly> compilation;

        /// <summary>Templates that new documents start from, each a class named like the template.</summary>
        private static readonly Dictionary<string, string> templates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SampleLocator"] = """
                using System.Collections.Generic;
                using CEScriptObjects;

                public class SampleLocator : LocatorScriptBase
                {
                    public override List<SCAlternative> Execute(List<string> targetText, List<SCDocument> docs, bool ignorePageRestrictions, string fileCriteria)
                    {
                        return new List<SCAlternative>();
                    }
                }
                """,
        };

        public static bool IsAdvancedMode { get; set; }

        /// <summary>
        /// Opens the scripting solution of a project; the host calls it when it loads the project.
        /// Another solution drops the assembly built for the previous one.
        /// </summary>
        public static void Open(string folder, Guid project)
        {
            folder = Path.GetFullPath(folder);
            if (folder == solutionFolder && project == projectId) return;
            (solutionFolder, projectId, compilation) = (folder, project, null);
        }

        public static bool IsValidClassName(string name) =>
            !string.IsNullOrEmpty(name) && SyntaxFacts.IsValidIdentifier(name) && SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None;

        /// <summary>Whether a document declares a class of that name, ignoring case as the class lookup does.</summary>
        public static bool ClassNameExists(string name) =>
            Documents().Any(p => CSharpSyntaxTree.ParseText(File.ReadAllText(p)).GetRoot().DescendantNodes().OfType<ClassDeclarationSyntax>()
                .Any(c => c.Identifier.Text.Equals(name, StringComparison.OrdinalIgnoreCase)));

        /// <summary>Renames a document and the class it declares.</summary>
        public static void UpdateDocumentName(string oldName, string newName)
        {
            var path = FindDocument(oldName);
            if (path == null) return;
            var target = Path.Combine(Path.GetDirectoryName(path), newName + ".cs");
            File.Move(path, target);
            Write(target, RenameClass(File.ReadAllText(target), oldName, newName));
        }

        public static void AddDocumentDefault(string name, string folder, string templateName) =>
            AddDocument(folder, name, RenameClass(templates[templateName], templateName, name));

        /// <summary>
        /// Adds a document and returns its name. When the name is taken, the existing document is
        /// kept, or with <paramref name="numbered"/> the text is added under the first free
        /// numbered name, its class renamed to match.
        /// </summary>
        public static string AddDocument(string folder, string name, string text, bool numbered = false, bool arg5 = false)
        {
            var used = name;
            if (FindDocument(name) != null)
            {
                if (!numbered) return name;
                for (int i = 1; FindDocument(used = name + i) != null; i++) { }
                text = RenameClass(text, name, used);
            }
            Write(Path.Combine(solutionFolder, folder, used + ".cs"), text);
            return used;
        }

        public static void OverwriteDocument(string folder, string name, string text) =>
            Write(FindDocument(name) ?? Path.Combine(solutionFolder, folder, name + ".cs"), text);

        public static void DocumentRemove(string name)
        {
            var path = FindDocument(name);
            if (path == null) return;
            File.Delete(path);
            compilation = null;
        }

        /// <summary>The text of a document of the folder, or null when there is none.</summary>
        public static string DocumentLoadAndGetText(string name, string folder, string arg3 = "", bool arg4 = false, bool arg5 = false)
        {
            var path = FindDocument(name, folder);
            return path == null ? null : File.ReadAllText(path);
        }

        /// <summary>
        /// Builds every document of the solution; on compile errors the result has no assembly
        /// and the diagnostics say why.
        /// </summary>
        public static Task<InMemoryBuildResult> BuildInMemoryAsync(CancellationToken ct) => Task.Run(() =>
        {
            var trees = Documents().Select(p => CSharpSyntaxTree.ParseText(File.ReadAllText(p), path: p, encoding: Encoding.UTF8, cancellationToken: ct));
            var build = CSharpCompilation.Create("Scripting_" + projectId, trees, References(),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
            using var assembly = new MemoryStream();
            using var symbols = new MemoryStream();
            var result = build.Emit(assembly, symbols, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb), cancellationToken: ct);
            return new InMemoryBuildResult
            {
                InMemoryAssembly = result.Success ? assembly.ToArray() : null,
                InMemorySymbolStore = result.Success ? symbols.ToArray() : null,
                Diagnostic = result.Diagnostics,
            };
        }, ct);

        /// <summary>
        /// The solution's assembly, built and loaded once until a document changes. A build with
        /// errors throws a ScriptException holding the compiler's messages.
        /// </summary>
        public static Task<Assembly> GetCompilationAssembly(CancellationToken ct) => compilation ??= Load(ct);

        private static async Task<Assembly> Load(CancellationToken ct)
        {
            var build = await BuildInMemoryAsync(ct);
            if (build.InMemoryAssembly == null)
            {
                var errors = build.Diagnostic.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
                throw new ScriptException("Script contains compilation errors: " + string.Join(Environment.NewLine, errors))
                    { Line = errors[0].Location.GetLineSpan().StartLinePosition.Line + 1 };
            }
            return Assembly.Load(build.InMemoryAssembly, build.InMemorySymbolStore);
        }

        /// <summary>The framework and the running program's assemblies, one of each name.</summary>
        private static IEnumerable<MetadataReference> References() =>
            ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").Select(a => a.Location))
                .DistinctBy(p => Path.GetFileName(p).ToLowerInvariant())
                .Select(p => MetadataReference.CreateFromFile(p));

        private static IEnumerable<string> Documents(string folder = "")
        {
            var root = Path.Combine(solutionFolder ?? "", folder);
            return solutionFolder != null && Directory.Exists(root) ? Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories) : Enumerable.Empty<string>();
        }

        /// <summary>Document names are class names, so they are matched ignoring case.</summary>
        private static string FindDocument(string name, string folder = "") =>
            Documents(folder).FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals(name, StringComparison.OrdinalIgnoreCase));

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            compilation = null;
        }

        private static string RenameClass(string text, string oldName, string newName)
        {
            var root = CSharpSyntaxTree.ParseText(text ?? "").GetRoot();
            var names = root.DescendantTokens().Where(t => t.IsKind(SyntaxKind.IdentifierToken) && t.Text.Equals(oldName, StringComparison.OrdinalIgnoreCase)
                && t.Parent is ClassDeclarationSyntax or ConstructorDeclarationSyntax);
            return root.ReplaceTokens(names, (t, _) => SyntaxFactory.Identifier(t.LeadingTrivia, newName, t.TrailingTrivia)).ToFullString();
        }
    }

    public class InMemoryBuildResult
    {
        public byte[] InMemoryAssembly { get; set; }
        public byte[] InMemorySymbolStore { get; set; }
        public IEnumerable<Diagnostic> Diagnostic { get; set; }
    }

    public class ScriptException : Exception
    {
        public ScriptException(string m) : base(m) { }

        public int Line { get; set; }
    }
}
