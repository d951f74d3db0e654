/*
 * Holds the settings of a zone-based locator: positioned fields and registration fields on a
 * template, plus a link to an image cleanup profile by id. Execute clears earlier results and
 * either hands every field to the recognizer or, in marking-only mode, fills each field with one
 * box per document taken from its zone region. SaveToXml and LoadFromXml write and read the same
 * element names. Load picks the field subclass from a stored type code. The static events connect
 * instances to a shared profile store, for resolving the cleanup profile and for registering it
 * when items are pasted across projects. The store, unstore and update-from-stored methods carry a
 * profile copy in StoredProfile between those steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using CEActImageCleanup.Settings;
using CEActRecognition;
using CEActRouting.Settings;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable()]
    public class ZoneLocator : BaseLocator, IZoneLocator
    {
        protected Guid imageCleanupAdvancedSettingsId = Guid.Empty;

        /// <summary>
        /// Static, so one handler set is shared by every ZoneLocator instance. The handler maps a
        /// profile id to its cleanup settings.
        /// </summary>
        public static event Func<Guid, CleanupAdvancedSettings> GetImageCleanupAdvancedSettings;
        /// <summary>
        /// Used by UpdateFromStored to register a pasted profile. The bool is false for NewName and
        /// true for NewNumberedName.
        /// </summary>
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;


        /// <summary>
        /// Starts with empty field lists and a region whose SearchablePages is "1".
        /// </summary>
        public ZoneLocator()
        {
            Fields = new List<IZoneLocatorItem>();
            RegistrationFields = new List<IZoneLocatorRegField>();
            Region = new Region()
            {
                SearchablePages = "1"
            };
        }

        #region Properties

        /// <summary>
        /// Fixed to Zone for every instance, with no setter.
        /// </summary>
        public override LocatorTypes LocatorType { get => LocatorTypes.Zone; }

        public string TemplateFile { get; set; }


        public ValidationExportQualities ValidationExportQuality { get; set; }

        public bool IsZoneMarkingOnly { get; set; }
        

        public List<IZoneLocatorItem> Fields { get; set; }

        public List<IZoneLocatorRegField> RegistrationFields { get; set; }


        public Guid ImageCleanupAdvancedSettingsId
        {
            get
            {
                // An empty id is resolved once through the GetImageCleanupAdvancedSettings event
                // with Guid.Empty, and the resolved id is cached in the field. With no handler
                // attached the id stays empty.
                if (imageCleanupAdvancedSettingsId == Guid.Empty)
                    imageCleanupAdvancedSettingsId = GetImageCleanupAdvancedSettings?.Invoke(imageCleanupAdvancedSettingsId)?.Id ?? Guid.Empty;

                return imageCleanupAdvancedSettingsId;
            }
            set => imageCleanupAdvancedSettingsId = value;
        }
        /// <summary>
        /// With a handler attached, this passes the raw field to the lookup, so an id the
        /// ImageCleanupAdvancedSettingsId getter has not yet resolved goes in as Guid.Empty.
        /// Without a handler it falls back to StoredProfile, which StoreItems fills.
        /// </summary>
        public SettingsProfile ImageCleanupAdvancedSettings => GetImageCleanupAdvancedSettings != null ? GetImageCleanupAdvancedSettings.Invoke(imageCleanupAdvancedSettingsId) : StoredProfile;

        #endregion

        #region Load & Save XML

        /// <summary>
        /// Runs the reader's regex search over the file with this locator's patterns and region,
        /// and keeps only the first tuple item, the alternative list.
        /// </summary>
        List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
        }

        /// <summary>
        /// Results are not returned: they are left in each field's Results lists, and the method
        /// always returns null. With docs null nothing runs, and earlier results stay in place.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            // stopOnFirst is only to support IDocumentClassifier 
            progress.Report(new ProgressMessage($"Executing zone locator: {Name}", processId, ProgressTypes.Debug));

            if (docs != null)
            {
                // Clear all results from fields, as locator gets executed multiple times
                RegistrationFields.ForEach(p => p.Results.Clear());
                Fields.ForEach(p =>
                {
                    p.Results.Clear();
                    p.OffsetsX.Clear();
                    p.OffsetsY.Clear();
                });

                if (!IsZoneMarkingOnly)
                {
                    // Perform recognition
                    var rcg = new Recognizer(progress, processId, ct);
                    // If the resolved profile is not a CleanupAdvancedSettings, the cast gives
                    // null and the recognizer receives no cleanup settings.
                    rcg.PerformZoneRecog(docs, Fields, RegistrationFields, docProcess, ImageCleanupAdvancedSettings as CleanupAdvancedSettings, Region, ValidationExportQuality);
                }
                else
                {
                    // Just create bounding boxes from zone definition (just put a random alternative into the result object, to satisfy finalize function)
                    foreach (var f in Fields)
                    {
                        // Adds one result list per document, each holding a single alternative
                        // with one word. Every document therefore gets the same box for a given
                        // field.
                        for (int i = 0; i < docs.Count; i++)
                        {
                            f.Results.Add(new List<IAlternative>());
                            f.Results.Last().Add(new Alternative()
                            {
                                Line = new OcrLine()
                                {
                                    Words = new List<OcrWord>()
                                    {
                                        new OcrWord()
                                        {
                                            // Region values are divided by 100, so a LocX of 25
                                            // gives a Left of 0.25.
                                            Left = f.Region.LocX / 100d,
                                            Top = f.Region.LocY / 100d,
                                            Width = f.Region.Width / 100d,
                                            Height = f.Region.Height / 100d,
                                        }
                                    },
                                }
                            });
                        }
                    }
                }
            }
            return null;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The base element is built first, and this locator's own children are appended after
            // its content.
            var mainNode = base.SaveToXml(xml);

            var xnTmp = xml.CreateElement("TemplateFile");
            xnTmp.InnerText = TemplateFile;
            mainNode.AppendChild(xnTmp);

            xnTmp = xml.CreateElement("IsZoneMarkingOnly");
            xnTmp.InnerText = IsZoneMarkingOnly.ToString();
            mainNode.AppendChild(xnTmp);

            xnTmp = xml.CreateElement("ImageCleanupAdvancedSettingsId");
            // This reads the property, not the field, so an empty id is first resolved through
            // GetImageCleanupAdvancedSettings and the resolved id is what gets written.
            xnTmp.InnerText = ImageCleanupAdvancedSettingsId.ToString();
            mainNode.AppendChild(xnTmp);

            xnTmp = xml.CreateElement("ValidationExportQuality");
            // Written as the enum's integer value, matching the LoadInteger cast in LoadFromXml.
            xnTmp.InnerText = ((int)ValidationExportQuality).ToString();
            mainNode.AppendChild(xnTmp);

            // Fields
            var fs = xml.CreateElement("Fields");
            mainNode.AppendChild(fs);

            foreach (var fld in Fields)
            {
                // Each field writes its own element. LoadFromXml later reads them back as
                // Fields/Field and relies on each one carrying a Type child.
                fs.AppendChild(fld.SaveToXml(xml));
            }

            var rfs = xml.CreateElement("RegistrationFields");
            mainNode.AppendChild(rfs);

            foreach (var fld in RegistrationFields)
            {
                rfs.AppendChild(fld.SaveToXml(xml));
            }

            return mainNode;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Base settings are loaded first, so this locator's values are set on top of them.
            base.LoadFromXml(xnMain, optional);

            TemplateFile = SettingsLoader.LoadString(xnMain, "TemplateFile", optional);

            IsZoneMarkingOnly = SettingsLoader.LoadBoolean(xnMain, "IsZoneMarkingOnly", optional);

            ImageCleanupAdvancedSettingsId = SettingsLoader.LoadGuid(xnMain, "ImageCleanupAdvancedSettingsId", optional);

            // The stored integer is cast straight to the enum with no range check.
            ValidationExportQuality = (ValidationExportQualities)SettingsLoader.LoadInteger(xnMain, "ValidationExportQuality", optional);

            // Fields
            var xnlFields = xnMain.SelectNodes("Fields/Field");

            // Clearing first makes a repeated load replace the list instead of appending to it.
            Fields.Clear();

            foreach (XmlNode xn in xnlFields)
            {

                // The type is read before the field is built so the right subclass is created. An
                // unknown value aborts the whole load, including Table, which has no case here.
                var fldType = (ZoneLocatorFieldTypes)SettingsLoader.LoadInteger(xn, "Type", optional);

                switch (fldType)
                {
                    case ZoneLocatorFieldTypes.Omr:
                        Fields.Add(new ZoneLocatorOmrField().LoadFromXml(xn, optional));
                        break;

                    case ZoneLocatorFieldTypes.TextField:
                        Fields.Add(new ZoneLocatorTextField().LoadFromXml(xn, optional));
                        break;

                    case ZoneLocatorFieldTypes.Barcode:
                        Fields.Add(new ZoneLocatorBarcodeField().LoadFromXml(xn, optional));
                        break;

                    case ZoneLocatorFieldTypes.ZoneField:
                        Fields.Add(new ZoneLocatorZoneField().LoadFromXml(xn, optional));
                        break;

                    case ZoneLocatorFieldTypes.Group:
                        Fields.Add(new ZoneLocatorGroupField().LoadFromXml(xn, optional));
                        break;

                    default:
                        throw new Exception("Unknown zone locator field type: " + fldType.ToString());
                }
            }

            // Validate IDs
            foreach (var fld in Fields)
            {
                var id = fld.Id;

                // A field stored with an empty id gets a fresh random id. A field that is loaded
                // again without being saved in between gets a different id each time.
                if (id.Equals(Guid.Empty))
                {
                    fld.Id = Guid.NewGuid();
                }
            }

            // Registration fields
            var xnlRegFields = xnMain.SelectNodes("RegistrationFields/Field");

            RegistrationFields.Clear();

            // We don't have to differentiate here, as registration fields only support text type
            foreach (XmlNode xn in xnlRegFields)
            {
                var fld = new ZoneLocatorRegField();
                // A registration field is always built as ZoneLocatorRegField, and the cast keeps
                // that type in the list.
                RegistrationFields.Add(fld.LoadFromXml(xn, optional) as ZoneLocatorRegField);
            }

            return this;
        }

        #endregion

        #region Validate

        /// <summary>
        /// Along with collecting messages, this edits groups: it drops member ids that point to no
        /// existing zone.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> res = base.Validate();

            // The template path is resolved relative to the project before the existence check. An
            // unset or unreadable file adds one message and does not stop validation.
            var path = ProjectsCollection.ParseRelativePath(TemplateFile, ProjectId);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                res.Add(new ValidateResult("Template file path not set or cannot be accessed"));
            }

            if (IsZoneMarkingOnly)
            {
                if (RegistrationFields.Any() || Fields.Any(p => p.Type != ZoneLocatorFieldTypes.ZoneField)) // Groups not allowed, as they can contain other fields.
                {
                    res.Add(new ValidateResult("When zone marking only is selected, only fixed zones can be used"));
                }
                // The property is read twice here, so the lookup event runs twice in this check.
                if (ImageCleanupAdvancedSettings != null && !ImageCleanupAdvancedSettings.IsDefault)
                {
                    res.Add(new ValidateResult("When zone marking only is selected, image cleanup cannot be performed"));
                }
            }

            foreach (var f in RegistrationFields)
            {
                // Each child validates with a null argument, and every message it returns is added
                // to this list.
                res.AddRange(f.Validate(null));
            }

            foreach (var f in Fields)
            {
                res.AddRange(f.Validate(null));
            }

            // Check that associated zones are valid
            var zones = Fields.Where(p => p.Type != ZoneLocatorFieldTypes.Group && p.Type != ZoneLocatorFieldTypes.Table);
            foreach (ZoneLocatorGroupField gr in Fields.Where(p => p.Type == ZoneLocatorFieldTypes.Group))
            {
                // Walking from the end means that RemoveAt never shifts an index that is still to
                // be visited.
                for (int i = gr.FieldIds.Count - 1; i >= 0; i--)
                {
                    if (!zones.Any(p => p.Id == gr.FieldIds[i]))
                    {
                        gr.FieldIds.RemoveAt(i);
                    }// Remove invalid association (e.g. some zone got deleted)
                }
            }

            return res;
        }

        #endregion

        #region Storing for cross project use

        /// <summary>
        /// Prepares the locator for cross-project copying. Each child stores its own items, and the
        /// resolved cleanup profile is kept in StoredProfile so it travels with the locator.
        /// </summary>
        public override void StoreItems()
        {
            // Each item is cast to ZoneLocatorItem to reach its StoreItems.
            foreach (var f in RegistrationFields)
            {
                (f as ZoneLocatorItem).StoreItems();
            }
            foreach (var f in Fields)
            {
                (f as ZoneLocatorItem).StoreItems();
            }

            // If the profile is not a CleanupAdvancedSettings, or the lookup yields null,
            // StoredProfile is null and no profile is stored.
            StoredProfile = ImageCleanupAdvancedSettings as CleanupAdvancedSettings;
            StoredProfile?.StoreItems();
        }

        /// <summary>
        /// Reverses StoreItems. StoredProfile is cleared after its own items are unstored, so a
        /// later ImageCleanupAdvancedSettings read without a handler gives null.
        /// </summary>
        public override void UnStoreItems()
        {
            foreach (var f in RegistrationFields)
            {
                (f as ZoneLocatorItem).UnStoreItems();
            }
            foreach (var f in Fields)
            {
                (f as ZoneLocatorItem).UnStoreItems();
            }

            // The profile's own items are unstored before the reference is dropped.
            StoredProfile?.UnStoreItems();
            StoredProfile = null;
        }

        /// <summary>
        /// Applies the paste logic to every child first, then decides how the carried cleanup
        /// profile joins the target.
        /// </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            foreach (var f in RegistrationFields)
            {
                (f as ZoneLocatorItem).UpdateFromStored(logic);
            }
            foreach (var f in Fields)
            {
                (f as ZoneLocatorItem).UpdateFromStored(logic);
            }

            // NewName and NewNumberedName register the stored profile globally and repoint this
            // locator to its id. The bool passed to AddProfileGlobal separates the two cases.
            // Overwrite leaves the id as it is, so the existing reference now points at the
            // replaced profile. With no stored profile the id stays as it is.
            switch (logic)
            {
                case RulePasteLogic.NewName when StoredProfile != null:
                    // Invoked directly, so a handler must be attached whenever a stored profile is
                    // pasted with NewName.
                    AddProfileGlobal.Invoke(StoredProfile, false);
                    ImageCleanupAdvancedSettingsId = StoredProfile.Id;
                    break;
                case RulePasteLogic.NewNumberedName when StoredProfile != null:
                    AddProfileGlobal.Invoke(StoredProfile, true);
                    ImageCleanupAdvancedSettingsId = StoredProfile.Id;
                    break;
                case RulePasteLogic.Overwrite:
                    // Unlike the cases above, this one has no StoredProfile guard, so it runs even
                    // when StoredProfile is null.
                    ReplaceProfileGlobal.Invoke(StoredProfile);
                    break;
            }

            // Runs after the switch, so the profile updates its own items once it has been
            // registered or replaced.
            StoredProfile?.UpdateFromStored(logic);
        }

        /// <summary>
        /// Returns true on the first match, checking the base, then registration fields, then the
        /// profile ids specific to each field type, and finally the cleanup profile id.
        /// </summary>
        public override bool HasProfileId(Guid id)
        {
            if (base.HasProfileId(id)) { return true; }

            foreach (var f in RegistrationFields)
            {
                if (f.OcrZoneSettingsId.Equals(id)) { return true; }
            }

            foreach (var f in Fields)
            {
                // A field that is none of these three subclasses (a zone or group field, for
                // example) never matches here.
                if (f is ZoneLocatorOmrField && (f as ZoneLocatorOmrField).OmrSettingsId.Equals(id)) { return true; }
                if (f is ZoneLocatorTextField && (f as ZoneLocatorTextField).RecognitionProfiles.Any(q => q.SettingsId.Equals(id))) { return true; }
                if (f is ZoneLocatorBarcodeField && (f as ZoneLocatorBarcodeField).BarcodeZoneSettingsId.Equals(id)) { return true; }
            }

            // Reads the property, so an empty id is resolved through the lookup event before it is
            // compared.
            if (ImageCleanupAdvancedSettingsId.Equals(id)) { return true; }

            return false;
        }

        /// <summary>
        /// Unlike HasProfileId, this replaces every match rather than stopping at the first. A text
        /// field can have several recognition profiles changed in one call.
        /// </summary>
        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            base.ReplaceProfileId(oldId, newId);
            if (ImageCleanupAdvancedSettingsId.Equals(oldId)) { ImageCleanupAdvancedSettingsId = newId; }

            foreach (var f in RegistrationFields)
            {
                if (f.OcrZoneSettingsId.Equals(oldId)) { f.OcrZoneSettingsId = newId; }
            }

            foreach (var f in Fields)
            {
                if (f is ZoneLocatorOmrField){
                    if ((f as ZoneLocatorOmrField).OmrSettingsId.Equals(oldId)) { (f as ZoneLocatorOmrField).OmrSettingsId = newId; }}
                if (f is ZoneLocatorTextField) {
                    foreach (var p in (f as ZoneLocatorTextField).RecognitionProfiles.Where(q => q.SettingsId.Equals(oldId))) { p.SettingsId = newId; } }
                if (f is ZoneLocatorBarcodeField) {
                    if ((f as ZoneLocatorBarcodeField).BarcodeZoneSettingsId.Equals(oldId)) { (f as ZoneLocatorBarcodeField).BarcodeZoneSettingsId = newId; }}
            }

            
        }

        #endregion
    }
}
