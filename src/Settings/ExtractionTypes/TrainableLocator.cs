/*
 * Runs a trained, per-template extraction. A template id comes either from a template locator or
 * from an existing extraction result, and is looked up in an Access training database under the
 * project's Training folder. For each field with a matching row, the stored zone and anchor data
 * is applied temporarily to that field's format locator, which is then executed and restored.
 * Results are written into each field's Results list rather than returned. The remaining members
 * persist the settings to XML, validate them, and keep the template and field locator ids
 * consistent when rules are copied, pasted or re-pointed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.IO;
using System.Data.OleDb;
using CECommon;
using CECommon.Structures;
using CECommon.Interfaces;

namespace CEActExtraction.Settings.ExtractionTypes
{
    /// <summary>
    /// Trainable locator whose own Execute produces no alternatives; the work is done through the
    /// Fields list, and the template locator is referenced only by id, so it is resolved from the
    /// shared collection or the GetLocator handler at run time.
    /// </summary>
    [Serializable]
    public class TrainableLocator : BaseLocator, ITrainableLocator, ITrainable
    {
        /// <summary>
        /// Backing id of the template locator; Guid.Empty means no template locator, in which case
        /// Execute reads the template id from the extraction result named by FieldTemplateId.
        /// </summary>
        protected Guid locatorTemplateId;

        public override LocatorTypes LocatorType => LocatorTypes.Trainable;

        /// <summary>
        /// When a handler is attached it replaces LocatorsCollection as the resolver for
        /// LocatorTemplate; with several handlers the value of the last one invoked is used, as for
        /// any multicast delegate.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        public TrainableLocator() : base()
        {
            // Starts with an empty list so Execute, Validate and the XML methods can iterate
            // without null checks.
            Fields = new List<ITrainableLocatorField>();
        }

        public Guid LocatorTemplateId
        {
            get => locatorTemplateId;
            // The setter ignores Guid.Empty, so loading an empty id from XML or replacing an id
            // with Guid.Empty keeps the previous template; only the LocatorTemplate setter can
            // clear it.
            set
            {
                if (!value.Equals(default(Guid)))
                {
                    locatorTemplateId = value;
                }
            }
        }

        public ILocator LocatorTemplate
        {
            get
            {
                // Resolved on every read, so each access in Execute, StoreItems and UnStoreItems
                // performs a fresh lookup through GetLocator or LocatorsCollection.
                if (locatorTemplateId.Equals(default(Guid)))
                    return null;
                else if (GetLocator != null)
                    return GetLocator.Invoke(locatorTemplateId);
                else
                    return LocatorsCollection.GetItem(locatorTemplateId);
            }
            set
            {
                if (value == null)
                {
                    // Writes the backing field directly, bypassing the LocatorTemplateId setter,
                    // which is what lets null reset the id to Guid.Empty.
                    locatorTemplateId = default(Guid);
                }
                else
                {
                    locatorTemplateId = value.Id;
                }
            }
        }

        public bool TrainingActivated { get; set; }

        public List<ITrainableLocatorField> Fields { get; set; }

        /// <summary>
        /// Name of the extraction result that holds the template id, matched case-insensitively
        /// against the first document's results when no template locator is set.
        /// </summary>
        public string FieldTemplateId { get; set; }

        private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            // Returns only the alternatives list from the regex search tuple, searching with this
            // locator's patterns, region and empty-alternative setting.
            return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
        }

        /// <summary>
        /// Always returns null: each field's result is stored in its Results list, which is reset
        /// at the start of every call, so callers read Fields afterwards. A blank template id, a
        /// template missing from the Templates table or a field without a stored row all leave the
        /// affected fields with empty Results.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage($"Executing trainable locator: {Name}", processId, ProgressTypes.Info));

            String templateId = null;

            if (LocatorTemplate == null)
            {
                // Only the first document is consulted, so files must contain at least one entry;
                // First throws on an empty list.
                IExtractionResult templateIdField = files.First().ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(FieldTemplateId, StringComparison.InvariantCultureIgnoreCase));
                if (templateIdField != null)
                {
                    templateId = templateIdField.Value;
                }
                else
                {
                    // An absent result field is an error, while a present field with a blank value
                    // just skips the database lookup below.
                    throw new Exception($"Template ID field '{FieldTemplateId}' does not exist in this document");
                }
            }
            else
            {
                // Only the first alternative of the template locator is used as the template id; a
                // null list or no alternatives yields null and skips the lookup.
                templateId = LocatorTemplate.Execute(targetText, files, processId, progress,
                     ct, ignorePageRestrictions, fileCriteria, docProcess)?.FirstOrDefault()?.Value;
            }

            // Clears results from any earlier run before the template check, so fields end empty
            // rather than stale when no template is found.
            Fields.ForEach(p => p.Results = new List<IAlternative>());

            if (!String.IsNullOrWhiteSpace(templateId))
            {
                // The database file is named after this locator's Id inside the project's Training
                // folder, with .mdb appended in the connection strings below.
                string trainingDatabasePath = CEActRouting.Settings.ProjectsCollection.ParseRelativePath(Path.Combine("Training", Id.ToString()), ProjectId);

                //Connection strings
                string connectionStringAccess = null;
                // A 4-byte pointer means a 32-bit process, which can use the Jet 4.0 provider;
                // other processes use the ACE 12.0 provider.
                if (IntPtr.Size == 4)
                {
                    connectionStringAccess = @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + trainingDatabasePath + ".mdb;Persist Security Info=True";
                }
                else
                {
                    connectionStringAccess = @"Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + trainingDatabasePath + ".mdb;Persist Security Info=True";
                }


                // OLE DB binds ? placeholders by position, so the name given to the parameter
                // below does not matter, only its order.
                String sqlTemplates = "SELECT Id FROM Templates WHERE TemplateString = ?";

                using (OleDbConnection connection = new OleDbConnection(connectionStringAccess))
                {
                    connection.Open();

                    int templateTableId = 0;

                    using (OleDbCommand tcmd = new OleDbCommand(sqlTemplates, connection))
                    {
                        tcmd.Parameters.AddWithValue("@TemplateString", templateId);
                        // ExecuteScalar returns null when no template matches, and Convert.ToInt32
                        // turns that into 0, which the check below treats as an unknown template.
                        templateTableId = Convert.ToInt32(tcmd.ExecuteScalar());
                    }

                    if (templateTableId > 0)
                    {
                        foreach (ITrainableLocatorField field in Fields)
                        {
                            // One field without a locator aborts the whole run, leaving it and the
                            // later fields with the empty Results set above.
                            if (field.Locator == null)
                                throw new Exception($"Field '{field.Name}' has no locator assigned");

                            //Local field to modify
                            FormatLocator trainableLocator = null;
                            // For a combo locator only the first item's locator is trained; if
                            // that locator, or a plain field locator, is not a FormatLocator, the
                            // field is skipped.
                            if (field.Locator is ComboLocator)
                            {
                                trainableLocator = ((ComboLocator)field.Locator).ComboItems.First().Locator as FormatLocator;
                            }
                            else
                            {
                                trainableLocator = field.Locator as FormatLocator;
                            }

                            if (trainableLocator != null)
                            {
                                //Store temp original values from template
                                var auxRegion = trainableLocator?.Region;
                                var auxAnchors = trainableLocator?.Anchors;
                                var auxAnchorIgnoreChars = trainableLocator?.AnchorIgnoreChars;
                                var auxMinConfidence = trainableLocator?.MinConfidence;

                                // A fresh region is applied even when the field is not a fixed
                                // zone, so such a field runs with an empty region instead of the
                                // locator's own.
                                Region locatorRegion = new Region();
                                List<LocatorAnchor> anchorList = new List<LocatorAnchor>();

                                //Get field data
                                var sqlField = $"SELECT Left, Top, Width, Height, Page, AnchorLeft, AnchorTop, AnchorRight, AnchorBottom, AnchorTopLeft, AnchorLeftDistance, AnchorTopDistance, AnchorRightDistance, AnchorBottomDistance, AnchorTopLeftDistanceX, AnchorTopLeftDistanceY FROM Fields WHERE TemplateId = {templateTableId} AND FieldId = '{field.Id.ToString()}'";
                                // Columns are read by position: 0 to 4 hold the zone and page, 5
                                // to 9 the left, top, right, bottom and top-left anchor texts, and
                                // 10 to 15 the matching distances, with top-left using both 14 and
                                // 15.
                                using (OleDbCommand fcmd = new OleDbCommand(sqlField, connection))
                                using (OleDbDataReader freader = fcmd.ExecuteReader())
                                {
                                    if (freader.Read())
                                    {
                                        // A left anchor equal to PreventExtractionString marks the
                                        // field as not extracted for this template: the locator is
                                        // not run and the field receives a single alternative
                                        // carrying that marker and the template id.
                                        if (!freader.IsDBNull(5) && freader.GetString(5)?.Equals(ExtractionResult.PreventExtractionString) == true)
                                        {
                                            trainableLocator = null;
                                            var preventResults = new List<IAlternative>()
                                            {
                                                new Alternative()
                                                {
                                                    Value = ExtractionResult.PreventExtractionString,
                                                    TrainingInitialTemplate=templateId
                                                }
                                            };
                                            GenerateFieldAlternatives(field, preventResults);
                                        }
                                        else
                                        {
                                            //Fixed zone
                                            if (field.IsFixedZone)
                                            {
                                                // Stored coordinates are scaled by 100 and widened
                                                // by the field margins on both sides; for example
                                                // Left 0.25, Width 0.10 and MarginX 2 give LocX 23
                                                // and Width 14.
                                                locatorRegion.LocX = freader.GetDouble(0) * 100 - field.MarginX;
                                                locatorRegion.LocY = freader.GetDouble(1) * 100 - field.MarginY;
                                                locatorRegion.Width = freader.GetDouble(2) * 100 + (field.MarginX * 2);
                                                locatorRegion.Height = freader.GetDouble(3) * 100 + (field.MarginY * 2);
                                                // Only the page the zone was stored for is
                                                // searchable.
                                                locatorRegion.SearchablePages = freader.GetInt32(4).ToString();
                                            }

                                            //Get Anchors
                                            if (!freader.IsDBNull(5) && !(String.IsNullOrWhiteSpace(freader.GetString(5))))
                                            {
                                                // Each non-blank anchor text becomes a soft anchor
                                                // in its own direction; left and top weigh 25,
                                                // top-left 20, right and bottom 15, so all five
                                                // together total 100.
                                                anchorList.Add(new LocatorAnchor()
                                                {
                                                    AnchorPositions = new List<AnchorPositions>() { AnchorPositions.W },
                                                    SearchPattern = freader.GetString(5),
                                                    Weight = 25,
                                                    AnchorDistanceX = freader.GetDouble(10) * 100,
                                                    AnchorDistanceLogic = AnchorDistanceLogic.Soft
                                                });
                                            }

                                            if (!freader.IsDBNull(6) && !(String.IsNullOrWhiteSpace(freader.GetString(6))))
                                            {
                                                anchorList.Add(new LocatorAnchor()
                                                {
                                                    AnchorPositions = new List<AnchorPositions>() { AnchorPositions.N },
                                                    SearchPattern = freader.GetString(6),
                                                    Weight = 25,
                                                    AnchorDistanceY = freader.GetDouble(11) * 100,
                                                    AnchorDistanceLogic = AnchorDistanceLogic.Soft
                                                });
                                            }

                                            if (!freader.IsDBNull(7) && !(String.IsNullOrWhiteSpace(freader.GetString(7))))
                                            {
                                                anchorList.Add(new LocatorAnchor()
                                                {
                                                    AnchorPositions = new List<AnchorPositions>() { AnchorPositions.E },
                                                    SearchPattern = freader.GetString(7),
                                                    Weight = 15,
                                                    AnchorDistanceX = freader.GetDouble(12) * 100,
                                                    AnchorDistanceLogic = AnchorDistanceLogic.Soft
                                                });
                                            }

                                            if (!freader.IsDBNull(8) && !(String.IsNullOrWhiteSpace(freader.GetString(8))))
                                            {
                                                anchorList.Add(new LocatorAnchor()
                                                {
                                                    AnchorPositions = new List<AnchorPositions>() { AnchorPositions.S },
                                                    SearchPattern = freader.GetString(8),
                                                    Weight = 15,
                                                    AnchorDistanceY = freader.GetDouble(13) * 100,
                                                    AnchorDistanceLogic = AnchorDistanceLogic.Soft
                                                });
                                            }

                                            if (!freader.IsDBNull(9) && !(String.IsNullOrWhiteSpace(freader.GetString(9))))
                                            {
                                                anchorList.Add(new LocatorAnchor()
                                                {
                                                    AnchorPositions = new List<AnchorPositions>() { AnchorPositions.NW },
                                                    SearchPattern = freader.GetString(9),
                                                    Weight = 20,
                                                    AnchorDistanceX = freader.GetDouble(14) * 100,
                                                    AnchorDistanceY = freader.GetDouble(15) * 100,
                                                    AnchorDistanceLogic = AnchorDistanceLogic.Soft
                                                });
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // No stored row for this field under the template: the
                                        // locator is not run and the field keeps the empty Results
                                        // set at the start.
                                        trainableLocator = null;
                                    }

                                    freader.Close();
                                }

                                if (trainableLocator != null)
                                {
                                    // From here the shared FormatLocator instance is changed in
                                    // place, so the finally block must restore it before another
                                    // field or run uses the same locator.
                                    trainableLocator.Anchors = anchorList;
                                    trainableLocator.AnchorIgnoreChars = "0123456789()._°+=-/,;* ";
                                    // Fixed zones accept any confidence, while anchor-only
                                    // searches need at least 20.
                                    trainableLocator.MinConfidence = field.IsFixedZone ? 0 : 20;
                                    trainableLocator.Region = locatorRegion;

                                    try
                                    {
                                    if (templateTableId > 0)
                                    {
                                        // The locator runs with no target text and with page
                                        // restrictions enforced, and every alternative is tagged
                                        // with the template id before one is chosen for the field.
                                        var alternatives = trainableLocator.Execute(null, files, processId, progress,
                                            ct, false, fileCriteria, docProcess);
                                        alternatives.ForEach(p => p.TrainingInitialTemplate = templateId);
                                        GenerateFieldAlternatives(field, alternatives);
                                    }
                                    }
                                    finally
                                    {
                                    //Restore original settings, also when the run is cancelled or fails
                                    trainableLocator.Region = auxRegion;
                                    trainableLocator.Anchors = auxAnchors;
                                    trainableLocator.AnchorIgnoreChars = auxAnchorIgnoreChars;
                                    // The saved confidence has a value here because it was read
                                    // from the same locator, which is known to be non-null.
                                    trainableLocator.MinConfidence = auxMinConfidence.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Replaces the field's results with the alternative at the 1-based AlternativeIndex,
        /// optionally merged with those after it, or with an empty Alternative when too few exist.
        /// </summary>
        private void GenerateFieldAlternatives(ITrainableLocatorField field, List<IAlternative> alternatives)
        {
            field.Results.Clear();
            if (field.MaxAlternatives == 1)
            {
                // For example AlternativeIndex 2 with three alternatives takes alternatives[1];
                // with only one alternative an empty Alternative is added instead.
                if (alternatives.Count >= field.AlternativeIndex)
                {
                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else
                {
                    field.Results.Add(new Alternative());
                }
            }
            // MaxAlternatives 0 means no limit. Starting at AlternativeIndex, the following
            // alternatives are appended to the chosen one's value with MergeChars between them,
            // and their words are added to its line; with AlternativeIndex 2, MaxAlternatives 4
            // and five alternatives, alternatives[2] and [3] are merged into alternatives[1].
            if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
            {
                if (alternatives.Any() && alternatives.Count >= field.AlternativeIndex)
                {
                    for (int i = field.AlternativeIndex; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                    {
                        var a = alternatives[field.AlternativeIndex - 1];
                        // The chosen alternative object itself is modified, so the merged value
                        // and words are visible through every reference to that instance.
                        a.Value += field.MergeChars + alternatives[i].Value;
                        alternatives[field.AlternativeIndex - 1].Line.Words.AddRange(alternatives[i].Line.Words);
                    }
                    field.Results.Add(alternatives[field.AlternativeIndex - 1]);
                }
                else
                {
                    field.Results.Add(new Alternative());
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Own elements are appended after those written by the base locator.
            XmlElement xnNewLocator = base.SaveToXml(xml);

            //Modify own attributes

            XmlElement xnPart;

            xnPart = xml.CreateElement("LocatorTemplateId");
            xnPart.InnerText = LocatorTemplateId.ToString();
            xnNewLocator.AppendChild(xnPart);

            xnPart = xml.CreateElement("FieldTemplateId");
            xnPart.InnerText = FieldTemplateId;
            xnNewLocator.AppendChild(xnPart);

            xnPart = xml.CreateElement("TrainingActivated");
            xnPart.InnerText = TrainingActivated.ToString();
            xnNewLocator.AppendChild(xnPart);

            // Each field writes its own element under a Fields container, which LoadFromXml reads
            // back through the Fields/Field path.
            XmlNode xnFields = xml.CreateElement("Fields");
            xnNewLocator.AppendChild(xnFields);

            foreach (var field in Fields)
            {
                xnFields.AppendChild(field.SaveToXml(xml));
            }

            return xnNewLocator;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            // Goes through the setter, so an empty stored id leaves any current template id in
            // place.
            LocatorTemplateId = SettingsLoader.LoadGuid(xnMain, "LocatorTemplateId", optional);
            FieldTemplateId= SettingsLoader.LoadString(xnMain, "FieldTemplateId", optional);
            TrainingActivated= SettingsLoader.LoadBoolean(xnMain, "TrainingActivated", optional);
            XmlNodeList xnlFieldList = xnMain.SelectNodes("Fields/Field");

            // Cleared before loading so repeated loads do not duplicate fields; each entry is
            // rebuilt as a new TrainableLocatorField.
            Fields.Clear();

            foreach (XmlNode xnField in xnlFieldList)
            {
                var newField = new TrainableLocatorField();
                Fields.Add(newField.LoadFromXml(xnField, optional));
            }

            return this;
        }

        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = new List<ValidateResult>();
            foreach (var field in Fields)
            {
                // Field problems are collected first; FieldTemplateId is then required even when a
                // template locator is set, although Execute reads it only when none is.
                result.AddRange(field.Validate(null));
            }

            if (string.IsNullOrWhiteSpace(FieldTemplateId))
                result.Add(new ValidateResult("Template field not set"));

            return result;
        }
      

        /// <summary>
        /// Template locator captured by StoreItems and consumed by UpdateFromStored when rules are
        /// pasted; UnStoreItems resets it to null.
        /// </summary>
        public BaseLocator StoredLocatorTemplate { get; set; }
        /// <summary>
        /// Stores the template locator's items before keeping a reference to it, then each field's;
        /// every field must be a TrainableLocatorField or the cast throws.
        /// </summary>
        public override void StoreItems()
        {
            if (LocatorTemplate != null)
            {
                LocatorTemplate.StoreItems();
                StoredLocatorTemplate = LocatorTemplate as BaseLocator;
            }
            foreach (var field in Fields)
            {
                ((TrainableLocatorField)field).StoreItems();
            }
        }

        /// <summary>
        /// Mirrors StoreItems and drops the captured template reference last.
        /// </summary>
        public override void UnStoreItems()
        {
            if (LocatorTemplate != null)
            {
                LocatorTemplate.UnStoreItems();
            }

            foreach (var field in Fields)
            {
                ((TrainableLocatorField)field).UnStoreItems();
            }
            StoredLocatorTemplate = null;
        }


        /// <summary>
        /// Fields are updated before the template, and the stored template's own stored items are
        /// updated only after it has been added to or swapped into the collection.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (var field in Fields)
            {
                ((TrainableLocatorField)field).UpdateFromStored(logic);
            }


            // NewName and NewNumberedName add the stored template and repoint this locator to its
            // Id, which the collection may have changed; Overwrite swaps the global item and keeps
            // the current id. With no stored template nothing is added and the empty id leaves
            // LocatorTemplateId as it is.
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    LocatorsCollection.AddItemGlobal(StoredLocatorTemplate, false);
                    LocatorTemplateId = StoredLocatorTemplate?.Id ?? Guid.Empty;
                    break;
                case RulePasteLogic.NewNumberedName:
                    LocatorsCollection.AddItemGlobal(StoredLocatorTemplate, true);
                    LocatorTemplateId = StoredLocatorTemplate?.Id ?? Guid.Empty;
                    break;
                case RulePasteLogic.Overwrite:
                    LocatorsCollection.ReplaceItemGlobal(StoredLocatorTemplate);
                    break;
            }

            // Runs for every paste logic, including values the switch above does not handle.
            if (StoredLocatorTemplate != null)
            {
                StoredLocatorTemplate.UpdateFromStored(logic);
            }
        }

        /// <summary>
        /// True when the id belongs to the base locator's references, the template locator or any
        /// field's locator.
        /// </summary>
        public override bool HasLocatorId(Guid id)
        {
            if (base.HasLocatorId(id))
                return true;
            if (LocatorTemplateId.Equals(id))
                return true;
            foreach (ITrainableLocatorField field in Fields)
            {
                if (field.LocatorId.Equals(id))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The template id goes through its setter, so replacing it with Guid.Empty has no effect
        /// there, while field locator ids are assigned directly.
        /// </summary>
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            base.ReplaceLocatorId(oldId, newId);
            if (LocatorTemplateId.Equals(oldId))
            {
                LocatorTemplateId = newId;
            }
            foreach (ITrainableLocatorField field in Fields)
            {
                if (field.LocatorId.Equals(oldId))
                {
                    field.LocatorId = newId;
                }
            }
        }
    }


}
