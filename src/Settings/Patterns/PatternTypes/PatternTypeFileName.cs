/*
 * Matches a workflow document when its file name, without the directory, fully matches a
 * configurable regex, ignoring case. The pattern is stored as a single XML child and is checked
 * for regex syntax during validation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    [Serializable]
    public class PatternTypeFileName : PatternTypeSimple
    {

        /// <summary>
        /// Expects info to be a WorkflowDocument. Pattern is inserted as regex text, not as a
        /// literal, so characters such as "." keep their regex meaning.
        /// </summary>
        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType,
            MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            WorkflowDocument wd = (info as WorkflowDocument);
            // Pattern is grouped and wrapped in \A...\z, so it must match the full name, each branch
            // of an alternation too. For example, "inv.*" matches "INV_1.pdf" but not "x_inv.pdf".
            return Regex.IsMatch(System.IO.Path.GetFileName(wd.OriginalFileName), @"\A(?:" + this.Pattern  + @")\z", RegexOptions.IgnoreCase);
        }

        public string Pattern { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xePatternType = base.SaveToXml(xml);

            XmlElement xmlChild = xml.CreateElement("Pattern");
            xmlChild.InnerText = this.Pattern;
            xePatternType.AppendChild(xmlChild);

            return xePatternType;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            this.Pattern = SettingsLoader.LoadString(xnMain, "Pattern", optional);
            return this;
        }

        /// <summary>
        /// Compiles Pattern without the anchors or IgnoreCase used in IsMatch, so this only checks
        /// syntax. Any compile error, including one for a null pattern, becomes a validation
        /// message.
        /// </summary>
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> valresults = new List<ValidateResult>();

            try
            {
                Regex r = new Regex(this.Pattern);
            }
            catch (Exception ex)
            {
                valresults.Add(new ValidateResult("Filename pattern is not valid: " + ex.Message));
            }

            return valresults;
        }
    }
}
