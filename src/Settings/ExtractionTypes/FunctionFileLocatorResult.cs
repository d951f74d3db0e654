/*
 * Holds one matched rule line: the type from its file name, the optional subtype and action set,
 * the condition text, and the words located for it. GetConditionStringParts turns the condition
 * into plain search terms for the location search.
 */
using CECommon.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CECommon.Structures;

namespace CEActExtraction.Settings.ExtractionTypes
{
   [Serializable]
   public class FunctionFileLocatorResult : IFunctionFileLocatorResult
   {
      public string Type { get; set; }
      public string SubType { get; set; }
      public string ConditionString { get; set; }

      public List<IAlternative> MatchedWords { get; set; }

      public string FileNameFull { get; set; }
      public string FileName => Path.GetFileName(FileNameFull);

      public string ActionSet { get; set; }

      public WorkflowDocument Document { get; set; }

      /// <summary>
      /// Negated groups are removed first and give no terms: 'total &amp;&amp; !(vat)' becomes
      /// 'total &amp;&amp; )', then the parentheses go and the split leaves 'total ', which the
      /// caller trims.
      /// </summary>
      public IEnumerable<string> GetConditionStringParts()
      {
         //remove any !( .*) without last ) because we only care about the inside part 
         var validationRegex = new Regex(@"(?=!\()([^\)]*)(?=\))");
         var clean = validationRegex.Replace(ConditionString, "");

         var newParts = clean.Replace("(","").Replace(")","").Split(new[] {"&&", "||"}, StringSplitOptions.RemoveEmptyEntries);
         return newParts.Where(p => !string.IsNullOrWhiteSpace(p));
      }


      public FunctionFileLocatorResult()
      {
      }
   }
}
