/*
 * Finds text matching the locator's regex patterns, both in plain strings and in workflow
 * documents. For documents it picks a source by file extension: a Word, Excel or PowerPoint
 * reader, text already stored or pulled from a PDF, or recognition with a chosen profile. Execute
 * widens page ranges for the run, gathers each document's alternatives into one list, filters
 * them, then stores and returns them. Static events tie the locator to a settings host: one
 * resolves the recognition profile by id, and two receive the profile when a rule is pasted.
 * StoreItems copies the profile into StoredProfile, and UpdateFromStored later hands it to those
 * events.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRecognition;
using CEActRecognition.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Text.RegularExpressions;
using CECommon.Settings;
using System.Xml;
using Path = System.IO.Path;

namespace CEActExtraction.Settings.ExtractionTypes
{
	[Serializable]
    public class FormatLocator : BaseLocator
    {
        /// <summary>
        /// Event subscribed to by ExtractionSettings to retrieve anchor OCR settings by Id
        /// </summary>
        public static event Func<Guid, BaseRecognitionSettings> GetExtractionOcrSettings;
		/// <summary>
		/// Raised by UpdateFromStored for NewName and NewNumberedName with a non-null stored
		/// profile; the flag is true only for NewNumberedName, and a subscriber must be attached
		/// before such a paste.
		/// </summary>
		public static event Action<SettingsProfile, bool> AddProfileGlobal;
		/// <summary>
		/// Raised by UpdateFromStored for Overwrite, with whatever StoredProfile holds, including
		/// null.
		/// </summary>
		public static event Action<SettingsProfile> ReplaceProfileGlobal;

        #region Constructors

        public FormatLocator() : base()
        {
        }

        #endregion Constructors

        #region Public Properties

        public override LocatorTypes LocatorType => LocatorTypes.Format;

        /// <summary>
        /// OcrExisting never runs recognition and rethrows PDF text errors; OcrAll skips reuse of
        /// PDF text; any other value tries PDF text first and falls back to recognition.
        /// </summary>
        public LocatorOcrTypes LocatorOcrType { get; set; }

        private Guid ocrSettingsId;
        /// <summary>
        /// The lookup passes Guid.Empty to the handler, so the handler's answer for an empty id
        /// becomes the stored id.
        /// </summary>
        public Guid OcrSettingsId
		{
			get
			{
                // An empty id is resolved once through the event handler, and the result is cached
                // in the field. With no subscriber the id stays empty.
                if (ocrSettingsId == Guid.Empty)
                    ocrSettingsId = GetExtractionOcrSettings?.Invoke(ocrSettingsId)?.Id ?? Guid.Empty;
				return ocrSettingsId;
			}
			set
			{
				ocrSettingsId = value;
			}
		}

		/// <summary>
		/// With a subscriber the profile is looked up by the raw field, without the property's
		/// empty-id resolution; without one, the copy saved by StoreItems is returned.
		/// </summary>
		public SettingsProfile OcrSettings
		{
			get
			{
                if (GetExtractionOcrSettings != null)
                    return GetExtractionOcrSettings(ocrSettingsId);
                else
                    return this.StoredProfile;
			}
		}

		/// <summary>
		/// Passed to every OcrReader search made on PDF text or recognition results.
		/// </summary>
		public bool AnchorsInZone { get; set; }

        /// <summary>
        /// Requires the profile to be a BaseRecognitionSettings; with any other type the as-cast
        /// yields null and reading RecogEngineSettings throws.
        /// </summary>
        public override bool IsRecognitionAbbyy
        {
            get { return (OcrSettings as BaseRecognitionSettings).RecogEngineSettings is OcrEngineAbbyySettings; }
        }

        /// <summary>
        /// Requires OcrSettings to be non-null.
        /// </summary>
        public override string RecogProfileName => OcrSettings.Name;

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Item2 is an optional OcrResult from the native read, which callers add to the first
        /// media item so later searches on that document can reuse it.
        /// </summary>
        private (List<IAlternative>, OcrResult) PerformSearch(BaseTextReader reader, string sFileName, bool stopOnFirst)
        {
           return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, stopOnFirst);
        }

        /// <summary>
        /// Plain strings and documents are filtered in separate FilterAlternatives calls, and both
        /// results go into one list. Documents are chosen by a case-insensitive fileCriteria match
        /// on OriginalFileName, and documents without a name are always included.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            if (progress != null) progress.Report(new ProgressMessage("Executing format locator: " + Name, processId));

			var alternativesToReturn = new List<IAlternative>();

			// This check runs before any page range is changed, so nothing needs restoring when it
			// throws.
			if (this.Patterns.Where(p => p.Enabled).Count() == 0)
				throw new Exception("Locator contains no enabled patterns");

			// Both page ranges are saved here because ignorePageRestrictions widens them to "1-N"
			// on shared settings objects. They are put back after the search, also when it is
			// cancelled or fails, on the profile they were read from.
			var searchablePages = Region.SearchablePages;
			var ocrProfile = OcrSettings as BaseRecognitionSettings;
			// "1-N" is only a placeholder to save here; the finally block restores the profile
			// range only when the region exists.
			var ocrSearchablePages = ocrProfile?.Region?.SearchablePages ?? "1-N";
			try
			{
			if (ignorePageRestrictions)
			{
				// A profile that is not found, or has no region, has no page range to widen.
				Region.SearchablePages = "1-N";
				if ((OcrSettings as BaseRecognitionSettings)?.Region != null)
					(OcrSettings as BaseRecognitionSettings).Region.SearchablePages = "1-N";
			}
            List<IAlternative> extractionAlternatives = new List<IAlternative>();
            if (targetText != null)
            {
				var reader = new OcrReader();
				foreach (var t in targetText)
				{
                    // Each string is searched with the patterns alone; no region, anchors or
                    // exclusion patterns apply.
                    var alts = reader.SearchRegex(t, Patterns, IgnoreEmptyAlternatives, stopOnFirst);
					if (alts != null)
						extractionAlternatives.AddRange(alts);
				}
                // Cleared so the document results below are filtered on their own and no string
                // alternative passes through FilterAlternatives twice.
                alternativesToReturn.AddRange(FilterAlternatives(extractionAlternatives, progress, processId, ct, docProcess));
                extractionAlternatives.Clear();
            }

            if (docs != null)
            {
                // The default ".*" matches every name; an invalid pattern throws inside the try,
                // so page ranges are still restored.
                Regex fileCriteriaRx = new Regex(fileCriteria, RegexOptions.IgnoreCase);

                foreach (WorkflowDocument workflowDoc in docs)
                {
                    // A successful result with a profile id is preferred over one with an empty
                    // id. For example, a PDF text result (empty id) plus a recognition result with
                    // id X gives X. The new id stays on the locator after Execute and applies to
                    // later documents.
                    if (UseFirstAvailableOcrResult)
                    {
                        var ocrRes = workflowDoc.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Success && p.ProfileId != default);
                        if (ocrRes == null)
                        {
                            ocrRes = workflowDoc.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Success);
                        }

                        if (ocrRes != null)
                            OcrSettingsId = ocrRes.ProfileId;
                    }

                    // extractionAlternatives only grows at the end of each document's pass, so the
                    // loop stops before the next document once an earlier one produced a hit.
                    if (stopOnFirst && extractionAlternatives.Any())
                        break;

                    if (string.IsNullOrWhiteSpace(workflowDoc.OriginalFileName) || fileCriteriaRx.IsMatch(workflowDoc.OriginalFileName))
                    {
                        ct.ThrowIfCancellationRequested();

                        if (workflowDoc == null)
                            continue;
                        // The comparison is case-sensitive, so only an exact ".none" extension is
                        // skipped.
                        if (Path.GetExtension(workflowDoc.StoredFullName).Equals(".none"))
							continue;

						var alternatives = new List<IAlternative>();
						bool alreadyDone = false;
						//check file type and perform ocr as necessary...

						string ext = Path.GetExtension(workflowDoc.StoredFullName).ToUpper().Replace(".", "").Replace("TIFF", "TIF").Replace("JPEG", "JPG");
						// Worked example: ".Tiff" becomes "TIF", ".jpeg" becomes "JPG", and ".htm"
						// becomes "HTM" and then "HTML"; ".html" is already "HTML" and does not
						// end with "HTM".
						if (ext.EndsWith("HTM"))
							ext = ext.Replace("HTM", "HTML");

						//if supported type
						if (Enum.GetNames(typeof(SupportedFileFormats)).Where(p => p.Equals(ext)).Any())
						{
							// Extensions are matched exactly against enum member names. A file
							// whose extension names no SupportedFileFormats member adds nothing,
							// and no recognition is tried for it.
							if (Enum.GetNames(typeof(SupportedFileFormatsWord)).Where(p => p.Equals(ext)).Any())
							{
								// The exception leaves Execute entirely, skipping any remaining
								// documents; the finally block still restores page ranges.
								if (Anchors.Any())
									throw new Exception("Format locator " + this.Name + " contains anchors and cannot be used on a doc(x)");

								var results = PerformSearch(new WordReader(), workflowDoc.StoredFullName, stopOnFirst);
								alternatives = results.Item1;
								if (results.Item2 != null)
									workflowDoc.Media[0].OcrResults.Add(results.Item2);
								alreadyDone = true;
							}

							if (Enum.GetNames(typeof(SupportedFileFormatsExcel)).Where(p => p.Equals(ext)).Any())
							{
								if (Anchors.Any())
									throw new Exception("Format locator " + this.Name + " contains anchors and cannot be used on a xls(x)");

                                //This will find tables using the native library
                                var ocrres = workflowDoc.Media[0].OcrResults.FirstOrDefault(p => p.ResultType == RecogResultTypes.Success && p.ProfileId == default);
                                // A successful result with an empty profile id counts as an
                                // earlier native read of the workbook, so its pages are searched
                                // instead of opening the file again.
                                if (ocrres == null)
                                {
                                    // Only this Excel read lets the account's
                                    // PreventRuleStopOnFirst turn stopOnFirst off.
                                    var results = PerformSearch(new ExcelReader(), workflowDoc.StoredFullName, stopOnFirst && !(docProcess?.Account?.PreventRuleStopOnFirst ?? false));
                                    alternatives = results.Item1;
                                    if (results.Item2 != null)
                                        workflowDoc.Media[0].OcrResults.Add(results.Item2);
                                }
                                else
                                {
                                    //If the document is already run through OCR then simply search the contents
                                    OcrReader ocrReader = new OcrReader();
                                    // With stopOnFirst, the loop ends after the first sheet that
                                    // yields any alternative.
                                    foreach (var ocrPage in ocrres.Pages)
                                    {
                                        var resAlts = ocrReader.SearchRegex(ocrPage.PlainText, Patterns, IgnoreEmptyAlternatives, stopOnFirst);
                                        // The page is the sheet the text came from, as in a fresh read.
                                        resAlts?.ForEach(a => a.PageIndex = ocrPage.PageIndex);
                                        if (resAlts != null)
                                            alternatives.AddRange(resAlts);

                                        if (stopOnFirst && alternatives.Any())
                                            break;
                                    }
                                }
								// Set on both Excel branches, so Excel files never reach the PDF
								// or recognition steps.
								alreadyDone = true;
							}

							if (Enum.GetNames(typeof(SupportedFileFormatsPowerPoint)).Where(p => p.Equals(ext)).Any())
							{
								if (Anchors.Any())
									throw new Exception("Format locator " + this.Name + " contains anchors and cannot be used on a ppt(x)");

								var results = PerformSearch(new PptReader(), workflowDoc.StoredFullName, stopOnFirst);
								alternatives = results.Item1;
								if (results.Item2 != null)
									workflowDoc.Media[0].OcrResults.Add(results.Item2);
								alreadyDone = true;
							}

							// Any failure while reading or extracting PDF text is handled by the
							// catch below rather than ending the document.
							try
							{
								// OcrAll skips this block, so PDFs in that mode always go through
								// recognition.
								if (ext.Equals("PDF") && LocatorOcrType != LocatorOcrTypes.OcrAll)
								{
									// Find any text from pdf already extracted in previous search, if so, use this instead
									var ocrRes = workflowDoc.Media[0].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(default(Guid)));

									// Extract text from pdf if not already done so
									if ((Global.ExecutingAssembly != ExecutingAssembly.IntellisortProcessPdfsIpe) &&
                                        ocrRes == null &&
                                        new PdfReader().IsPdfImageAndText(workflowDoc.StoredFullName))
                                    {
										ocrRes = new PdfReader().ExtractWords(workflowDoc.StoredFullName, !workflowDoc.Media[0].IsGenerated);

										if (ocrRes != null)
											workflowDoc.Media[0].OcrResults.Add(ocrRes);
									}

                                    // If found previous text, perform search using found text instead of performing '.ocr-self'
                                    if (ocrRes != null)
                                    {
										// Unlike the plain-text searches, this one applies the
										// region, anchors and exclusion patterns, and passes 0
										// where the recognition path passes the media index.
										var thisAlternatives = new OcrReader().SearchRegex(ocrRes, Patterns, Region, Anchors, AnchorIgnoreChars, ExcludePatterns, IgnoreEmptyAlternatives, 0, AnchorsInZone, stopOnFirst);
                                        if (thisAlternatives != null)
                                            alternatives.AddRange(thisAlternatives);
										// Set only when text was found, so a PDF with no stored or
										// extractable text falls through to recognition unless the
										// mode is OcrExisting.
										alreadyDone = true;
									}
								}
							}
							catch (Exception)
							{
								// Under OcrExisting there is no recognition fallback, so the error
								// leaves Execute. Other modes report it and continue with
								// alreadyDone still false, which lets recognition run.
								if (LocatorOcrType == LocatorOcrTypes.OcrExisting)
									throw;
								else
								{
									progress?.Report(new ProgressMessage("Error extracting existing text from '" + workflowDoc.StoredFullName + "'. Performing Ocr instead."));
								}
							}

							//If performing all files has no specified profileId
							if (LocatorOcrType != LocatorOcrTypes.OcrExisting && !alreadyDone)
							{
								// Only when every media item already holds a result for this profile
								// is each searched from stored results and none recognised again.
								if (!workflowDoc.Media.All(m => m.OcrResults.Any(p => p.ProfileId.Equals(ocrSettingsId))))
								{
									//Ocr any media with specified profile and perform search on them as appropriate
									for (int m = 0; m < workflowDoc.Media.Count; m++)
									{
										OcrResult ocrRes = workflowDoc.Media[m].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(ocrSettingsId));
										if (ocrRes != null)
										{
											// The media index m is passed where the PDF path
											// passes 0.
											var thisAlternatives = new OcrReader().SearchRegex(ocrRes, Patterns, Region, Anchors, AnchorIgnoreChars, ExcludePatterns, IgnoreEmptyAlternatives, m, AnchorsInZone);
                                            if (thisAlternatives != null)
                                                alternatives.AddRange(thisAlternatives);
										}
										else
										{
											// Recognition runs on the whole stored file each time
											// a media item lacks a result for this profile; the
											// returned results are attached to media m.
											var ocr =  new Recognizer(progress, processId, ct).PerformOcr(workflowDoc.StoredFullName, OcrSettings as OcrSettings, null, docProcess, workflowDoc, true);
											// Distinct relies on OcrResult's own equality, which
											// is reference equality unless that type overrides
											// Equals.
											workflowDoc.Media[m].OcrResults.AddRange(ocr);
											//Remove dupes
											workflowDoc.Media[m].OcrResults = workflowDoc.Media[m].OcrResults.Distinct().ToList();

                                            // Only the returned result for this profile id is
                                            // searched, even when recognition returned others.
                                            var thisAlternatives = new OcrReader().SearchRegex(ocr.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId)), Patterns, Region, Anchors, AnchorIgnoreChars, ExcludePatterns, IgnoreEmptyAlternatives, m, AnchorsInZone);
                                            if (thisAlternatives != null)
                                                alternatives.AddRange(thisAlternatives);
                                        }
									}
									//End loop to ocr all media
								}
								else
								{
									//already run ocr, use results
									for (int m = 0; m < workflowDoc.Media.Count; m++)
									{
										// Every media item is searched from its stored result for
										// this profile, each with its own index m.
										var ocrRes = workflowDoc.Media[m].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId));
                                        var thisAlternatives = new OcrReader().SearchRegex(ocrRes, Patterns, Region, Anchors, AnchorIgnoreChars, ExcludePatterns, IgnoreEmptyAlternatives, m, AnchorsInZone);
                                        if (thisAlternatives != null)
                                            alternatives.AddRange(thisAlternatives);
									}
								}

								alreadyDone = true;
							}

                            // Guards against a reader returning null for Item1, which would make
                            // AddRange throw.
                            if (alternatives != null)
                                extractionAlternatives.AddRange(alternatives);
                        }
                    }
                }
                // All document alternatives are filtered together once, after the loop.
                alternativesToReturn.AddRange(FilterAlternatives(extractionAlternatives, progress, processId, ct, docProcess));
            }
			}
			finally
			{
            Region.SearchablePages = searchablePages;
			if (ocrProfile?.Region != null)
				ocrProfile.Region.SearchablePages = ocrSearchablePages;
			}

			// Reached only on normal completion; a thrown exception leaves the previous
			// StoredAlternatives unchanged.
			StoredAlternatives = alternativesToReturn;
			return alternativesToReturn;
        }

        /// <summary>
        /// Any mode that may run recognition needs a profile that is found and is not the default
        /// one.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> results = base.Validate();

            if (LocatorOcrType != LocatorOcrTypes.OcrExisting)
                if (OcrSettings == null || OcrSettings.IsDefault)
                    results.Add(new ValidateResult("Ocr was enabled but no profile selected"));

            return results;
        }

        #endregion Public Methods

        #region Settings XML

        /// <summary>
        /// The id is written through the property, so an empty id is first resolved through the
        /// lookup event and the resolved id is saved.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement el = xml.CreateElement("LocatorOcrType");
            // The mode is stored as its integer value, so renumbering the enum changes what older
            // XML loads as.
            el.InnerText = ((int)LocatorOcrType).ToString();
            xnMain.AppendChild(el);

            el = xml.CreateElement("OcrSettingsId");
            el.InnerText = OcrSettingsId.ToString();
            xnMain.AppendChild(el);

            return xnMain;
        }

        /// <summary>
        /// The id is assigned through the setter, so no lookup happens while loading.
        /// </summary>
        public override CECommon.Interfaces.ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            LocatorOcrType = (LocatorOcrTypes)SettingsLoader.LoadInteger(xnMain, "LocatorOcrType", optional);
            OcrSettingsId = SettingsLoader.LoadGuid(xnMain, "OcrSettingsId", optional);

			return this;
        }

        #endregion Settings XML

        /// <summary>
        /// Without a subscriber, OcrSettings returns StoredProfile itself, so this reassigns the
        /// existing copy.
        /// </summary>
        public override void StoreItems()
		{
			base.StoreItems();

			// The profile is copied onto the locator so a pasted rule brings it along; a locator
			// whose profile is not found stores none.
			StoredProfile = OcrSettings;
			OcrSettings?.StoreItems();
		}

		/// <summary>
		/// The base update runs first, and the profile's own update runs last, after the id has
		/// been repointed. Paste modes not listed in the switch leave the id and the global
		/// profiles unchanged.
		/// </summary>
		public override void UpdateFromStored(RulePasteLogic logic)
		{
			base.UpdateFromStored(logic);

			switch (logic)
			{
				// For both NewName and NewNumberedName, the id is repointed to
				// StoredProfile.Id after the handler runs. The flag passed tells the handler
				// whether to force a new profile.
				case RulePasteLogic.NewName:
					if (StoredProfile != null)
					{
						AddProfileGlobal(StoredProfile, false);
						OcrSettingsId = StoredProfile.Id;
					}
					break;
				case RulePasteLogic.NewNumberedName:
					if (StoredProfile != null)
					{
						AddProfileGlobal(StoredProfile, true);
						OcrSettingsId = StoredProfile.Id;
					}
					break;
				case RulePasteLogic.Overwrite:
					// The id is kept, so the locator keeps pointing at the profile that the
					// handler replaces.
					ReplaceProfileGlobal(StoredProfile);
					break;
			}

			StoredProfile?.UpdateFromStored(logic);
		}

		/// <summary>
		/// Reading OcrSettingsId can trigger the lookup event when the id is empty.
		/// </summary>
		public override bool HasProfileId(Guid id)
		{
			if (base.HasProfileId(id))
				return true;

			return OcrSettingsId.Equals(id);
		}

		/// <summary>
		/// Only an exact match of the current id is replaced; other ids are left to the base class.
		/// </summary>
		public override void ReplaceProfileId(Guid oldId, Guid newId)
		{
			base.ReplaceProfileId(oldId, newId);

			if (OcrSettingsId.Equals(oldId))
				OcrSettingsId = newId;
		}
	}
}
