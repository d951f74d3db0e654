/*
 * Runs spaCy named-entity recognition over document pages and stores each entity as alternatives
 * in the Fields whose name matches its label. Execute widens page restrictions, then for each
 * document whose name passes fileCriteria it gets page words. It uses the PDF's embedded text,
 * cached under the default Guid profile, or else OCR results cached under OcrSettingsId. It then
 * runs the pipeline on each page's joined text. AddAlternativesFromSpacyResult maps each entity's
 * character offsets back to OCR words. Results are read from Fields, not from the return value,
 * and are cleared per document.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRecognition;
using CEActRecognition.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;

namespace CEActExtraction.Settings.ExtractionTypes;

[Serializable]
public class NlpLocator : FormatLocator, INlpLocator, ILocator, IGuidIdentified, IMigrate, ISettingsObject, IItemsFindReplace, IItemsCopyPaste
{
	public override LocatorTypes LocatorType => LocatorTypes.Nlp;

	public NlpLocator()
	{
		// Twelve default entity labels with fixed Ids; only PERSON is explicitly enabled, though
		// Execute searches every field.
		Fields = new List<INlpLocatorField>
		{
			new NlpLocatorField
			{
				Id = new Guid("A4DC23EB-F8FA-4960-9F25-EDECFB384CF5"),
				Name = "PERSON",
				IsEnabled = true
			},
			new NlpLocatorField
			{
				Id = new Guid("2193030B-B896-497A-B216-6F34F6EC340A"),
				Name = "FAC"
			},
			new NlpLocatorField
			{
				Id = new Guid("C785EC10-4BD6-48BE-8C95-3B91F8F37394"),
				Name = "DATE"
			},
			new NlpLocatorField
			{
				Id = new Guid("87A0173F-BCAF-439D-8D89-B0C6FF7C0B44"),
				Name = "LOC"
			},
			new NlpLocatorField
			{
				Id = new Guid("FA77C5C7-8DFE-4FC6-809A-0D75D3CEEC3F"),
				Name = "CARDINAL"
			},
			new NlpLocatorField
			{
				Id = new Guid("189AFC32-258D-42A8-9003-18E038F5E6C8"),
				Name = "ORG"
			},
			new NlpLocatorField
			{
				Id = new Guid("A9DD71A8-A9E4-4333-A04B-E34C4C190CC6"),
				Name = "GPE"
			},
			new NlpLocatorField
			{
				Id = new Guid("2FE31AC8-9C68-49AD-BA90-D3E08E02A1AA"),
				Name = "TIME"
			},
			new NlpLocatorField
			{
				Id = new Guid("A91856C9-BF34-4870-8663-131B01A84352"),
				Name = "WORK_OF_ART"
			},
			new NlpLocatorField
			{
				Id = new Guid("B67E7AAB-04D8-401A-8DDC-A5E17CBC833C"),
				Name = "QUANTITY"
			},
			new NlpLocatorField
			{
				Id = new Guid("B4A81C53-E5B2-47A3-A525-04823B95A82A"),
				Name = "LAW"
			},
			new NlpLocatorField
			{
				Id = new Guid("67CEEC88-1B16-490F-9E95-1D5FA6E41C46"),
				Name = "EVENT"
			}
		};
	}

	/// <summary>
	/// Each field's Name is compared case-insensitively with spaCy entity labels, and each field's
	/// Results receives that label's matches.
	/// </summary>
	public List<INlpLocatorField> Fields { get; set; }

	/// <summary>
	/// Passed to Spacy.For to pick the model pipeline.
	/// </summary>
	public string ModelFolder { get; set; }

	public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
	{
		progress.Report(new ProgressMessage("Executing Nlp locator: " + Name, processId, ProgressTypes.Info));
		// Saved before any widening so the finally block can put both page ranges back.
		string regionBefore = Region.SearchablePages;
		string ocrRegionBefore = (OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages;
		if (ignorePageRestrictions)
		{
			Region.SearchablePages = "1-N";
			(OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages = "1-N";
		}
		try
		{
		if (docs != null)
		{
			// Case-insensitive pattern; the default ".*" lets every file name through, and a blank
			// OriginalFileName always passes.
			Regex fileCriteriaRegExp = new Regex(fileCriteria, RegexOptions.IgnoreCase);
			foreach (WorkflowDocument doc in docs)
			{
				if (string.IsNullOrWhiteSpace(doc.OriginalFileName) || fileCriteriaRegExp.IsMatch(doc.OriginalFileName))
				{
					ct.ThrowIfCancellationRequested();
					if (doc != null && !Path.GetExtension(doc.StoredFullName).Equals(".none"))
					{
						bool ocrSucceeded = false;
						// Normalises the extension, e.g. "scan.pdf" gives "PDF".
						string fileExtension = Path.GetExtension(doc.StoredFullName).ToUpper().Replace(".", "");
						try
						{
							// Embedded text is tried only for PDFs and only when the OCR mode is
							// not OcrAll.
							if (fileExtension.Equals("PDF") && LocatorOcrType != LocatorOcrTypes.OcrAll)
							{
								OcrResult ocrResult = doc.Media[0].OcrResults.FirstOrDefault(p => p.ProfileId.Equals(default(Guid)));
								// Extracts text only outside DocumentWorker, when nothing is
								// cached yet and the PDF holds both image and text; the result is
								// cached on the first medium.
								if (Global.ExecutingAssembly != ExecutingAssembly.DocumentWorker && ocrResult == null && new PdfReader().IsPdfImageAndText(doc.StoredFullName))
								{
									ocrResult = new PdfReader().ExtractWords(doc.StoredFullName, !doc.Media[0].IsGenerated);
									if (ocrResult != null)
									{
										doc.Media[0].OcrResults.Add(ocrResult);
									}
								}
								if (ocrResult != null)
								{
									ocrSucceeded = true;
								}
							}
						}
						catch (Exception)
						{
							// OcrExisting permits no OCR fallback, so the error propagates; other
							// modes report it and continue to OCR.
							if (LocatorOcrType == LocatorOcrTypes.OcrExisting)
							{
								throw;
							}
							progress.Report(new ProgressMessage("Error extracting existing text from '" + doc.StoredFullName + "'. Performing Ocr instead."));
						}
						if (LocatorOcrType != LocatorOcrTypes.OcrExisting && !ocrSucceeded)
						{
							// The first medium decides whether OCR runs at all; each medium is
							// then checked for its own cached result.
							if (!doc.Media[0].OcrResults.Any(p => p.ProfileId.Equals(OcrSettingsId)))
							{
								foreach (Medium medium in doc.Media)
								{
									if (medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(OcrSettingsId)) == null)
									{
										List<OcrResult> ocrResults = new Recognizer(progress, processId, ct).PerformOcr(doc.StoredFullName, OcrSettings as OcrSettings, null, docProcess, doc, true);
										medium.OcrResults.AddRange(ocrResults);
										// Drops duplicate entries after merging new OCR results
										// into the cache.
										medium.OcrResults = medium.OcrResults.Distinct().ToList();
									}
								}
							}
						}
						foreach (INlpLocatorField field in Fields)
						{
							// Clears the previous document's matches, so each document starts with
							// empty Results.
							field.Results.Clear();
						}
						// spaCy reads the PDF's own text where it was found, else the OCR text.
						if (ocrSucceeded || LocatorOcrType != LocatorOcrTypes.OcrExisting)
						{
							// A process-wide flag makes the async initialisation run once,
							// blocking until it completes.
							if (!Global.IsSpacyInitialized)
							{
								Task.Run(async () =>
								{
									await Spacy.Initialize();
								}).Wait();
								Global.IsSpacyInitialized = true;
							}
							try
							{
								Spacy.Pipeline pipeline = Spacy.For(ModelFolder);
								foreach (Medium medium in doc.Media)
								{
									// Reads the embedded-text result when it was found, otherwise
									// the OCR result for OcrSettingsId.
									foreach (OcrPage page in medium.OcrResults.FirstOrDefault(p => p.ProfileId.Equals(ocrSucceeded ? default(Guid) : OcrSettingsId)).Pages)
									{
										// Words are joined with single spaces;
										// AddAlternativesFromSpacyResult recomputes character
										// positions with the same rule, so both must stay in step.
										string pageText = string.Join(" ", page.Words.Select(p => p.Text));
										SpacyDoc sDoc = new SpacyDoc
										{
											Value = pageText
										};
										pipeline.ProcessSingle(sDoc);
										foreach (INlpLocatorField field in Fields)
										{
											IEnumerable<Entity> ents = from p in sDoc.Entities
																	   where p.Label.Equals(field.Name, StringComparison.OrdinalIgnoreCase)
																	   select p;
											foreach (Entity entity in ents)
											{
												AddAlternativesFromSpacyResult(entity, page, field.Results);
											}
										}
									}
								}
							}
							catch (Exception)
							{
								throw;
							}
							ocrSucceeded = true;
						}
					}
				}
			}
		}
		}
		finally
		{
			// Puts back the page ranges widened above, also when the run is cancelled or fails.
			Region.SearchablePages = regionBefore;
			(OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages = ocrRegionBefore;
		}
		// Matches are delivered through each field's Results list.
		return null;
	}

	/// <summary>
	/// Walks the page's words while tracking each word's start offset in the space-joined text. A
	/// word is taken when it lies within the entity's Start..End span, with one character of slack.
	/// Example: for "John Smith said" and an entity spanning 0..10, John (0..4) and Smith (5..10)
	/// qualify, but said (11..15) does not.
	/// </summary>
	private void AddAlternativesFromSpacyResult(Entity entity, OcrPage page, List<IAlternative> alternatives)
	{
		Alternative alternative = new Alternative
		{
			PageIndex = page.PageIndex
		};
		OcrLine line = new OcrLine
		{
			PageIndex = page.PageIndex
		};
		int pos = 0;
		double lastRight = 0.0;
		foreach (OcrWord word in page.Words)
		{
			if (pos >= entity.Start - 1 && pos + word.Text.Length <= entity.End + 1)
			{
				// Words stay in one line while each starts at or right of the previous word's
				// right edge. A word further left, such as one wrapped to the next line, closes
				// the current alternative and starts a new one, so one entity can yield several
				// alternatives.
				if (word.Left >= lastRight)
				{
					line.Words.Add(word);
					lastRight = word.Right;
				}
				else
				{
					alternative.line = line;
					alternative.Value = line.Text;
					alternatives.Add(alternative);
					alternative = new Alternative
					{
						PageIndex = page.PageIndex
					};
					line = new OcrLine
					{
						PageIndex = page.PageIndex
					};
					line.Words.Add(word);
					lastRight = word.Right;
				}
			}
			pos += word.Text.Length + 1;
			// Once the position is this far past the entity's end, no later word can qualify, so
			// scanning stops.
			if (pos >= entity.End + 20)
			{
				break;
			}
		}
		// Always adds the last alternative; if no word qualified, its line has no words.
		alternative.line = line;
		alternative.Value = line.Text;
		alternatives.Add(alternative);
	}

	/// <summary>
	/// Writes the base settings, then ModelFolder, then a Fields element holding one child per
	/// field in list order.
	/// </summary>
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xnMain = base.SaveToXml(xml);
		XmlElement xmlElement = xml.CreateElement("ModelFolder");
		xmlElement.InnerText = ModelFolder;
		xnMain.AppendChild(xmlElement);
		XmlNode fieldsNode = xml.CreateElement("Fields");
		xnMain.AppendChild(fieldsNode);
		foreach (INlpLocatorField field in Fields)
		{
			fieldsNode.AppendChild(field.SaveToXml(xml));
		}
		return xnMain;
	}

	public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
	{
		base.LoadFromXml(xnMain, optional);
		ModelFolder = SettingsLoader.LoadString(xnMain, "ModelFolder", optional);
		// Clears the constructor's defaults, so the saved Field nodes fully replace them; with no
		// Field nodes the list ends up empty.
		XmlNodeList nodes = xnMain.SelectNodes("Fields/Field");
		Fields.Clear();
		foreach (XmlNode fieldNode in nodes)
		{
			NlpLocatorField field = new NlpLocatorField();
			Fields.Add(field.LoadFromXml(fieldNode, optional) as NlpLocatorField);
		}
		return this;
	}
}
