/*
 * Searches a presentation's text for extraction patterns. The slides picked from the region's page
 * settings are walked, and each text frame's paragraphs are split into trimmed lines that are
 * matched with the inherited ProcessRegex. Matches become alternatives tagged with the file name
 * and a zero-based slide index, and the OCR part of the returned tuple is always null.
 */
using Aspose.Slides;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActExtraction;
public class PptReader : BaseTextReader
{
    public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, 
      Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
    {
      var alternatives = new List<IAlternative>();
      if (string.IsNullOrEmpty(fileName))
      {
        return (null,null);
      }

      using (var presentation = new Presentation(fileName))
      {
        var pagesToProcess = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, presentation.Slides.Count, region.Step);
        foreach (var slide in presentation.Slides)
        {
          if (!pagesToProcess.Contains(slide.SlideNumber))
          {
            continue;
          }

          foreach (Aspose.Slides.ITextFrame txtFrame in Aspose.Slides.Util.SlideUtil.GetAllTextBoxes(slide))
          {
            foreach (Aspose.Slides.IParagraph paragraph in txtFrame.Paragraphs)
            {
              // Text is matched per paragraph, its portions joined, so a value split across
              // differently formatted runs is seen as one line.
              var text = string.Concat(((Aspose.Slides.Paragraph)paragraph).Portions.Select(p => p.Text));
              if (string.IsNullOrWhiteSpace(text))
              {
                continue;
              }
              // A joined paragraph may still hold line breaks, so it is split at
              // Environment.NewLine and each piece is matched separately. Pieces that are blank
              // after trimming are dropped.
              var textLines = text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
              foreach (var line in textLines)
              {
                var tempRes = ProcessRegex(patterns, line, ignoreEmptyAlternatives, null, null, stopOnFirst);
                if (tempRes != null && tempRes.Any())
                {
                  // Each match scores 100 plus its pattern's BaseWeight, and the 1-based slide
                  // number becomes a zero-based index. For example, a match on slide 3 with
                  // BaseWeight 5 gets PageIndex 2 and Confidence 105.
                  tempRes.ForEach(p => alternatives.Add(new Alternative() { FileNameFull = fileName, PageIndex = slide.SlideNumber - 1, Value = p.Text, Confidence = 100 + p.BaseWeight }));
                  if (stopOnFirst)
                  {
                    // With stopOnFirst the whole search ends after the first line that yields
                    // matches, returning every match found on that line.
                    return (alternatives, null);
                  }
                }
              }
            }
          }
        }
      }

      // When nothing matched, the result is null rather than an empty list, the same as for an
      // empty file name.
      if (!alternatives.Any())
      {
        alternatives = null;
      }
      return (alternatives, null);
    }
}
