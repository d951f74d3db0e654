using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CEScripting
{
    /// <summary>
    /// The project's scripting solution (script documents in folders, built with Roslyn). Only the
    /// class-name checks work; documents and builds are not joined yet (see README).
    /// </summary>
    public static class Scripting
    {
        public static bool IsAdvancedMode { get; set; }

        public static bool IsValidClassName(string name) =>
            !string.IsNullOrEmpty(name) && SyntaxFacts.IsValidIdentifier(name) && SyntaxFacts.GetKeywordKind(name) == SyntaxKind.None;

        public static bool ClassNameExists(string name) => false;

        public static void UpdateDocumentName(string oldName, string newName) => throw NotJoined();

        public static void AddDocumentDefault(string name, string folder, string templateName) => throw NotJoined();

        public static string AddDocument(string folder, string name, string text, bool numbered = false, bool arg5 = false) => throw NotJoined();

        public static void OverwriteDocument(string folder, string name, string text) => throw NotJoined();

        public static void DocumentRemove(string name) => throw NotJoined();

        public static string DocumentLoadAndGetText(string name, string folder, string arg3 = "", bool arg4 = false, bool arg5 = false) => throw NotJoined();

        public static Task<InMemoryBuildResult> BuildInMemoryAsync(CancellationToken ct) => throw NotJoined();

        public static Task<Assembly> GetCompilationAssembly(CancellationToken ct) => throw NotJoined();

        private static Exception NotJoined() => new NotImplementedException("Scripting is not joined yet");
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
