using System.IO;
using CEScriptObjects;

// The extraction script of the profile ScriptSample.
public class ScriptSample : ExtractionScriptBase
{
    // Runs after the document's fields were reset: the literal field Reference keeps this value.
    public override void Document_BeforeExtract(SCDocument doc)
    {
        doc.GetField("Reference").Value = Path.GetFileNameWithoutExtension(doc.FileName);
    }

    public override void Field_AfterExtract(SCDocument doc, SCExtractionResult result)
    {
        if (result.Name == "DocumentKind")
            result.Value = result.Value?.ToUpperInvariant();
    }
}
