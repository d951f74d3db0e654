/*
 * Collects candidate values from several sub-locators into one list. Each combo item pairs a
 * sub-locator with one of its fields. Execute narrows the documents by a case-insensitive
 * file-name pattern. It then runs each sub-locator unless a document already lists it as executed,
 * reads the chosen field's results from that locator's own state, tags them with the item's
 * description, and filters the merged list once. The XML, validation, store and ID methods all
 * delegate to the items.
 */
using CECommon.Interfaces;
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
	public class ComboLocator : BaseLocator
	{
		/// <summary>
		/// Code that switches on LocatorType sees this locator as the combo kind.
		/// </summary>
		public override LocatorTypes LocatorType { get { return LocatorTypes.Combo; } }

		public ComboLocator() : base()
		{
			// The list starts empty, so Execute, SaveToXml and Validate can loop over it without a
			// null check.
			ComboItems = new List<LocatorComboItem>();
		}

		/// <summary>
		/// Each item holds a sub-locator, the field whose results it contributes and a description
		/// that becomes SearchItemName.
		/// </summary>
		public List<LocatorComboItem> ComboItems { get; set; }

		public override bool IsRecognitionAbbyy => true;

		/// <summary>
		/// Sub-locators are always called with stopOnFirst false; every other argument is passed
		/// through unchanged.
		/// </summary>
		public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> filesUnfiltered, int processId,
			IProgress<ProgressMessage> progress, CancellationToken ct,
			bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
		{
			progress.Report(new ProgressMessage("Executing combo locator: " + Name, processId, ProgressTypes.Info));

			var alternatives = new List<IAlternative>();

			List<WorkflowDocument> files = null;

			// Filtering happens only when the criteria differ from the match-all pattern ".*";
			// otherwise the caller's list is used as is, even when it is null.
			if (!fileCriteria.Equals(".*"))
			{
				files = new List<WorkflowDocument>();

				if (filesUnfiltered != null)
				{
					// With criteria "\.pdf$", "Scan.PDF" is kept because matching ignores case,
					// and "note.txt" is dropped.
					var regex = new Regex(fileCriteria, RegexOptions.IgnoreCase);
					foreach (var file in filesUnfiltered)
					{
						// A document with no original file name passes the name test whatever the
						// pattern is.
						if (string.IsNullOrWhiteSpace(file.OriginalFileName) || regex.IsMatch(file.OriginalFileName))
						{
							if (file != null && !Path.GetExtension(file.StoredFullName).Equals(".none")) //we required a trainer that found nothing in the selected file(s)
								files.Add(file);
						}
					}
				}
			}
			else
			{
				files = filesUnfiltered;
			}

			// Items run in list order, and their alternatives build up in that order before
			// filtering.
			foreach (var item in ComboItems)
			{
				switch (item.Locator)
				{
					// Every typed case reads results from the sub-locator's own properties. When
					// the run is skipped because a document already lists this locator's Id, the
					// results of that earlier run are used.
					case DatabaseLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						// The field is found by name, and the same position is read from each
						// result's Fields. Line comes from the first alternative of that field, if
						// there is one.
						var fieldIndex = locator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
						locator.Results.ForEach(p => { alternatives.Add(new Alternative() { Value = p.Fields[fieldIndex].Key, SearchItemName = item.Description, Confidence = p.Confidence, Line = p.Fields[fieldIndex].Alternatives?.FirstOrDefault()?.Line }); });
						break;
					case ZoneLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
						{
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

							// Marking the zone locator on every document makes a later item, or a
							// later combo, that uses the same locator skip re-running it.
							if (files != null)
								files.ForEach(p => p.ExecutedLocators.Add(locator));
						}

						fieldIndex = locator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
						alternatives.AddRange(ProcessZoneLocatorGroup(files, locator.Fields[fieldIndex], locator));
						break;
					case TableLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						// Table results are the alternatives themselves, so setting SearchItemName
						// here changes the sub-locator's stored results in place.
						fieldIndex = locator.TableLocatorFields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
						locator.TableLocatorFields[fieldIndex].Results.ForEach(p => { p.SearchItemName = item.Description; });
						alternatives.AddRange(locator.TableLocatorFields[fieldIndex].Results);
						break;
					case MailHeaderLocator locator:
						// The field position picks the part of each mail header result to use.
						// Position 0 is the address and 1 to 5 are name parts; null parts are
						// skipped. For example, position 2 adds NamePart2 from every result.
						fieldIndex = locator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						foreach (var resultsItem in locator.Results)
						{
							switch (fieldIndex)
							{
								case 0:
									if (resultsItem.MailAddress != null)
										alternatives.Add(resultsItem.MailAddress);
									break;
								case 1:
									if (resultsItem.NamePart1 != null)
										alternatives.Add(resultsItem.NamePart1);
									break;
								case 2:
									if (resultsItem.NamePart2 != null)
										alternatives.Add(resultsItem.NamePart2);
									break;
								case 3:
									if (resultsItem.NamePart3 != null)
										alternatives.Add(resultsItem.NamePart3);
									break;
								case 4:
									if (resultsItem.NamePart4 != null)
										alternatives.Add(resultsItem.NamePart4);
									break;
								case 5:
									if (resultsItem.NamePart5 != null)
										alternatives.Add(resultsItem.NamePart5);
									break;
								default:
									// Any position outside 0 to 5 throws, including -1 when no
									// field has the item's name.
									throw new Exception("Unhandled MailHeaderLocator field index: " + fieldIndex.ToString());
							}
						}
						break;
					case TrainableLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						fieldIndex = locator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
						// As with tables, each result is tagged in place before being added.
						locator.Fields[fieldIndex].Results.ForEach(p => { p.SearchItemName = item.Description; });
						alternatives.AddRange(locator.Fields[fieldIndex].Results);
						break;
					case InvoiceLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						fieldIndex = locator.Fields.FindIndex(q => q.Name.Equals(item.LocatorField.Name));
						locator.Fields[fieldIndex].Results.ForEach(p => { p.SearchItemName = item.Description; });
						alternatives.AddRange(locator.Fields[fieldIndex].Results);
						break;
					case FunctionFileLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						foreach (var resultsItem in locator.Results)
						{
							string value = "";

							// The field name picks one of four string properties. Each result
							// gives one Alternative with no confidence or line.
							switch (item.LocatorField.Name)
							{
								case "Type":
									value = resultsItem.Type;
									break;
								case "SubType":
									value = resultsItem.SubType;
									break;
								case "ConditionString":
									value = resultsItem.ConditionString;
									break;
								case "ActionSet":
									value = resultsItem.ActionSet;
									break;
								default:
									throw new Exception("Unhandled locator field name: " + item.LocatorField.Name);
							}

							alternatives.Add(new Alternative() { Value = value, SearchItemName = item.Description });
						}
						break;
					case ClassLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						foreach (var resultsItem in locator.Results)
						{
							string value = "";

							switch (item.LocatorField.Name)
							{
								case "Type":
									value = resultsItem.Type;
									break;
								case "SubType":
									// For "SubType" the value added is the result's Confidence
									// formatted as text.
									value = resultsItem.Confidence.ToString();
									break;
								default:
									throw new Exception("Unhandled locator field name: " + item.LocatorField.Name);
							}

							alternatives.Add(new Alternative() { Value = value, SearchItemName = item.Description });
						}
						break;
					case NlpLocator locator:
						if (!(files != null && files.Any(f => f.ExecutedLocators.Any(p => p.Id == locator.Id))))
							locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);

						// A combo that includes an NlpLocator item ends here with
						// NotSupportedException, after that locator has run.
						throw new NotSupportedException("Unhandled locator type: NlpLocator");
					default:
						// Other locator types return their alternatives directly and run every
						// time, without the ExecutedLocators check. A null return adds nothing.
						var alts = item.Locator.Execute(targetText, files, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess, false);
						alts?.ForEach(q => { q.SearchItemName = item.Description; });
						if (alts != null)
							alternatives.AddRange(alts);
						break;
				}
			}
			// The merged list goes through the base filtering once, and the outcome is also kept
			// in StoredAlternatives.
			var final = FilterAlternatives(alternatives, progress, processId, ct, docProcess);
			StoredAlternatives = final;
			return final;
		}

		/// <summary>
		/// Builds values per document index, assuming the field's Results list is in the same order
		/// as docs. Group fields use their stored results. Plain fields prefer the OCR result on
		/// the first media page whose ProfileId equals the locator Id, and fall back to stored
		/// results when there is none.
		/// </summary>
		private List<IAlternative> ProcessZoneLocatorGroup(List<WorkflowDocument> docs, ILocatorField locatorField, ZoneLocator locator)
		{
			var alternatives = new List<IAlternative>();

			// A null docs list gives no iterations and so an empty result.
			for (int i = 0; i < (docs?.Count ?? 0); i++)
			{
				if (locatorField is ZoneLocatorGroupField)
				{
					alternatives.AddRange((locatorField as IZoneLocatorItem).Results[i]);
				}
				else
				{
					var ocrResult = docs[i].Media[0].OcrResults.FirstOrDefault(q => q.ProfileId == locator.Id);
					if (ocrResult != null)
					{
						// The line is matched when the Type of its first word equals the field
						// name; with no such line the value is empty and dropped below.
						var resultLine = ocrResult.Lines.FirstOrDefault(p => p.Words[0].Type.Equals(locatorField.Name));
						alternatives.Add(new Alternative() { Value = resultLine?.Text, Line = resultLine });
					}
					else
					{
						alternatives.AddRange((locatorField as IZoneLocatorItem).Results[i]);
					}
				}
			}

			// Drops empty or whitespace values, including the null Text left when no line matched.
			return alternatives.Where(p => !string.IsNullOrWhiteSpace(p.Value)).ToList();
		}

		public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
		{
			// The base class writes the common settings; each item is then appended as a child of
			// a ComboItems element.
			var mainNode = base.SaveToXml(xml);

			var itemsNode = xml.CreateElement("ComboItems");
			mainNode.AppendChild(itemsNode);
			
			foreach (var item in ComboItems)
			{
				itemsNode.AppendChild(item.SaveToXml(xml));
			}

			return mainNode;
		}

		public override ISettingsObject LoadFromXml(System.Xml.XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);

			// Only LocatorComboItem children of ComboItems are read. Clearing first makes loading
			// replace the existing items rather than add to them, and a missing node leaves the
			// list empty.
			var nodes = xnMain.SelectNodes("ComboItems/LocatorComboItem");
			ComboItems.Clear();

			foreach (XmlNode node in nodes)
			{
				var item = new LocatorComboItem();
				// The item's LoadFromXml return value is what gets stored.
				ComboItems.Add(item.LoadFromXml(node, optional));

			}
			return this;
		}

		public override List<ValidateResult> Validate()
		{
			var result = base.Validate();
			foreach (var item in ComboItems)
				result.AddRange(item.Validate());

			// Counts items whose locator implements ITrainable. Two or more add a single error,
			// whatever the exact count.
			if (ComboItems.Count(p => p.Locator is ITrainable) > 1) result.Add(new ValidateResult("A combolocator can only contain 1 invoice or trainable locator"));

			return result;
		}

		public override void StoreItems()
		{
			// Store, unstore and update-from-stored each pass the call to every item in list
			// order.
			ComboItems.ForEach(p => { p.StoreItems(); });
		}

		public override void UnStoreItems()
		{
			ComboItems.ForEach(p => { p.UnStoreItems(); });
		}

		public override void UpdateFromStored(CECommon.RulePasteLogic logic)
		{
			ComboItems.ForEach(p => { p.UpdateFromStored(logic); });
		}

		/// <summary>
		/// Returns true as soon as any item's LocatorId matches; an empty list gives false.
		/// </summary>
		public override bool HasLocatorId(Guid id)
		{
			foreach (var item in ComboItems)
			{
				if (item.LocatorId.Equals(id))
					return true;
			}

			return false;
		}

		public override void ReplaceLocatorId(Guid oldId, Guid newId)
		{
			foreach (var item in ComboItems)
			{
				// Every matching item is updated, not just the first one.
				if (item.LocatorId.Equals(oldId))
				{
					item.LocatorId = newId;
				}
			}
		}
	}
}
