/*
 * Classifies document text against rule files: each file in RootFolder is one type, and each of
 * its lines is a rule that may carry a subtype and an action set before a boolean condition made
 * of substrings. Execute gathers text for each document from existing PDF words, stored OCR
 * results or new OCR that it caches on the media. It hands that text to OcrReader, with this
 * locator passed in, and appends what comes back to Results. ProcessFunctionFiles is the matching
 * step: it normalises one text and tests it against every rule line through the nested Condition
 * parser. When locations are wanted, each condition term of a result is searched again as fixed
 * text to collect matched words, and settings round-trip through SaveToXml and LoadFromXml.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CEActRecognition;
using CEActRecognition.Settings;

namespace CEActExtraction.Settings.ExtractionTypes;

[Serializable]
public class FunctionFileLocator : FormatLocator, IFunctionFileLocator
{
   public override LocatorTypes LocatorType => LocatorTypes.FunctionFile;
   /// <summary>
   /// Characters removed, ignoring case, from both the document text and every leaf pattern before
   /// matching; they are also passed on to the fixed-text location search.
   /// </summary>
   public string IgnoreChars { get; set; } = "";

   #region Constructors

   /// <summary>
   /// Starts with an empty result list and four result fields named after the
   /// FunctionFileLocatorResult properties; each field has a fixed id, so every instance carries
   /// the same ids.
   /// </summary>
   public FunctionFileLocator()
   {
      Results = new List<IFunctionFileLocatorResult>();
      Fields = new List<ILocatorField>
      {
         new FunctionFileLocatorField() {Id = new Guid("A4DC23EB-F8FA-4960-9F25-EDECFB384CF5"), Name = "Type"},
         new FunctionFileLocatorField() {Id = new Guid("B17A80A2-0A14-4DBF-AF48-CB984B7C38D4"), Name = "SubType"},
         new FunctionFileLocatorField() {Id = new Guid("7FBC4C59-9F64-4B30-BDC1-7136C625ECEE"), Name = "ConditionString"},
         new FunctionFileLocatorField() {Id = new Guid("A57CDC87-62CD-482B-A9A6-67233A287E59"), Name = "ActionSet"}
      };
   }

   #endregion Constructors


   /// <summary>
   /// When set, each rule line starts with a subtype that ends at the first '&gt;'.
   /// </summary>
   public bool ContainsSubType { get; set; }
   /// <summary>
   /// When set, an action set follows, ending at the next '&gt;'; ProcessFunctionFiles shows the
   /// split.
   /// </summary>
   public bool ContainsActionSet { get; set; }
   public bool IsIgnoreSpaces { get; set; }
   public bool IsCharSubstitution { get; set; }
   /// <summary>
   /// Folder whose files are the rule files; every file directly in it is read, and its name
   /// without extension becomes the result Type.
   /// </summary>
   public string RootFolder { get; set; }
   public bool IsExtractLocations { get; set; }
   /// <summary>
   /// Lets ProcessFunctionFiles go on after a match and collect every matching line of every file;
   /// otherwise it returns after the first one.
   /// </summary>
   public bool IsAllowMultipleMatches { get; set; }
   public List<ILocatorField> Fields { get; set; }
   /// <summary>
   /// Cleared at the start of every Execute and filled with the matches of all documents in that
   /// run.
   /// </summary>
   public List<IFunctionFileLocatorResult> Results { get; set; }

   private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
   {
      return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
   }


   #region Public Methods


   /// <summary>
   /// Fills Results and returns null, so callers read Results afterwards. With documents, each one
   /// is matched from its own text; with no documents but a text list, that text is searched
   /// directly. stopOnFirst is only passed on to the nested location search.
   /// </summary>
   public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress,
      CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*",
      IDocumentProcess docProcess = null, bool stopOnFirst = false)
   {
      progress.Report(new ProgressMessage("Executing functionfile locator: " + Name, processId, ProgressTypes.Normal));

      // The saved page ranges are put back at the end, also when the run is cancelled or fails,
      // so the "1-N" override of ignorePageRestrictions does not stay on Region and on the OCR
      // region. A profile that is not found, or has no region, has no page range to widen.
      string oldSearchablePages = Region.SearchablePages;
      string oldOcrSearchablePages = (OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages;
      try
      {
      // The override lasts only for this call; the finally block puts both values back.
      if (ignorePageRestrictions)
      {
         Region.SearchablePages = "1-N";
         if ((OcrSettings as BaseRecognitionSettings)?.Region != null)
            (OcrSettings as BaseRecognitionSettings).Region.SearchablePages = "1-N";
      }

      Results.Clear();
      if (docs != null)
      {
         // fileCriteria is a regex matched ignoring case, and the default '.*' accepts every name.
         // A document with a blank original name is never filtered out.
         Regex fileRegex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
         foreach (WorkflowDocument doc in docs)
         {
            if (!string.IsNullOrWhiteSpace(doc.OriginalFileName) && !fileRegex.IsMatch(doc.OriginalFileName))
            {
               continue;
            }

            ct.ThrowIfCancellationRequested();

            // Stored files with a '.none' extension are skipped.
            if (doc == null || Path.GetExtension(doc.StoredFullName).Equals(".none"))
            {
               continue;
            }

            bool containsOcrResult = false;
            // Results gathered before this document belong to earlier documents.
            int earlierResults = Results.Count;

            // For example, 'scan.pdf' gives 'PDF'.
            string fileExtension = Path.GetExtension(doc.StoredFullName).ToUpper().Replace(".", "");
            try
            {
               if (fileExtension.Equals("PDF"))
               {
                  // Except in OcrAll mode, a PDF's own text is tried first; it is the result with
                  // an empty profile id on the first medium.
                  if (LocatorOcrType != LocatorOcrTypes.OcrAll)
                  {
                     OcrResult formatResults = doc.Media[0].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(Guid.Empty));
                     // Outside job runs, missing text is extracted from a PDF that holds both
                     // image and text and is cached on the medium, so a later run finds it without
                     // extracting again.
                     if (Global.ExecutingAssembly != ExecutingAssembly.Job && formatResults == null)
                     {
                        if (new PdfReader().IsPdfImageAndText(doc.StoredFullName))
                        {
                           formatResults = new PdfReader().ExtractWords(doc.StoredFullName, !doc.Media[0].IsGenerated);
                           if (formatResults != null)
                           {
                              doc.Media[0].OcrResults.Add(formatResults);
                           }
                        }
                     }

                     if (formatResults != null)
                     {
                        Results.AddRange(new OcrReader().SearchFunctionFilesOcrResult(formatResults, this, Region));
                        // Marks the document as handled, so the OCR branch below is skipped.
                        containsOcrResult = true;
                     }
                  }
               }
            }
            catch (Exception)
            {
               // In OcrExisting mode there is no OCR fallback, so a failure here ends the run; in
               // the other modes the failure is reported and OCR takes over.
               if (LocatorOcrType == LocatorOcrTypes.OcrExisting)
               {
                  throw;
               }

               progress.Report(new ProgressMessage("Error extracting existing text from '" + doc.StoredFullName + "'. Performing Ocr instead."));
            }

            // Runs when existing PDF text was not used, unless the mode allows existing text only.
            if (LocatorOcrType != LocatorOcrTypes.OcrExisting && !containsOcrResult)
            {
               // Unless every medium has a result for this OCR profile, each medium either reuses
               // its own result or runs OCR on the whole stored file.
               if (!doc.Media.All(m => m.OcrResults.Any(p => p.ProfileId.Equals(OcrSettingsId))))
               {
                  foreach (Medium medium in doc.Media)
                  {
                     OcrResult ocrResult = medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId));
                     if (ocrResult != null)
                     {
                        Results.AddRange(new OcrReader().SearchFunctionFilesOcrResult(ocrResult, this, Region));
                     }
                     else
                     {
                        // OCR runs on the whole stored file for each medium that lacks a result
                        // for this profile; the new results are added to the medium and its list
                        // is then made distinct.
                        List<OcrResult> newOcrResults = new Recognizer(progress, processId, ct).PerformOcr(doc.StoredFullName, OcrSettings as OcrSettings, null, docProcess, doc, true);
                        medium.OcrResults.AddRange(newOcrResults);

                        medium.OcrResults = medium.OcrResults.Distinct().ToList();
                        
                        // Only the new result for this locator's OCR profile is searched; if OCR
                        // produced none, null is passed on.
                        Results.AddRange(new OcrReader().SearchFunctionFilesOcrResult(newOcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId)), this, Region));
                     }
                  }
               }
               else
               {
                  // Every medium already has a result for the profile, so no OCR runs.
                  foreach (Medium medium in doc.Media)
                  {
                     OcrResult ocrResult = medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId));
                     Results.AddRange(new OcrReader().SearchFunctionFilesOcrResult(ocrResult, this, Region));
                  }
               }

               containsOcrResult = true;
            }

            // Locations come from running a fixed-text FormatLocator once for each condition term
            // of every result of this document, in this document.
            if (IsExtractLocations || Global.ExecutingAssembly == ExecutingAssembly.Designer)
            {
               // Nothing subscribes to this Progress, so the nested runs do not report into this
               // locator's progress.
               var locationProgress = new Progress<ProgressMessage>();
               // The helper locator shares this locator's OCR type, profile and region, so it
               // reads the same text; its first pattern is rewritten for each term.
               var locator = new FormatLocator()
               {
                  LocatorOcrType = LocatorOcrType,
                  OcrSettingsId = OcrSettingsId,
                  Region = Region
               };
               // Skip limits this to results added for the current document, so earlier documents
               // keep their matched words.
               foreach (IFunctionFileLocatorResult functionFileResult in Results.Skip(earlierResults))
               {
                  functionFileResult.MatchedWords = new List<IAlternative>();
                  foreach (string conditionPart in (functionFileResult as FunctionFileLocatorResult).GetConditionStringParts())
                  {
                     // Each term is trimmed and substituted like the matching text, then searched
                     // as fixed text anywhere in a word, ignoring case, with fuzzy search on
                     // whenever substitution is on.
                     locator.Patterns[0].SearchPattern = StringHelper.SubstituteChars(conditionPart.Trim(), IsCharSubstitution);
                     locator.Patterns[0].IsFixedText = true;
                     locator.Patterns[0].IgnoreCase = true;
                     locator.Patterns[0].IgnoreChars = IgnoreChars;
                     locator.Patterns[0].IgnoreSpaces = IsIgnoreSpaces;
                     locator.Patterns[0].WholeWord = false;
                     locator.Patterns[0].IsFuzzySearch = IsCharSubstitution;

                     // The nested run gets only this document, with the same page and file
                     // settings; the alternatives it returns are the locations of the term.
                     functionFileResult.MatchedWords.AddRange(locator.Execute(targetText, new List<WorkflowDocument>() {doc}, processId, locationProgress, ct, ignorePageRestrictions, fileCriteria, docProcess,
                        stopOnFirst));
                  }
               }
            }
         }
      }
      else if (targetText != null)
      {
         // Without documents, the plain target text is searched.
         Results.AddRange(new OcrReader().SearchFunctionFilesText(targetText, this));
      }
      }
      finally
      {
      // Runs even when a document throws or cancellation is requested, so the widened ranges never
      // outlive the call.
      Region.SearchablePages = oldSearchablePages;
      if ((OcrSettings as BaseRecognitionSettings)?.Region != null)
         (OcrSettings as BaseRecognitionSettings).Region.SearchablePages = oldOcrSearchablePages;
      }

      return null;
   }

   #endregion Public Methods


   #region Private Methods

   /// <summary>
   /// Returns the matching rule lines as results, with Type, SubType, ActionSet and ConditionString
   /// set, using this instance's settings throughout. The text goes through the same steps that
   /// each leaf pattern gets in Condition.IsMatch, so both sides compare in one form; for example,
   /// 'Total Due' with IsIgnoreSpaces becomes 'totaldue'.
   /// </summary>
   public List<IFunctionFileLocatorResult> ProcessFunctionFiles(FunctionFileLocator locator, string orgText)
   {
      var matches = new List<IFunctionFileLocatorResult>();
      orgText = orgText.ToLower();
      if (IsIgnoreSpaces)
      {
         orgText = orgText.Replace(" ", "").Replace("\t", "");
      }

      if (IgnoreChars != null)
      {
         // Each ignored character is lowered before removal because the text is already lower
         // case, so an uppercase entry still removes its lowercase form.
         foreach (char character in IgnoreChars)
         {
            orgText = orgText.Replace(character.ToString().ToLower(), "");
         }
      }

      if (IsCharSubstitution)
      {
         orgText = StringHelper.SubstituteChars(orgText, IsCharSubstitution);
      }

      bool foundMatch = false;
      // Files are tried in the order of their names, ignoring case; when multiple matches are not
      // allowed, the first matching rule in that order wins.
      foreach (var file in Directory.GetFiles(RootFolder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
      {
         if (foundMatch && !IsAllowMultipleMatches)
         {
            return matches;
         }

         // The rule file's name without extension is reported as the Type, so 'Invoice.txt' gives
         // 'Invoice'.
         string type = Path.GetFileNameWithoutExtension(file);
         string[] lines = null;
         // Up to five read attempts, one second apart, only for the error code named below; any
         // other error, or a fifth failure, is rethrown. i grows only on that error, and break
         // leaves after a successful read.
         for (var i = 0; i < 5;)
         {
            try
            {
               // Rule files are read as ISO-8859-1, which maps each byte to exactly one character.
               lines = File.ReadAllLines(file, Encoding.GetEncoding("iso-8859-1"));
            }
            catch (Exception e)
            {
               if (e.HResult == -2147024864) //System.IO.IOException: The process cannot access the file
               {
                  i++;
                  if (i < 5)
                  {
                     Thread.Sleep(1000);
                     continue;
                  }

                  throw;
               }

               throw;
            }

            break;
         }

         foreach (string line in lines)
         {
            // Blank lines are skipped; every other line is one rule.
            if (string.IsNullOrWhiteSpace(line))
            {
               continue;
            }

            try
            {
               // With both flags, 'Invoice > Pay > total && (vat)' gives subtypePos 8 and
               // actionSetPos 14, so SubType is 'Invoice', ActionSet is 'Pay' and the condition is
               // ' total && (vat)'. With neither flag both positions are -1 and the whole line is
               // the condition; with only ContainsActionSet, the first '>' ends the action set and
               // SubType is empty.
               int subtypePos = ContainsSubType ? line.IndexOf('>') : -1;
               int actionSetPos = ContainsActionSet ? line.IndexOf('>', subtypePos + 1) : subtypePos;

               // Operators get a space on both sides and double spaces are collapsed twice,
               // because the Condition parser expects one space between an operator and its
               // operands; 'a&&b' becomes 'a && b'.
               var condition = new Condition(this)
               {
                  Pattern = line.Replace("&&", " && ").Replace("||", " || ").Replace("  ", " ").Replace("  ", " ").Substring(actionSetPos + 1)
               };
               // Matching is substring containment on the normalised text, as Condition.IsMatch
               // does it.
               if (condition.IsMatch(orgText))
               {
                  matches.Add(new FunctionFileLocatorResult
                  {
                     Type = type,
                     SubType = ContainsSubType ? line.Substring(0, subtypePos).Trim() : "",
                     ActionSet = ContainsActionSet ? line.Substring(subtypePos + 1, actionSetPos - subtypePos - 1).Trim() : "",
                     ConditionString = line.Substring(actionSetPos + 1)?.Trim()
                  });
                  if (!IsAllowMultipleMatches)
                  {
                     return matches;
                  }
               }
            }
            catch (Exception e)
            {
               // Any parse or match error is rethrown as a plain Exception with the type and the
               // line text, keeping only the original message, and it ends the whole call.
               throw new Exception($"Error processing type '{Path.GetFileNameWithoutExtension(file)}' with condition '{line}': {e.Message}");
            }
         }
      }

      return matches;
   }


   /// <summary>
   /// One node of a parsed condition. A leaf holds a substring pattern; an inner node holds either
   /// one child (a group, possibly negated) or two children, where the second carries the joining
   /// operator. Parsing happens in the Pattern setter and recurses, because each child is built by
   /// assigning its own Pattern.
   /// </summary>
   public class Condition
   {
      private string pattern = null;
      private List<Condition> conditions;

      /// <summary>
      /// NONE marks a left operand or a plain group; the NOT forms negate the child they are set
      /// on.
      /// </summary>
      public enum Operators
      {
         NONE,
         AND,
         OR,
         NONENOT,
         ANDNOT,
         ORNOT
      }

      public Condition(FunctionFileLocator parent)
      {
         Parent = parent;
      }

      public Operators Operator { get; set; }

      /// <summary>
      /// Supplies the normalisation settings that leaf patterns use when matched.
      /// </summary>
      public FunctionFileLocator Parent { get; set; }

      /// <summary>
      /// The getter returns text only for leaves; inner nodes keep the field null.
      /// </summary>
      public string Pattern
      {
         get => pattern;
         set
         {
            string pattern = value.Trim();
            // A trailing group is split off first, so its parentheses are handled before any
            // operator outside it.
            if (pattern.EndsWith(")"))
            {
               //Find '(' position
               int beginPos = pattern.Length - 1;
               int endPos = pattern.Length - 1;
               int open = 0;
               int close = 0;
               // Scanning back from the closing ')' and counting parentheses finds its matching
               // '('; for 'x && !(y)' the loop stops at i = 6, so beginPos is 6.
               for (int i = endPos; i >= 0; i--)
               {
                  if (pattern[i] == '(')
                  {
                     open++;
                  }

                  if (pattern[i] == ')')
                  {
                     close++;
                  }

                  if (open == close)
                  {
                     beginPos = i;
                     break;
                  }
               }

               // A group at the very start, "(y)" or "!(y)", has no left operand. Otherwise the code
               // expects "x && (y)" or "x && !(y)": the operator sits 3 characters before '('
               // without '!' and 4 characters before it with '!'.
               Operators newOperator = beginPos == 1 && pattern[0] == '!' ? Operators.NONENOT : Operators.NONE;
               // A group with a left operand: the left side becomes a NONE child cut before the
               // operator. For 'x && !(y)', beginPos 6 gives the left text 'x ', which its own
               // setter trims to 'x'; '!' is at 5 and '&&' at 2, so the operator is ANDNOT.
               if (beginPos > 2)
               {
                  Conditions.Add(new Condition(Parent)
                  {
                     Operator = Operators.NONE,
                     Pattern = pattern.Substring(0, beginPos - 4)
                  });
                  if ((beginPos > 0) && pattern.Substring(beginPos - 1, 1).Equals("!"))
                  {
                     if (pattern.Substring(beginPos - 4, 2).Equals("&&"))
                     {
                        newOperator = Operators.ANDNOT;
                     }

                     if (pattern.Substring(beginPos - 4, 2).Equals("||"))
                     {
                        newOperator = Operators.ORNOT;
                     }
                  }
                  else
                  {
                     if (pattern.Substring(beginPos - 3, 2).Equals("&&"))
                     {
                        newOperator = Operators.AND;
                     }

                     if (pattern.Substring(beginPos - 3, 2).Equals("||"))
                     {
                        newOperator = Operators.OR;
                     }
                  }


                  // Anything other than '&&' or '||' in that spot is rejected.
                  if (newOperator == Operators.NONE)
                  {
                     throw new Exception("Invalid operator");
                  }
               }

               // The inside of the group, without its outer parentheses, becomes the right child
               // or the only child, such as 'y'.
               Conditions.Add(new Condition(Parent)
               {
                  Operator = newOperator,
                  Pattern = pattern.Substring(beginPos + 1, endPos - beginPos - 1)
               });
            }
            else
            {
               // Without a trailing group, the last operator splits the text, so operators group
               // from the left with no precedence: 'a || b && c' becomes (a || b) && c, and 'a &&
               // b || c' becomes (a && b) || c.
               int andPos = pattern.LastIndexOf("&&");
               int orPos = pattern.LastIndexOf("||");

               if (andPos > -1)
               {
                  if (andPos > orPos || orPos == -1)
                  {
                     // Cutting at andPos - 1 drops the single space that ProcessFunctionFiles puts
                     // before every operator; the right side keeps a leading space, which its
                     // setter trims.
                     Conditions.Add(new Condition(Parent)
                     {
                        Operator = Operators.NONE,
                        Pattern = pattern.Substring(0, andPos - 1)
                     });
                     Conditions.Add(new Condition(Parent)
                     {
                        Operator = Operators.AND,
                        Pattern = pattern.Substring(andPos + 2)
                     });
                  }
               }

               if (orPos > -1)
               {
                  if (orPos > andPos || andPos == -1)
                  {
                     Conditions.Add(new Condition(Parent)
                     {
                        Operator = Operators.NONE,
                        Pattern = pattern.Substring(0, orPos - 1)
                     });
                     Conditions.Add(new Condition(Parent)
                     {
                        Operator = Operators.OR,
                        Pattern = pattern.Substring(orPos + 2)
                     });
                  }
               }
               else if (andPos == -1 && orPos == -1)
               {
                  // Only leaves keep text; it is stored as written and normalised when matched.
                  this.pattern = pattern;
               }
            }
         }
      }

      /// <summary>
      /// Created on first access; IsMatch reads the backing field instead, so a leaf, which never
      /// touches the list, is told apart from an inner node.
      /// </summary>
      public List<Condition> Conditions
      {
         get
         {
            if (conditions == null)
            {
               conditions = new List<Condition>();
            }

            return conditions;
         }
      }

      /// <summary>
      /// doc must already be normalised as in ProcessFunctionFiles. An inner node combines its
      /// children by the second child's operator, left first, with C# short-circuit evaluation; a
      /// single child is negated only for NONENOT.
      /// </summary>
      public bool IsMatch(string doc)
      {
         if (conditions != null && conditions.Any())
         {
            if (conditions.Count == 1)
            {
               if (conditions[0].Operator == Operators.NONENOT)
               {
                  return !conditions[0].IsMatch(doc);
               }

               return conditions[0].IsMatch(doc);
            }

            // A second child must carry a joining operator; NONE fails here, and NONENOT falls
            // through to the final throw.
            if (conditions[1].Operator == Operators.NONE)
            {
               throw new Exception("Invalid operator");
            }

            if (conditions[1].Operator == Operators.AND)
            {
               return conditions[0].IsMatch(doc) && conditions[1].IsMatch(doc);
            }

            if (conditions[1].Operator == Operators.ANDNOT)
            {
               return conditions[0].IsMatch(doc) && !conditions[1].IsMatch(doc);
            }

            if (conditions[1].Operator == Operators.OR)
            {
               return conditions[0].IsMatch(doc) || conditions[1].IsMatch(doc);
            }

            if (conditions[1].Operator == Operators.ORNOT)
            {
               return conditions[0].IsMatch(doc) || !conditions[1].IsMatch(doc);
            }
         }
         else
         {
            // The leaf gets the same lowercase, space, ignore-character and substitution steps as
            // the text, and the result is written back to the field, so later calls start from the
            // normalised form.
            pattern = pattern.ToLower();
            if (Parent.IsIgnoreSpaces)
            {
               pattern = pattern.Replace(" ", "").Replace("\t", "");
            }

            if (Parent.IgnoreChars != null)
            {
               foreach (char character in Parent.IgnoreChars)
               {
                  pattern = pattern.Replace(character.ToString().ToLower(), "");
               }
            }

            if (Parent.IsCharSubstitution)
            {
               pattern = StringHelper.SubstituteChars(pattern, Parent.IsCharSubstitution);
            }

            // An ordinal substring test, so 'vat' matches 'totalvatdue'.
            return doc.Contains(pattern);
         }

         // Reached by an inner node whose second operator is none of the four above.
         throw new Exception("Invalid condition");
      }
   }

   #endregion Private Methods

   #region Serialization

   /// <summary>
   /// Adds one child element per setting after the base elements, each holding the bool's text or
   /// the raw string.
   /// </summary>
   public override XmlElement SaveToXml(XmlDocument xml)
   {
      XmlElement locatorElement = base.SaveToXml(xml);
      XmlElement propertyElement = xml.CreateElement("ContainsSubType");
      propertyElement.InnerText = ContainsSubType.ToString();
      locatorElement.AppendChild(propertyElement);

      propertyElement = xml.CreateElement("ContainsActionSet");
      propertyElement.InnerText = ContainsActionSet.ToString();
      locatorElement.AppendChild(propertyElement);

      propertyElement = xml.CreateElement("IgnoreChars");
      propertyElement.InnerText = IgnoreChars;
      locatorElement.AppendChild(propertyElement);

      propertyElement = xml.CreateElement("IsIgnoreSpaces");
      propertyElement.InnerText = IsIgnoreSpaces.ToString();
      locatorElement.AppendChild(propertyElement);

      propertyElement = xml.CreateElement("IsCharSubstitution");
      propertyElement.InnerText = IsCharSubstitution.ToString();
      locatorElement.AppendChild(propertyElement);

      propertyElement = xml.CreateElement("IsAllowMultipleMatches");
      propertyElement.InnerText = IsAllowMultipleMatches.ToString();
      locatorElement.AppendChild(propertyElement);

      propertyElement = xml.CreateElement("IsExtractLocations");
      propertyElement.InnerText = IsExtractLocations.ToString();
      locatorElement.AppendChild(propertyElement);
      propertyElement = xml.CreateElement("RootFolder");

      propertyElement.InnerText = RootFolder;
      locatorElement.AppendChild(propertyElement);

      return locatorElement;
   }

   /// <summary>
   /// Reads the element names that SaveToXml writes, passing optional on to each read.
   /// </summary>
   public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
   {
      base.LoadFromXml(xnMain, optional);
      ContainsSubType = SettingsLoader.LoadBoolean(xnMain, "ContainsSubType", optional);
      ContainsActionSet = SettingsLoader.LoadBoolean(xnMain, "ContainsActionSet", optional);
      RootFolder = SettingsLoader.LoadString(xnMain, "RootFolder", optional);
      IgnoreChars = SettingsLoader.LoadString(xnMain, "IgnoreChars", optional);
      IsIgnoreSpaces = SettingsLoader.LoadBoolean(xnMain, "IsIgnoreSpaces", optional);
      IsCharSubstitution = SettingsLoader.LoadBoolean(xnMain, "IsCharSubstitution", optional);
      IsExtractLocations = SettingsLoader.LoadBoolean(xnMain, "IsExtractLocations", optional);
      IsAllowMultipleMatches = SettingsLoader.LoadBoolean(xnMain, "IsAllowMultipleMatches", optional);

      return this;
   }

   #endregion Serialization
}
