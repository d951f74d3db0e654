/*
 * Supplies the default pattern type and the string-matching helpers that the derived pattern types
 * share. IsMatch is the entry point that each subclass overrides. The locator type passes the
 * values it finds through MatchString, which compares one string against fixed text, a regex, or
 * every line of a dictionary file. MatchString uses HandleMatchComparatorRegex to turn the chosen
 * comparator into regex anchors. The XML, validation and store/unstore/update members are
 * overridable hooks whose defaults only create an empty element, return an empty list or do
 * nothing, and subclasses add their own settings to the element the base creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;
using CEActRouting.Settings;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// Base for all pattern types; on its own it only recognises the "ALL" pattern type string.
    /// </summary>
    [Serializable]
    public class PatternTypeSimple : IItemsCopyPaste
    {
        /// <summary>
        /// Default match: true only when patternTypeString is "ALL" in any letter case, such as
        /// "all" or "All". Every other argument is ignored, and any other string gives false.
        /// </summary>
        public virtual bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            if (patternTypeString.ToUpper() == "ALL") { return true; }
            return false;
        }

        /// <summary>
        /// Compares s according to matchObjectType: FIXED compares text without regard to case,
        /// while REGEX and DICTIONARY build case-insensitive regexes. It returns true on the first
        /// hit and false otherwise, and throws on an unknown type or comparator.
        /// </summary>
        protected bool MatchString(string s, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, ExtractionTypes.Dictionary dict)
        {
            // Null, empty or whitespace-only input never matches, whatever the comparator or
            // pattern.
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            Match m = null;
            switch (matchObjectType)
            {
                // Fixed text is compared after upper-casing both sides, so Contains "inv" on
                // "Invoice 12" compares "INVOICE 12" with "INV" and matches.
                case MatchObjectTypes.FIXED:
                    if (!string.IsNullOrEmpty(s))
                    {
                        switch (matchComparator)
                        {
                            case MatchComparators.Contains:
                                return s.ToUpper().Contains(matchObject.ToUpper());
                            case MatchComparators.EndsWith:
                                return s.ToUpper().EndsWith(matchObject.ToUpper());
                            case MatchComparators.Equals:
                                return s.ToUpper().Equals(matchObject.ToUpper());
                            case MatchComparators.StartsWith:
                                return s.ToUpper().StartsWith(matchObject.ToUpper());
                            default:
                                throw new Exception("Unknown MatchComparator : " + matchComparator.ToString());
                        }
                    }
                    return false;
                case MatchObjectTypes.REGEX:
                    if (!string.IsNullOrEmpty(s))
                    {
                        // The comparator is turned into anchors around the user's regex, so Equals
                        // on "ab" becomes \A(?:ab)\z and matches "AB" but not "abc".
                        Regex r = new Regex(HandleMatchComparatorRegex(matchObject, matchComparator), RegexOptions.IgnoreCase);
                        m = r.Match(s);
                        return m.Success;
                    }
                    return false;
                // Dictionary match: each non-empty line of the dictionary file is a regex, wrapped
                // by the comparator like a REGEX pattern. The first line that matches s makes the
                // whole match succeed.
                case MatchObjectTypes.DICTIONARY:
                    string[] lines = null;
                    try
                    {
                        // The file is read again on every call, with up to five attempts. The
                        // thread sleeps one second between failed attempts, so a call can block
                        // about four seconds before the last error is rethrown.
                        int iRetry = 0;
                        while (iRetry < 5)
                        {
                            try
                            {
                                // The path is resolved relative to the dictionary's project, and
                                // the file is decoded as ISO-8859-1 (Latin-1).
                                lines = File.ReadAllLines(ProjectsCollection.ParseRelativePath(dict.ConnectionString, dict.ProjectId), System.Text.Encoding.GetEncoding("iso-8859-1"));
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Only this one HResult is retried; any other read error leaves
                                // the loop at once.
                                if (ex.HResult != -2147024864) { throw; } //This exception, The process cannot access the etc. etc...
                                iRetry++;
                                if (iRetry < 5)
                                {
                                    Thread.Sleep(1000); //Wait for 1 seconds
                                }
                                else { throw; }
                            }
                        }

                        foreach (string line in lines)
                        {
                            // Blank lines are skipped; an empty line used as a Contains regex
                            // would match every string.
                            if (!string.IsNullOrEmpty(line))
                            {
                                Regex r = new Regex(HandleMatchComparatorRegex(line, matchComparator), RegexOptions.IgnoreCase);
                                m = r.Match(s);
                                if (m.Success) { return m.Success; }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    return false;
                default:
                    throw new Exception("Unknown MatchObjectType : " + matchObjectType.ToString());
            }
        }
        /// <summary>
        /// Wraps a regex so that it acts like the comparator. Contains leaves it unanchored,
        /// EndsWith appends $, StartsWith prepends \A, and Equals wraps it in \A...\z. The text is
        /// grouped first, so every branch of an alternation such as "a|b" is anchored.
        /// </summary>
        protected string HandleMatchComparatorRegex(string line, MatchComparators matchComparator)
        {
            string pattern = "";
            switch (matchComparator)
            {
                case MatchComparators.Contains:
                    pattern = line;
                    break;
                case MatchComparators.EndsWith:
                    // For example, EndsWith on "pdf" gives (?:pdf)$, which matches "FILE.PDF"
                    // because of IgnoreCase.
                    pattern = "(?:" + line + ")$";
                    break;
                case MatchComparators.Equals:
                    pattern = @"\A(?:" + line + @")\z";
                    break;
                case MatchComparators.StartsWith:
                    pattern = @"\A(?:" + line + ")";
                    break;
                default:
                    throw new Exception("Unknown MatchComparator : " + matchComparator.ToString());
            }
            return pattern;
        }

        /// <summary>
        /// Creates the shared PatternTypeObject element; derived types call this first and then
        /// append their own child elements to it.
        /// </summary>
        public virtual XmlElement SaveToXml(XmlDocument xml)
        {
            return xml.CreateElement("PatternTypeObject");
        }

        /// <summary>
        /// The base has no settings to read, so it returns itself unchanged; overrides call it
        /// first and then read their own fields.
        /// </summary>
        public virtual PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            return this;
        }

        /// <summary>
        /// The base has no rules to check, and an empty list means valid.
        /// </summary>
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {
            return new List<ValidateResult>();
        }

        /// <summary>
        /// Copy-paste hooks: StoreItems snapshots referenced items, UpdateFromStored applies them
        /// on paste, and UnStoreItems releases them. All three are empty here because the base
        /// references nothing.
        /// </summary>
        public virtual void StoreItems()
        {
        }

        public virtual void UnStoreItems()
        {
        }

        public virtual void UpdateFromStored(RulePasteLogic logic)
        {
        }
    }
}
