/*
 * Defines an extraction profile: its own field definitions, which can inherit fields from a chain
 * of parent profiles, saved to XML and paired with a script document in the Extraction folder.
 * Parents are resolved by id through a static event handler unless a snapshot is held in
 * StoredParentProfile. The merged field list is built lazily and cached until
 * ResetExtractionFieldsAll clears it. For copy and paste, StoreItems snapshots script, fields and
 * parent, UpdateFromStored recreates or overwrites them according to the paste logic, and
 * UnStoreItems drops the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CEScripting;

namespace CEActExtraction.Settings
{
    [Serializable]
    public class ExtractionSettings : SettingsProfile, IExtractionSettings
    {
        /// <summary>
        /// Static hooks shared by every instance for looking up, adding and replacing profiles in a
        /// global store; they are invoked directly, so a handler must be attached before
        /// ParentProfile or UpdateFromStored reach them.
        /// </summary>
        public static event Func<Guid, IExtractionSettings> GetExtractionSettings;
        public static event Action<SettingsProfile, bool> AddProfileGlobal;
        public static event Action<SettingsProfile> ReplaceProfileGlobal;

        public const string FolderName = "Extraction";
        public const string DefaultName = "SampleExtraction";

        private Guid parentProfileId;
        /// <summary>
        /// Cache for ExtractionFieldsAll; null means not yet computed.
        /// </summary>
        private List<IExtractionField> extractionFieldsAll;

        public ExtractionSettings()
        {
            ExtractionFields = new List<IExtractionField>();
        }

        public Guid ParentProfileId
        {
            get { return parentProfileId; }
            set
            {
                // An empty Guid is ignored, so assigning default keeps the current id; clearing
                // goes through ParentProfile = null, which writes the field directly.
                if (value != default) parentProfileId = value;
            }
        }

        public IExtractionSettings ParentProfile
        {
            get
            {
                // A snapshot takes priority, so during a paste the parent resolves to the copied
                // profile rather than to one looked up by id.
                if (StoredParentProfile != null) return StoredParentProfile;
                if (parentProfileId == default) return null;
                return GetExtractionSettings.Invoke(parentProfileId);
            }
            set
            {
                if (value == null)
                {
                    parentProfileId = default;
                }
                else
                {
                    parentProfileId = value.Id;
                }
            }
        }

        public List<IExtractionField> ExtractionFields { get; set; }

        public List<IExtractionField> ExtractionFieldsAll
        {
            get
            {
                // Computed once; after fields or parents change, ResetExtractionFieldsAll must be
                // called or the stale list is returned.
                if (extractionFieldsAll == null)
                {
                    extractionFieldsAll = LoadAllExtractionFields();
                }

                return extractionFieldsAll;
            }
        }

        public string NameNoScriptUpdate
        {
            set
            {
                // Assignments that are not valid class names or collide with an existing script
                // class are silently ignored.
                if (Scripting.IsValidClassName(value) && !Scripting.ClassNameExists(value))
                {
                    Name = value;
                }
            }
        }

        public bool IsRetainExecutedLocators { get; set; }

        public void ResetExtractionFieldsAll()
        {
            extractionFieldsAll = null;
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Element is named after the runtime type; base data first, then parent id, the retain
            // flag and one child per own field. Inherited fields are not written.
            var xnMain = xml.CreateElement(GetType().FullName);
            xnMain = SaveBaseToXml(xml, xnMain);

            XmlElement el = xml.CreateElement("ParentProfileId");
            el.InnerText = ParentProfileId.ToString();
            xnMain.AppendChild(el);

            el = xml.CreateElement("IsRetainExecutedLocators");
            el.InnerText = IsRetainExecutedLocators.ToString();
            xnMain.AppendChild(el);

            XmlNode xnFields = xml.CreateElement("Fields");
            xnMain.AppendChild(xnFields);

            foreach (var extractionField in ExtractionFields)
            {
                xnFields.AppendChild(extractionField.SaveToXml(xml));
            }

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // Reads in the order the save wrote; fields are found only under Fields/Field
            // elements.
            LoadBaseToXml(xnMain);

            IsRetainExecutedLocators = SettingsLoader.LoadBoolean(xnMain, "IsRetainExecutedLocators", optional);

            // Goes through the property setter, so an empty Guid from the loader keeps the current
            // parent id.
            ParentProfileId = SettingsLoader.LoadGuid(xnMain, "ParentProfileId", optional);

            var xn = xnMain.SelectNodes("Fields/Field");

            // Clearing first makes a reload replace the fields rather than append to them.
            ExtractionFields.Clear();
            foreach (XmlNode xnField in xn)
            {
                var field = new ExtractionField();

                ExtractionFields.Add(field.LoadFromXml(xnField, optional));
            }
            return this;
        }

        /// <summary>
        /// Validates own fields only, not inherited ones.
        /// </summary>
        public override List<ValidateResult> Validate()
        {
            var ret = new List<ValidateResult>();
            foreach (var extractionField in ExtractionFields)
            {
                ret.AddRange(extractionField.Validate());
            }

            return ret;
        }

        public List<IExtractionField> LoadAllExtractionFields()
        {
            var allFields = new List<IExtractionField>();

            var currParent = ParentProfile;
            // Nearest parent first, each parent's fields last to first; a name already collected
            // (case-insensitive) is skipped, so nearer parents and later positions win.
            while (currParent != null)
            {
                for (var i = currParent.ExtractionFields.Count - 1; i >= 0; i--)
                {
                    if (!allFields.Any(p => p.Name.Equals(currParent.ExtractionFields[i].Name, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        allFields.Add(currParent.ExtractionFields[i]);
                    }
                }

                currParent = currParent.ParentProfile;
            }

            // Own fields that CompareField finds identical to the inherited one are removed from
            // ExtractionFields itself, so this method drops redundant overrides from the profile
            // and they are not saved afterwards.
            var removeExtractionFields = new List<IExtractionField>();
            foreach (var field in ExtractionFields)
            {
                var inheritedField = allFields.FirstOrDefault(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));
                if (inheritedField != null && inheritedField.CompareField(field))
                {
                    removeExtractionFields.Add(field);
                }
            }

            removeExtractionFields.ForEach(p => ExtractionFields.Remove(p));

            // Each remaining own field replaces the inherited field of the same name and moves to
            // the end, or is appended if new. Example: parent fields A,B collect as [B,A]; a
            // differing own B gives [A,B'], and an own C gives [A,B',C].
            foreach (var field in ExtractionFields)
            {
                var inheritedField = allFields.FirstOrDefault(p => p.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase));
                if (inheritedField != null)
                {
                    allFields.Remove(inheritedField);
                    allFields.Add(field);
                }
                else
                {
                    allFields.Add(field);
                }
            }

            return allFields;
        }
        /// <summary>
        /// Script text captured by StoreItems; a blank value makes UpdateFromStored remove the
        /// script document.
        /// </summary>
        public string StoredScript { get; set; }

        internal IExtractionSettings StoredParentProfile { get; set; }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // Replay order is fields, then script, then parent, mirroring StoreItems.
            foreach (ExtractionField extractionField in ExtractionFields)
            {
                extractionField.UpdateFromStored(logic);
            }

            // A blank stored script removes any document of this name whatever the paste logic;
            // with a script, logic values other than the three listed do nothing.
            if (!string.IsNullOrWhiteSpace(StoredScript))
            {
                switch (logic)
                {
                    case RulePasteLogic.NewName:
                        Scripting.AddDocument(FolderName, Name, StoredScript, false);
                        break;
                    case RulePasteLogic.NewNumberedName:
                        Scripting.AddDocument(FolderName, Name, StoredScript, true);
                        break;
                    case RulePasteLogic.Overwrite:
                        Scripting.OverwriteDocument(FolderName, Name, StoredScript);
                        break;
                }
            }
            else
            {
                Scripting.DocumentRemove(Name);
            }

            if (StoredParentProfile != null)
            {
                switch (logic)
                {
                    // The new parent id is read after AddProfileGlobal returns, so any id the
                    // handler assigns is picked up; Overwrite keeps the existing id.
                    case RulePasteLogic.NewName:
                        AddProfileGlobal((StoredParentProfile as SettingsProfile), false);
                        ParentProfileId = StoredParentProfile.Id;
                        break;
                    case RulePasteLogic.NewNumberedName:
                        AddProfileGlobal((StoredParentProfile as SettingsProfile), true);
                        ParentProfileId = StoredParentProfile.Id;
                        break;
                    case RulePasteLogic.Overwrite:
                        ReplaceProfileGlobal((StoredParentProfile as SettingsProfile));
                        break;
                    default:
                        break;
                }
                // Recursion carries the paste up the whole parent chain.
                StoredParentProfile.UpdateFromStored(logic);
            }
        }

        public override void StoreItems()
        {
            // ParentProfile is resolved below through the snapshot or the lookup handler, and the
            // result becomes the snapshot, whose own chain is stored recursively.
            StoredScript = Scripting.DocumentLoadAndGetText(Name, FolderName);

            foreach (ExtractionField extractionField in ExtractionFields)
            {
                extractionField.StoreItems();
            }

            if (ParentProfile != null)
            {
                StoredParentProfile = ParentProfile;
                StoredParentProfile.StoreItems();
            }
        }

        public override void UnStoreItems()
        {
            StoredScript = null;

            foreach (ExtractionField extractionField in ExtractionFields)
            {
                extractionField.UnStoreItems();
            }

            // The parent unstores before the reference is dropped so its own snapshot chain is
            // released too.
            if (StoredParentProfile != null)
            {
                StoredParentProfile.UnStoreItems();
                StoredParentProfile = null;
            }
        }

        public override bool HasLocatorId(Guid id)
        {
            // Checks own fields only, not inherited ones.
            return ExtractionFields.Any(p => p.LocatorId == id);
        }

        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            foreach (IExtractionField field in ExtractionFields)
            {
                if (field.LocatorId == oldId)
                {
                    // LocatorFieldId is captured before LocatorId is assigned and written back
                    // after, so the field keeps its LocatorFieldId whatever the LocatorId setter
                    // does.
                    var locFieldId = ((ExtractionField)field).LocatorFieldId;
                    field.LocatorId = newId;
                    ((ExtractionField)field).LocatorFieldId = locFieldId;
                }
            }
        }

        public override bool HasProfileId(Guid id)
        {
            // Matches only the direct parent, not further ancestors.
            return ParentProfileId == id;
        }

        public override void ReplaceProfileId(Guid oldId, Guid newId)
        {
            if (ParentProfileId == oldId)
            {
                // Routed through the property setter, so an empty newId leaves the old id in
                // place.
                ParentProfileId = newId;
            }
        }
    }
}
