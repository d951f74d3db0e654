/*
 * Matches an import by running a configured locator over a chosen part of it: the subject, body
 * lines, HTML body, file names or the attached documents. Each value the locator returns is then
 * tested with the base MatchString. The locator is held by id and looked up in LocatorsCollection
 * on every access. The matching value, or else the first value found, is recorded on the import
 * under the locator's name. Copy-paste uses StoreLocator, UpdateLocatorFromStored and
 * UnStoreLocator, in that order, instead of the base hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using RestSharp;
using CECommon;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using System.Xml.XPath;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    [Serializable]
    public class PatternTypeLocator : PatternTypeSimple
    {
        /// <summary>
        /// Saved to XML as integers, so the numbers must stay stable; BodyHtml and FileNames follow
        /// Subject as 3 and 4.
        /// </summary>
        public enum TargetTypes
        {
            BodySubjectFileNames = -2,
            BodySubjectFiles = -1,
            Files = 0,
            Body = 1,
            Subject = 2,
            BodyHtml,
            FileNames
        }

        private TargetTypes targetType;
        private string fileCriteria;
        /// <summary>
        /// Guid.Empty means no locator is set; Locator then returns null without a lookup.
        /// </summary>
        private Guid locatorId { get; set; }


        /// <summary>
        /// Ignores Guid.Empty like the other id setters, so only Locator = null clears the id.
        /// </summary>
        public Guid LocatorId { get => locatorId; set { if (!value.Equals(default)) { locatorId = value; } } }

        /// <summary>
        /// Reading this property can also write it: with no resolvable locator, or one whose type
        /// is Undefined, the field is reset to Files. A saved target type is lost once it is read
        /// in that state.
        /// </summary>
        public TargetTypes TargetType { get { if (this.Locator == null || this.Locator.LocatorType == LocatorTypes.Undefined) { targetType = TargetTypes.Files; } return targetType; } set { targetType = value; } }
        /// <summary>
        /// Null or empty criteria read back as ".*", so saving stores ".*" instead of an empty
        /// value.
        /// </summary>
        public string FileCriteria { get { if (string.IsNullOrEmpty(fileCriteria)) { return ".*"; } return fileCriteria; } set { fileCriteria = value; } }
        public BaseLocator Locator { get { if (this.locatorId.Equals(default)) { return null; } return LocatorsCollection.GetItem(this.locatorId); } set { if (value is null) { this.locatorId = default; return; } this.locatorId = value.Id; } }

        /// <summary>
        /// The locator's alternatives are tried in order, and the first one that MatchString
        /// accepts decides the match; a null result list means no match.
        /// </summary>
        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType, MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            bool bStopOnFirst = matchObject.Equals(".*"); //Because of performance we search for all matches by default, only when the default (first match) is used we quit on the first match.
            var alternatives = RunLocator(info, progress, ct, ignorePageRestrictions, docProcess, bStopOnFirst);
            var alternative = alternatives != null ? alternatives.FirstOrDefault(alt => MatchString(alt.Value, matchObjectType, matchComparator, matchObject, dict)) : null;
            // Records the matched value, or the first alternative's value when none matched, so a
            // failed match can still leave a record.
            StoreRuleLocatorPatternMatch(info, alternative?.Value ?? alternatives?.FirstOrDefault()?.Value);
            return alternative != null;
        }

        /// <summary>
        /// Passes the locator text lines (first argument), documents (second argument), or both,
        /// according to TargetType, and returns whatever the locator produces.
        /// </summary>
        private List<IAlternative> RunLocator(IImportInfo iinfo, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions, IDocumentProcess docProcess, bool isStopOnFirst)
        {
            List<IAlternative> alternatives = null;
            switch (this.TargetType)
            {
                case TargetTypes.Body:
                    // Splits on Environment.NewLine only, trimming entries and dropping empty
                    // ones, so the locator sees one entry per non-blank body line.
                    alternatives = this.Locator.Execute(iinfo.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(), null, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.BodyHtml:
                    // The HTML body is passed whole, as a single entry.
                    alternatives = this.Locator.Execute(new List<string>() { iinfo.BodyHtml }, null, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.Subject:
                    alternatives = this.Locator.Execute(new List<string>() { iinfo.Subject }, null, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.FileNames:
                    // Passes the full OriginalFileName values, directory included;
                    // BodySubjectFileNames instead strips them to the file name.
                    alternatives = this.Locator.Execute(iinfo.Children.Select(p => p.OriginalFileName).ToList(), null, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.Files:
                    // Only the child documents are passed, with no text lines.
                    alternatives = this.Locator.Execute(null, iinfo.Children, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.BodySubjectFiles:
                    // The subject comes first, then the body lines; the child documents are passed
                    // alongside them.
                    List<string> subjectAndBody = new List<string>() { iinfo.Subject };
                    subjectAndBody.AddRange(iinfo.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    alternatives = this.Locator.Execute(subjectAndBody, iinfo.Children, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                case TargetTypes.BodySubjectFileNames:
                    // Subject, body lines, then each child's file name without its directory, all
                    // as text; no documents are passed.
                    List<string> subjectBodyAndFileNames = new List<string>() { iinfo.Subject };
                    subjectBodyAndFileNames.AddRange(iinfo.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                    subjectBodyAndFileNames.AddRange(iinfo.Children.Select(p => System.IO.Path.GetFileName(p.OriginalFileName)).ToList());
                    alternatives = this.Locator.Execute(subjectBodyAndFileNames, null, 0, progress, ct, ignorePageRestrictions, FileCriteria, docProcess, isStopOnFirst);
                    break;
                default:
                    throw new Exception("Unknown locator target type: " + this.TargetType.ToString());
            }
            return alternatives;
        }

        /// <summary>
        /// Records only on an ImportInfo without a MatchedContainer, and only non-blank values; the
        /// list is created on first use. For example, the value "12345" with TargetType Body is
        /// stored as "12345 (Body)" under the locator's name.
        /// </summary>
        private void StoreRuleLocatorPatternMatch(IImportInfo iinfo, string alternativeValue)
        {
            if (iinfo is ImportInfo importInfo && importInfo.MatchedContainer is null && !string.IsNullOrWhiteSpace(alternativeValue))
            {
                importInfo.RuleLocatorPatternMatches ??= [];
                importInfo.RuleLocatorPatternMatches.Add(new KeyValuePair<string, string>(Locator.Name, $"{alternativeValue} ({TargetType})"));
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xePatternType = base.SaveToXml(xml);

            XmlElement xmlChild = xml.CreateElement("LocatorId");
            xmlChild.InnerText = this.LocatorId.ToString();
            xePatternType.AppendChild(xmlChild);

            xmlChild = xml.CreateElement("FileCriteria");
            xmlChild.InnerText = this.FileCriteria;
            xePatternType.AppendChild(xmlChild);

            xmlChild = xml.CreateElement("TargetType");
            // Stored as the enum's integer value, which LoadFromXml reads back with a cast.
            xmlChild.InnerText = ((int)this.TargetType).ToString();
            xePatternType.AppendChild(xmlChild);

            return xePatternType;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            this.LocatorId = SettingsLoader.LoadGuid(xnMain, "LocatorId", optional);
            this.FileCriteria = SettingsLoader.LoadString(xnMain, "FileCriteria", optional);
            // The cast accepts any integer, and the TargetType getter may still replace it with
            // Files when no usable locator is set.
            this.TargetType = (TargetTypes)SettingsLoader.LoadInteger(xnMain, "TargetType", optional);
            return this;
        }

        /// <summary>
        /// Snapshot taken by StoreLocator and read by UpdateLocatorFromStored; null when nothing is
        /// stored.
        /// </summary>
        public BaseLocator StoredLocator { get; set; }
        /// <summary>
        /// Captures the resolved locator and lets it store its own nested items; does nothing when
        /// no locator resolves.
        /// </summary>
        public virtual void StoreLocator()
        {
            if (this.Locator != null)
            {
                this.StoredLocator = this.Locator;
                this.StoredLocator.StoreItems();
            }
        }
        /// <summary>
        /// Releases the locator's nested items, then drops the snapshot.
        /// </summary>
        public virtual void UnStoreLocator()
        {
            if (this.StoredLocator != null)
            {
                this.StoredLocator.UnStoreItems();
                this.StoredLocator = null;
            }
        }

        /// <summary>
        /// Paste step for the locator. With NewName and NewNumberedName the id is taken from the
        /// stored locator after it has been added globally, and Overwrite keeps the current id.
        /// </summary>
        public virtual void UpdateLocatorFromStored(RulePasteLogic logic)
        {
            if (this.StoredLocator != null)
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        LocatorsCollection.AddItemGlobal(this.StoredLocator, false);
                        this.LocatorId = this.StoredLocator.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        LocatorsCollection.AddItemGlobal(this.StoredLocator, true);
                        this.LocatorId = this.StoredLocator.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        LocatorsCollection.ReplaceItemGlobal(this.StoredLocator);
                        break;
                }
                this.StoredLocator.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// Both errors can be reported together, each with Error weight, the Pattern object type
        /// and the caller's parentIds. Empty criteria always pass, because the getter turns them
        /// into ".*".
        /// </summary>
        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            List<ValidateResult> valres = new List<ValidateResult>();
            if (this.Locator == null) { valres.Add(new ValidateResult("Locator pattern has no valid locator set", ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Pattern, parentIds)); }
            try
            {
                Regex r = new Regex(this.FileCriteria);
            }
            catch (Exception ex)
            {
                valres.Add(new ValidateResult("Locator pattern does not contain valid file criteria : " + ex.Message, ValidateResult.Weights.Error, ValidateResult.ObjectTypes.Pattern, parentIds));
            }
            return valres;
        }
    }
}
