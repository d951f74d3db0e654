/*
 * Finds values for a locator by running barcode recognition on a document's pages and matching the
 * locator's patterns against the results. Execute walks the given documents and reuses barcode
 * results already stored on the pages for the selected profile, or produces and stores them. It
 * searches them with BarcodeReader, raises confidence, filters the matches and records them in
 * StoredAlternatives. The selected profile is reached by id through static events, so a handler
 * must be attached to GetExtractionBarcodeSettings before the id or profile is read. The id is
 * saved to XML and checked and remapped in profile lookups, and pasted profiles are added or
 * replaced through the other two static events.
 */
using CEActRecognition;
using CEActRecognition.Settings;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class BarcodeLocator : BaseLocator
    {
        public override LocatorTypes LocatorType => LocatorTypes.Barcode;

        /// <summary>
        /// Called with an id and returns the matching profile or null; the getter below also calls
        /// it with Guid.Empty and takes whatever profile comes back.
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetExtractionBarcodeSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        public BarcodeLocator() : base()
        {
        }

        private Guid barcodeSettingsId;
        public Guid BarcodeSettingsId
        {
            get
            {
                // An empty id is resolved lazily: the handler is asked with Guid.Empty and the
                // returned profile's id is cached. If the handler returns null, the field stays
                // empty and the next read asks again.
                if (barcodeSettingsId == Guid.Empty)
                {
                    barcodeSettingsId = GetExtractionBarcodeSettings.Invoke(barcodeSettingsId)?.Id ?? Guid.Empty;
                }
                return barcodeSettingsId;
            }
            set
            {
                barcodeSettingsId = value;
            }
        }

        /// <summary>
        /// Reads the backing field, not the property, so no lazy resolution happens here; each read
        /// invokes the event again and may return null.
        /// </summary>
        public SettingsProfile BarcodeSettings => GetExtractionBarcodeSettings.Invoke(barcodeSettingsId);

        public override string RecogProfileName => BarcodeSettings.Name;

        public override bool IsRecognitionAbbyy => (BarcodeSettings as BaseRecognitionSettings).RecogEngineSettings is BarcodeEngineAbbyySettings;

        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            List<IAlternative> result = new List<IAlternative>();

            progress?.Report(new ProgressMessage("Executing barcode locator: " + this.Name, processId, ProgressTypes.Info));

            // Checked before the page ranges are saved, so this throw has nothing to restore.
            if (this.Patterns.Count(p => p.Enabled) == 0)
            {
                throw new Exception("Locator contains no enabled patterns");
            }

            string currentSearchablePages = this.Region.SearchablePages;
            // Both page ranges are saved first so they are put back however the run ends.
            string currentSearchablePagesBarcode = (BarcodeSettings as BaseRecognitionSettings).Region.SearchablePages;

            try
            {
            // Opening both ranges to 1-N lets one run search every page; the finally block puts
            // the saved ranges back.
            if (ignorePageRestrictions)
            {
                this.Region.SearchablePages = "1-N";
                (BarcodeSettings as BaseRecognitionSettings).Region.SearchablePages = "1-N";
            }

            List<IAlternative> newAlternativesLocator = new List<IAlternative>();

            // process filenames
            if (targetText != null)
            {
                // File names are not searchable by barcode; throwing here still runs the finally
                // block that restores the page ranges.
                throw new Exception("Barcode locator cannot be executed on this target");
            }

            // process files
            if (files != null)
            {
                // Matched case-insensitively; the default .* accepts every name, and documents
                // with a blank original name are taken regardless of the pattern.
                Regex fileCrit = new Regex(fileCriteria, RegexOptions.IgnoreCase);

                foreach (WorkflowDocument wfDoc in files)
                {
                    // Checked before each document, so with stopOnFirst the loop ends after the
                    // first document that yields any match, counted before filtering.
                    if (stopOnFirst && newAlternativesLocator.Any())
                    {
                        break;
                    }
                    if (string.IsNullOrWhiteSpace(wfDoc.OriginalFileName) || fileCrit.IsMatch(wfDoc.OriginalFileName))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (wfDoc != null && !Path.GetExtension(wfDoc.StoredFullName).Equals(".none"))
                        {
                            List<IAlternative> newAlternativesFile = new List<IAlternative>();
                            // Recognition runs only when no page of the document has a stored
                            // result for this profile, and then every page is recognized. If any
                            // page already has one, the else branch reuses stored results and runs
                            // no recognition.
                            if (!wfDoc.Media.Any(q => q.OcrResults.Any(p => p.ProfileId.Equals(this.BarcodeSettingsId))))
                            {
                                for (int i = 0; i < wfDoc.Media.Count; i++)
                                {
                                    OcrResult ocrResult = wfDoc.Media[i].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(this.BarcodeSettingsId));
                                    if (ocrResult != null)
                                    {
                                        List<IAlternative> newAlternativesDoc = new BarcodeReader().SearchRegex(ocrResult, this.Patterns, this.Region, this.ExcludePatterns, this.IgnoreEmptyAlternatives, i, stopOnFirst);
                                        if (newAlternativesDoc != null)
                                        {
                                            newAlternativesFile.AddRange(newAlternativesDoc);
                                        }
                                    }
                                    else
                                    {
                                        // New results are kept on the page so a later run takes
                                        // the reuse path; Distinct then drops entries equal to
                                        // ones already present.
                                        List<OcrResult> barcodeResults = new Recognizer(progress, processId, ct).PerformBarcode(wfDoc.Media[i].FileName, BarcodeSettings as BarcodeSettings, null, docProcess, wfDoc);
                                        wfDoc.Media[i].OcrResults.AddRange(barcodeResults);
                                        wfDoc.Media[i].OcrResults = wfDoc.Media[i].OcrResults.Distinct().ToList();
                                        List<IAlternative> newAlternativesDoc = new BarcodeReader().SearchRegex(barcodeResults.FirstOrDefault(p => p.ProfileId.Equals(this.BarcodeSettingsId)), this.Patterns, this.Region, this.ExcludePatterns, this.IgnoreEmptyAlternatives, i, stopOnFirst);
                                        if (newAlternativesDoc != null)
                                        {
                                            newAlternativesFile.AddRange(newAlternativesDoc);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < wfDoc.Media.Count; i++)
                                {
                                    OcrResult ocrResult = wfDoc.Media[i].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(this.BarcodeSettingsId));
                                    // Pages with no stored result for the profile pass null to
                                    // SearchRegex here.
                                    List<IAlternative> newAlternativesDoc = new BarcodeReader().SearchRegex(ocrResult, this.Patterns, this.Region, this.ExcludePatterns, this.IgnoreEmptyAlternatives, i, stopOnFirst);
                                    if (newAlternativesDoc != null)
                                    {
                                        newAlternativesFile.AddRange(newAlternativesDoc);
                                    }
                                }
                            }
                            if (newAlternativesFile != null)
                            {
                                newAlternativesLocator.AddRange(newAlternativesFile);
                            }

                            // increase confidence of pattern by 100
                            newAlternativesFile.ForEach(p => p.Confidence += 100);

                            // Filtering sees the raised confidences, so a match found at 80 goes
                            // in at 180; only the matches that pass the filter reach the result.
                            result.AddRange(FilterAlternatives(newAlternativesFile, progress, processId, ct, docProcess));
                        }
                    }
                }
            }
            }
            finally
            {
            this.Region.SearchablePages = currentSearchablePages;
            (BarcodeSettings as BaseRecognitionSettings).Region.SearchablePages = currentSearchablePagesBarcode;
            }

            // Set only when the run completes; any exception above leaves the previous
            // StoredAlternatives in place.
            StoredAlternatives = result;

            return result;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Reading the property here resolves an empty id first, so the saved id is the
            // resolved one.
            XmlElement settings = base.SaveToXml(xml);
            XmlElement el = xml.CreateElement("BarcodeSettingsId");
            el.InnerText = this.BarcodeSettingsId.ToString();
            settings.AppendChild(el);
            return settings;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            this.BarcodeSettingsId = SettingsLoader.LoadGuid(xnMain, "BarcodeSettingsId", optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> validate = base.Validate();

            // A missing or default profile adds one message and ends validation.
            if (this.BarcodeSettings == null || this.BarcodeSettings.IsDefault)
            {
                validate.Add(new ValidateResult("No barcode recognition profile selected"));
                return validate;
            }

            return validate;
        }

        public override void StoreItems()
        {
            base.StoreItems();

            // Snapshots the current profile so UpdateFromStored can re-add or replace it after a
            // paste.
            this.StoredProfile = this.BarcodeSettings;
            this.BarcodeSettings?.StoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            base.UpdateFromStored(logic);

            switch (logic)
            {
                case RulePasteLogic.NewName when this.StoredProfile != null:
                    // The flag is false for NewName and true for NewNumberedName. After an add,
                    // the locator points at the stored profile's id. Overwrite keeps the current
                    // id, as does a paste with no stored profile.
                    AddProfileGlobal.Invoke(this.StoredProfile, false);
                    this.BarcodeSettingsId = this.StoredProfile.Id;
                    break;
                case RulePasteLogic.NewNumberedName when this.StoredProfile != null:
                    AddProfileGlobal.Invoke(this.StoredProfile, true);
                    this.BarcodeSettingsId = this.StoredProfile.Id;
                    break;
                case RulePasteLogic.Overwrite:
                    ReplaceProfileGlobal.Invoke(this.StoredProfile);
                    break;
            }

            // Runs after any add or replace so the profile's own stored items are restored with
            // the same paste logic.
            this.StoredProfile?.UpdateFromStored(logic);
        }

        public override bool HasProfileId(Guid id)
        {
            // Base ids are checked first; the barcode profile id is compared last, through the
            // property, so an empty id is resolved before comparing.
            if (base.HasProfileId(id))
            {
                return true;
            }
            else
            {
                return this.BarcodeSettingsId.Equals(id);
            }
        }

        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            base.ReplaceProfileId(oldId, newId);
            // Only a matching id is swapped; any other id is left as it is.
            if (this.BarcodeSettingsId.Equals(oldId))
            {
                this.BarcodeSettingsId = newId;
            }
        }
    }
}
