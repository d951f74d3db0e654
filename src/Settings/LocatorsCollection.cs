/*
 * Keeps every extraction locator of the loaded project in eighteen static lists, one per locator
 * kind, and serves as the shared registry that settings, scripting and recognition code query and
 * change. LoadFromXml fills the lists by reflecting over the class's own public static properties
 * and hooks up the cross-module events the first time it runs. Those events are served by GetItem,
 * AddItemGlobal and ReplaceItemGlobal. The add and replace paths record old-to-new ids in
 * CECommon.Global.UpdatedStoredIds, so repeated requests for the same locator resolve to one
 * entry. AllItems merges all lists for bulk passes such as migration, id rewriting and validation.
 */
using CECommon.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// All state below is static, so every caller in the process shares one set of lists regardless
    /// of how many instances exist.
    /// </summary>
    [Serializable]
    public class LocatorsCollection
    {
        /// <summary>
        /// Set by InitializeEvents so its handlers are subscribed once per process; nothing in this
        /// class sets it back to false.
        /// </summary>
        static bool eventsInitialized = false;
        /// <summary>
        /// Each list holds one kind of locator and is exposed unchanged by the matching public
        /// property. LoadFromXml and ClearCollections find the lists through those properties by
        /// reflection, so the property names double as XML element names.
        /// </summary>
        static List<ExtractionTypes.BaseLocator> formatLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> barcodeLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> tableLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> zoneLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> databaseLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> scriptLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> comboLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> trainableLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> invoiceLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> functionFileLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> classLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> nlpLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> personLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> signatureLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> mailHeaderLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> selectionListLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> selectionListModelLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();
        static List<ExtractionTypes.BaseLocator> onnxClassifierLocators = new List<CEActExtraction.Settings.ExtractionTypes.BaseLocator>();


        /// <summary>
        /// Returns the live list rather than a copy, so callers that add or remove change the
        /// shared registry directly.
        /// </summary>
        public static List<ExtractionTypes.BaseLocator> FormatLocators
        {
            get
            {
                return LocatorsCollection.formatLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> BarcodeLocators
        {
            get
            {
                return LocatorsCollection.barcodeLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> TableLocators
        {
            get
            {
                return LocatorsCollection.tableLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> MailHeaderLocators
        {
            get
            {
                return LocatorsCollection.mailHeaderLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> ZoneLocators
        {
            get
            {
                return LocatorsCollection.zoneLocators;
            }
        }
        public static List<ExtractionTypes.BaseLocator> DatabaseLocators
        {
            get
            {
                return LocatorsCollection.databaseLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> ScriptLocators
        {
            get
            {
                return LocatorsCollection.scriptLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> ComboLocators
        {
            get
            {
                return LocatorsCollection.comboLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> TrainableLocators
        {
            get
            {
                return LocatorsCollection.trainableLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> InvoiceLocators
        {
            get
            {
                return LocatorsCollection.invoiceLocators;
            }
        }
        
        public static List<ExtractionTypes.BaseLocator> FunctionFileLocators
        {
            get
            {
                return LocatorsCollection.functionFileLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> ClassLocators
        {
            get
            {
                return LocatorsCollection.classLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> NlpLocators
        {
            get
            {
                return LocatorsCollection.nlpLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> PersonLocators
        {
            get
            {
                return LocatorsCollection.personLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> SignatureLocators
        {
            get
            {
                return LocatorsCollection.signatureLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> SelectionListLocators
        {
            get
            {
                return LocatorsCollection.selectionListLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> SelectionListModelLocators
        {
            get
            {
                return LocatorsCollection.selectionListModelLocators;
            }
        }

        public static List<ExtractionTypes.BaseLocator> OnnxClassifierLocators
        {
            get
            {
                return LocatorsCollection.onnxClassifierLocators;
            }
        }

        /// <summary>
        /// Builds a new list on each call by chaining Union, which also drops any locator that
        /// compares equal to one already taken. The order starts with barcode then format, which
        /// differs from the search order in GetItem. Adding to the returned list does not change
        /// the stored lists, but the locator objects in it are the stored ones.
        /// </summary>
        public static List<ExtractionTypes.BaseLocator> AllItems
        {
            get
            {
                // Any new locator list must also be added to this chain, or migration, id
                // replacement, validation and the scripting lookups will not see it.
                return barcodeLocators.Union(formatLocators).Union(tableLocators).Union(zoneLocators).Union(databaseLocators).Union(scriptLocators).Union(comboLocators).Union(trainableLocators)
                    .Union(invoiceLocators).Union(functionFileLocators).Union(classLocators).Union(nlpLocators).Union(personLocators).Union(mailHeaderLocators).Union(signatureLocators).Union(selectionListLocators).Union(selectionListModelLocators).Union(onnxClassifierLocators).ToList();
            }
        }

        /// <summary>
        /// Rewrites stored file and folder paths through the migration object for the three locator
        /// kinds that carry them; all other locators are left untouched. The if/else chain applies
        /// at most one branch per locator.
        /// </summary>
        public static void MigratePaths(CECommon.ConfigMigration migration)
        {
            foreach (var item in LocatorsCollection.AllItems)
            {
                // Four path properties are migrated for selection-list locators, three for
                // selection-list-model locators and two for onnx classifiers.
                if (item is ExtractionTypes.SelectionListLocator sll)
                {
                    sll.CatalogPath = migration.Migrate(sll.CatalogPath);
                    sll.PreselectionPath = migration.Migrate(sll.PreselectionPath);
                    sll.GoldenSetPath = migration.Migrate(sll.GoldenSetPath);
                    sll.DiagnosticOutputDirectory = migration.Migrate(sll.DiagnosticOutputDirectory);
                }
                else if (item is ExtractionTypes.SelectionListModelLocator slmLoc)
                {
                    slmLoc.ModelRoot = migration.Migrate(slmLoc.ModelRoot);
                    slmLoc.CatalogPath = migration.Migrate(slmLoc.CatalogPath);
                    slmLoc.GoldenSetPath = migration.Migrate(slmLoc.GoldenSetPath);
                }
                else if (item is ExtractionTypes.OnnxClassifierLocator onnxLoc)
                {
                    onnxLoc.ModelFolder = migration.Migrate(onnxLoc.ModelFolder);
                    onnxLoc.GoldenSetPath = migration.Migrate(onnxLoc.GoldenSetPath);
                }
            }
        }

        /// <summary>
        /// Forwards to the shared base collection with the caller's list; this class adds nothing
        /// to the lookup.
        /// </summary>
        public static CECommon.Interfaces.ISettingsObject LoadSettings(Guid id, List<CECommon.Interfaces.ISettingsObject> items)
        {
            return CECommon.Settings.BaseItemsCollection.LoadSettings(id, items);
        }

        /// <summary>
        /// Forwards to the base collection's generic save, typed to BaseLocator so itemsList is
        /// handled as a locator list.
        /// </summary>
        public static Guid SaveSettings(CECommon.Interfaces.ISettingsObject item, bool bSaveAsNew, IList itemsList)
        {
            return CECommon.Settings.BaseItemsCollection.SaveSettings<ExtractionTypes.BaseLocator>(item, bSaveAsNew, itemsList);
        }

        /// <summary>
        /// Passes the match through ObjectCopier.Clone instead of returning the stored object.
        /// First throws if no locator in items has this id, so callers must pass an existing id.
        /// </summary>
        public static ExtractionTypes.BaseLocator LoadSettingsCopy(Guid id, List<ExtractionTypes.BaseLocator> items)
        {
            return CECommon.ObjectCopier.Clone(items.First(a => a.Id == id));
        }

        /// <summary>
        /// Hands every public static property to the base saver, including AllItems. Whether that
        /// merged view gets written is decided inside BaseItemsCollection.SaveToXml.
        /// </summary>
        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
        {
            var props = typeof(LocatorsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);

            return CECommon.Settings.BaseItemsCollection.SaveToXml(xml, xnNodeItems, props);
        }

        /// <summary>
        /// Reads the list for each property from "Locators/&lt;PropertyName&gt;" under xnMain. A
        /// normal project first clears each list. An external, linked project merges into what is
        /// already loaded: a locator with the same Id and ProjectId replaces the earlier one, while
        /// an Id already used by another project throws. Events are initialized here, so loading is
        /// what wires this registry to the other modules.
        /// </summary>
        public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
        {
            var props = typeof(LocatorsCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            InitializeEvents();
            string mainNodeName = "Locators";
            // Skipping names that start with "All" keeps the merged AllItems view out of the loop.
            // Every other public static property must be a List<BaseLocator>, or the cast yields
            // null and Clear or Add fails.
            foreach (var listProperty in props.Where(p => !p.Name.StartsWith("All")))
            {
                bool typeResolved = false;
                System.Collections.Generic.List<ExtractionTypes.BaseLocator> locators = listProperty.GetValue(null) as System.Collections.Generic.List<ExtractionTypes.BaseLocator>;
                if (!isExternalProject)
                    locators.Clear();
                Type locatorType;
                // Lists with no matching element are skipped, so an external project that lacks a
                // list leaves the loaded entries of that kind as they were.
                var node = xnMain.SelectSingleNode($"{mainNodeName}/{listProperty.Name}");
                if (node != null)
                {
                    if (node.ChildNodes.Count > 0)
                    {
                        // The concrete type comes from the first child only. If that child has any
                        // attributes, it must carry AssemblyQualifiedName; otherwise the element
                        // name is used as a type name, which Type.GetType resolves only for types
                        // in the calling assembly or core library.
                        if (node.FirstChild.Attributes.Count > 0)
                        {
                            locatorType = Type.GetType(node.FirstChild.Attributes["AssemblyQualifiedName"].Value);
                        }
                        else
                        {
                            locatorType = Type.GetType(node.FirstChild.Name);
                        }


                        if (locatorType != null)
                        {
                            typeResolved = true;
                            // Only children whose element name equals the resolved type's FullName
                            // are loaded, so the list is treated as holding one type and children
                            // named differently are skipped.
                            foreach (System.Xml.XmlNode child in xnMain.SelectNodes($"{mainNodeName}/{listProperty.Name}/{locatorType.FullName}"))
                            {
                                // ProjectId is set before LoadFromXml so the loaded locator, which
                                // is the object returned by that call, carries the owning project
                                // for the duplicate checks below.
                                ExtractionTypes.BaseLocator instance = (ExtractionTypes.BaseLocator)Activator.CreateInstance(locatorType);
                                instance.ProjectId = projectId;
                                var locator = (ExtractionTypes.BaseLocator)instance.LoadFromXml(child, optional);
                                // Removing by Id plus ProjectId lets a project reload its own
                                // locators; any match left after that belongs to another project
                                // and is treated as a conflict.
                                locators.RemoveAll(p => p.Id == locator.Id && p.ProjectId == locator.ProjectId);
                                if (locators.Any(p => p.Id.Equals(locator.Id)))
                                {
                                    throw new Exception($"Conflicting locator ids between projects {instance.Name}. Please make sure each linked project has unique ids for all their components");
                                }
                                locators.Add(locator);
                            }
                        }
                    }
                    // Non-short-circuit &; the throw fires only when a type resolved and the list
                    // still ended empty. An unresolved type or an empty element does not throw.
                    if (!locators.Any() & typeResolved)
                    {
                        throw new Exception(mainNodeName + " list was not filled correctly");
                    }
                }
            }
        }

        /// <summary>
        /// Without an onnx match, the id is removed from every other list without stopping at the
        /// first hit, so a copy in more than one list is removed from all of them. An unknown id
        /// changes nothing.
        /// </summary>
        internal static void RemoveItem(Guid locId)
        {
            // An onnx classifier id returns early because ids are unique across lists.
            if (OnnxClassifierLocators.RemoveAll(p => p.Id == locId) > 0)
                return;

            FormatLocators.RemoveAll(p => p.Id.Equals(locId));
            BarcodeLocators.RemoveAll(p => p.Id.Equals(locId));
            TableLocators.RemoveAll(p => p.Id.Equals(locId));
            MailHeaderLocators.RemoveAll(p => p.Id.Equals(locId));
            ZoneLocators.RemoveAll(p => p.Id.Equals(locId));
            DatabaseLocators.RemoveAll(p => p.Id.Equals(locId));
            ScriptLocators.RemoveAll(p => p.Id.Equals(locId));
            ComboLocators.RemoveAll(p => p.Id.Equals(locId));
            TrainableLocators.RemoveAll(p => p.Id.Equals(locId));
            InvoiceLocators.RemoveAll(p => p.Id.Equals(locId));
            FunctionFileLocators.RemoveAll(p => p.Id.Equals(locId));
            classLocators.RemoveAll(p => p.Id.Equals(locId));
            nlpLocators.RemoveAll(p => p.Id.Equals(locId));
            personLocators.RemoveAll(p => p.Id.Equals(locId));
            signatureLocators.RemoveAll(p => p.Id.Equals(locId));
            selectionListLocators.RemoveAll(p => p.Id.Equals(locId));
            selectionListModelLocators.RemoveAll(p => p.Id.Equals(locId));
        }

        /// <summary>
        /// Searches the lists in a fixed order, starting with format and ending with onnx
        /// classifier, and returns the first locator with this id. If no list has it, the result is
        /// null.
        /// </summary>
        public static ExtractionTypes.BaseLocator GetItem(Guid locId)
        {
            ExtractionTypes.BaseLocator locator = FormatLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = BarcodeLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = TableLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = MailHeaderLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = ZoneLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = DatabaseLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = ScriptLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = ComboLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = TrainableLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = InvoiceLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = FunctionFileLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = ClassLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = NlpLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = PersonLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if(locator == null)
                locator = SignatureLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = SelectionListLocators.FirstOrDefault(p => p.Id.Equals(locId));

			if (locator == null)
				locator = SelectionListModelLocators.FirstOrDefault(p => p.Id.Equals(locId));

            if (locator == null)
                locator = OnnxClassifierLocators.FirstOrDefault(p => p.Id == locId);

			return locator;
        }

        /// <summary>
        /// Registers a locator coming from another module under a fresh id. The original id is
        /// mapped to the new one so later references can be redirected. A null item is ignored.
        /// </summary>
        public static void AddItemGlobal(ExtractionTypes.BaseLocator item, bool duplicateIfExists)
        {
            if (item == null)
            {
                return;
            }

            // If the item's id is already a key or value in the map, it was handled before. The
            // item takes the mapped new id and nothing is added. For example, a second call with
            // original id A after A was mapped to B only sets item.Id to B.
            if (CECommon.Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = CECommon.Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            List<ExtractionTypes.BaseLocator> itemCollection = null;

            // Picks the target list from the locator's declared type; a type with no case throws
            // before any id or list is changed.
            switch (item.LocatorType)
            {
                case CECommon.Interfaces.LocatorTypes.Barcode:
                    itemCollection = BarcodeLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Format:
                    itemCollection = FormatLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Table:
                    itemCollection = TableLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.MailHeader:
                    itemCollection = MailHeaderLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Zone:
                    itemCollection = ZoneLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Database:
                    itemCollection = DatabaseLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Script:
                    itemCollection = ScriptLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Combo:
                    itemCollection = ComboLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Trainable:
                    itemCollection = TrainableLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Invoice:
                    itemCollection = InvoiceLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.FunctionFile:
                    itemCollection = FunctionFileLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Classification:
                    itemCollection = ClassLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Nlp:
                    itemCollection = NlpLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Person:
                    itemCollection = PersonLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Signature:
                    itemCollection = SignatureLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.SelectionList:
                    itemCollection = SelectionListLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.SelectionListModel:
                    itemCollection = SelectionListModelLocators;
                    break;
                case LocatorTypes.OnnxClassifier:
                    itemCollection = OnnxClassifierLocators;
                    break;
                default:
                    throw new Exception("Unhandled locator type: " + item.LocatorType.ToString());
            }

            var oldId = item.Id;
            // The fresh id is set before the name check, so every path below leaves the item with
            // either this new id or the id of an existing same-named locator.
            item.Id = Guid.NewGuid();

            // Name clashes are checked only within the same kind and ignore case, so "Total" and
            // "total" count as the same name.
            if (itemCollection.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                if (duplicateIfExists)
                {
                    // Suffixes are appended to the original name, not to the last attempt. If
                    // "Total" and "Total1" exist, "Total" tries "Total1" and then settles on
                    // "Total2".
                    int i = 1;
                    string newName = item.Name;
                    while (itemCollection.Any(p => p.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                    {
                        newName = item.Name + (i++).ToString();
                    }
                    item.Name = newName;
                    itemCollection.Add(item);
                    CECommon.Global.UpdatedStoredIds.Add(oldId, item.Id);

                }
                else
                {
                    // Without duplication the item is not added and no mapping is recorded; it
                    // simply takes the id of the existing locator with the same name, which then
                    // stands in for it.
                    item.Id = itemCollection.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                }
                return;
            }
            itemCollection.Add(item);
            CECommon.Global.UpdatedStoredIds.Add(oldId, item.Id);
        }

        /// <summary>
        /// Like AddItemGlobal, but a same-named locator of the same kind is replaced instead of
        /// reused or renamed. Null is ignored, and an id already present in the map only takes its
        /// mapped value.
        /// </summary>
        public static void ReplaceItemGlobal(ExtractionTypes.BaseLocator item)
        {
            if (item == null)
            {
                return;
            }
            if (CECommon.Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = CECommon.Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            List<ExtractionTypes.BaseLocator> itemCollection = null;

            switch (item.LocatorType)
            {
                case CECommon.Interfaces.LocatorTypes.Barcode:
                    itemCollection = BarcodeLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Format:
                    itemCollection = FormatLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Table:
                    itemCollection = TableLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.MailHeader:
                    itemCollection = MailHeaderLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Zone:
                    itemCollection = ZoneLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Database:
                    itemCollection = DatabaseLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Script:
                    itemCollection = ScriptLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Combo:
                    itemCollection = ComboLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Trainable:
                    itemCollection = TrainableLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Invoice:
                    itemCollection = InvoiceLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.FunctionFile:
                    itemCollection = FunctionFileLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Classification:
                    itemCollection = ClassLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Nlp:
                    itemCollection = NlpLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Person:
                    itemCollection = PersonLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.Signature:
                    itemCollection = SignatureLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.SelectionList:
                    itemCollection = SelectionListLocators;
                    break;
                case CECommon.Interfaces.LocatorTypes.SelectionListModel:
                    itemCollection = SelectionListModelLocators;
                    break;
                case LocatorTypes.OnnxClassifier:
                    itemCollection = OnnxClassifierLocators;
                    break;
                default:
                    throw new Exception("Unhandled locator type: " + item.LocatorType.ToString());
            }

            var oldId = item.Id;
            item.Id = Guid.NewGuid();
            // The replaced locator's id is mapped to the new id too, so references to the entry
            // being removed are redirected to its replacement.
            var existingItem = itemCollection.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
            if (existingItem != null)
            {
                CECommon.Global.UpdatedStoredIds.Add(existingItem.Id, item.Id);
                itemCollection.Remove(existingItem);
            }
            itemCollection.Add(item);
            // The ContainsKey check guards the case where the incoming id equals the replaced
            // locator's id, which was mapped just above.
            if (!CECommon.Global.UpdatedStoredIds.ContainsKey(oldId))
            {
                CECommon.Global.UpdatedStoredIds.Add(oldId, item.Id);
            }

            return;
        }

        /// <summary>
        /// Asks each locator to rewrite its references to databases, formatters, other locators,
        /// profiles and validation rules from oldId to newId. It relies on each locator to ignore
        /// ids it does not hold.
        /// </summary>
        public static void ReplaceIdGlobal(Guid oldId, Guid newId)
        {
            foreach (var item in LocatorsCollection.AllItems)
            {
                item.ReplaceDatabaseId(oldId, newId);
                item.ReplaceFormatterId(oldId, newId);
                item.ReplaceLocatorId(oldId, newId);
                item.ReplaceProfileId(oldId, newId);
                item.ReplaceValidationRuleId(oldId, newId);
            }
        }


        /// <summary>
        /// Collects every locator's validation results into one list. Each result is stamped with
        /// the locator's id, runtime type name, name and the Locator object type, so callers can
        /// trace a message back to its source.
        /// </summary>
        public static IEnumerable<ValidateResult> ValidateAllItems()
        {
            List<ValidateResult> result = new List<ValidateResult>();

            foreach (var item in LocatorsCollection.AllItems)
            {
                foreach (var vr in item.Validate())
                {
                    vr.ObjectId = item.Id;
                    vr.ObjectTypeString = item.GetType().Name;
                    vr.ObjectName = item.Name;
                    vr.ObjectType = ValidateResult.ObjectTypes.Locator;
                    result.Add(vr);
                }
            }
            return result;
        }

        /// <summary>
        /// Connects the scripting and recognition modules to this registry through static events.
        /// The flag is set before subscribing, so a second call returns at once and handlers are
        /// never attached twice.
        /// </summary>
        public static void InitializeEvents()
        {
            if (eventsInitialized)
            {
                return;
            }
            eventsInitialized = true;
            CEScriptObjects.SCProjectCollections.GetLocatorCollection += SCProjectCollections_GetLocatorCollection;
            CEScriptObjects.SCProjectCollections.GetLocaterByNameEvent += SCProjectCollections_GetLocatorByName;
            CEActRecognition.Settings.RecognitionSettings.GetZoneLocator += RecognitionSettings_GetZoneLocator;
            CEActRecognition.Settings.RecognitionSettings.GetClassLocator += RecognitionSettings_GetClassLocator;

            // Barcode engine settings and recognition settings both get add and replace handlers,
            // so locators coming from either side go through the same id mapping.
            CEActRecognition.Settings.BarcodeEngineAbbyySettings.GetBarcodeLocator += BarcodeEngineAbbyySettings_GetBarcodeLocator;
            CEActRecognition.Settings.BarcodeEngineAbbyySettings.AddLocatorGlobal += AddLocatorGlobal;
            CEActRecognition.Settings.BarcodeEngineAbbyySettings.ReplaceLocatorGlobal += ReplaceLocatorGlobal;

            CEActRecognition.Settings.RecognitionSettings.AddLocatorGlobal += AddLocatorGlobal;
            CEActRecognition.Settings.RecognitionSettings.ReplaceLocatorGlobal += ReplaceLocatorGlobal;
        }

        /// <summary>
        /// Searches only the barcode list; a barcode-kind locator stored elsewhere or an unknown id
        /// gives null.
        /// </summary>
        private static ILocator BarcodeEngineAbbyySettings_GetBarcodeLocator(Guid arg)
        {
            return BarcodeLocators.FirstOrDefault(p => p.Id == arg);
        }

        private static ILocator RecognitionSettings_GetZoneLocator(Guid arg)
        {
            return ZoneLocators.FirstOrDefault(p => p.Id == arg);
        }

        /// <summary>
        /// Uses the full search in GetItem and returns the locator only if it implements
        /// IClassificationLocator; otherwise the result is null.
        /// </summary>
        private static ILocator RecognitionSettings_GetClassLocator(Guid arg)
        {
            var locator= GetItem(arg);

            if(locator is IClassificationLocator)
            {
                return locator;
            }
            return null;
        }

        /// <summary>
        /// The as-cast turns an ILocator that is not a BaseLocator into null, which AddItemGlobal
        /// then ignores without error.
        /// </summary>
        private static void AddLocatorGlobal(ILocator loc, bool duplicateIfExists)
        {
            AddItemGlobal(loc as ExtractionTypes.BaseLocator, duplicateIfExists);
        }

        private static void ReplaceLocatorGlobal(ILocator loc)
        {
            ReplaceItemGlobal(loc as ExtractionTypes.BaseLocator);
        }

        /// <summary>
        /// Each locator is passed through ObjectCopier.Clone instead of being handed to the
        /// scripting side directly.
        /// </summary>
        private static List<ILocator> SCProjectCollections_GetLocatorCollection()
        {
            return AllItems.Select(p => CECommon.ObjectCopier.Clone(p)).ToList<ILocator>();
        }
        /// <summary>
        /// Returns the first name match in AllItems order, ignoring case under the invariant
        /// culture. It is cloned like the collection above, and null means no locator has that
        /// name.
        /// </summary>
        private static ILocator SCProjectCollections_GetLocatorByName(string name)
        {
            var locator = AllItems.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            return (locator == null ? null : CECommon.ObjectCopier.Clone(locator));
        }

        /// <summary>
        /// Empties every list found by the same reflection rule as LoadFromXml, so a list added as
        /// a new property is cleared too without changes here.
        /// </summary>
        public static void ClearCollections()
        {
            foreach (var listProperty in typeof(LocatorsCollection)
                    .GetProperties(BindingFlags.Public | BindingFlags.Static)
                    .Where(p => !p.Name.StartsWith("All")))
            {
                (listProperty.GetValue(null) as System.Collections.Generic.List<ExtractionTypes.BaseLocator>).Clear();
            }
        }
    }
}
