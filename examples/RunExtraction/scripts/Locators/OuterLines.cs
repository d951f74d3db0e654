using System;
using System.Collections.Generic;
using System.Linq;
using CEScriptObjects;

// The script locator OuterLines: the first line of the first page and the last line of the last page.
public class OuterLines : LocatorScriptBase
{
    public override List<SCAlternative> Execute(List<string> targetText, List<SCDocument> docs, bool ignorePageRestrictions, string fileCriteria)
    {
        var alternatives = new List<SCAlternative>();
        foreach (var doc in docs ?? new List<SCDocument>())
        {
            var pages = doc.Pages;
            if (pages.Count == 0)
                continue;
            alternatives.Add(new SCAlternative(Lines(pages[0]).First(), 100, 0));
            alternatives.Add(new SCAlternative(Lines(pages[^1]).Last(), 50, pages.Count - 1));
        }
        return alternatives;
    }

    private static string[] Lines(string text) => text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
}
