/*
 * Searches a Word document for extraction patterns. The whole document is converted to plain text,
 * split into trimmed non-empty lines, and each line is matched with ProcessRegex. Page boundaries
 * are not tracked, so every alternative gets PageIndex 0, and the OCR part of the result is always
 * null.
 */
using Aspose.Words;
using CECommon.Interfaces;
using CECommon.Structures;
using Region = CECommon.Structures.Region;

namespace CEActExtraction;
public class WordReader : BaseTextReader
{
  public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns,
      Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
  {
    var alternatives = new List<IAlternative>();
    if (string.IsNullOrEmpty(fileName))
    {
      return (null,null);
    }

    var doc = new Document(fileName);
    var txtDoc = doc.ToString(SaveFormat.Text);

    foreach (var line in txtDoc.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList())
    {
      var tempRes = ProcessRegex(patterns, line, ignoreEmptyAlternatives, null, null, stopOnFirst);
      if (tempRes != null)
      {
        // Matched text is trimmed and scored 100 plus BaseWeight; for example, a BaseWeight of -10
        // gives Confidence 90.
        tempRes.ForEach(p => alternatives.Add(new Alternative() { FileNameFull = fileName, PageIndex = 0, Value = p.Text.Trim(), Confidence = 100 + p.BaseWeight }));
        if (stopOnFirst)
        {
          return (alternatives, null);
        }
      }
    }

    if (!alternatives.Any())
    {
      alternatives = null;
    }
    return (alternatives, null);
  }
}
