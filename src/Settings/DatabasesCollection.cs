/*
 * Keeps one static registry of dataset settings shared across the process, split into dictionary,
 * local and relational lists, and lets other settings classes look datasets up by id or name
 * through handlers attached to their static events. LoadFromXml rebuilds the lists from a
 * "Databases" XML node and finds each list by reflection, so the list property names are also the
 * XML element names. AddItemGlobal and ReplaceItemGlobal merge datasets that arrive from
 * recognition settings. They give each one a new Guid and record the old-to-new id in
 * Global.UpdatedStoredIds so later arrivals with the same id reuse the mapped one.
 * InitializeEvents must run before the event-based lookups can answer, and LoadFromXml calls it
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using CECommon.Structures;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon;
using System.Threading;
using System.Linq;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// The type is marked serializable, but all of its state is static, so serializing an instance
    /// carries none of the lists.
    /// </summary>
    [Serializable]
    public class DatabasesCollection
    {
        #region Properties
        public static List<BaseDataset> Dictionaries => dictionaries;
        public static List<BaseDataset> LocalDatabases => localDatabases;
        public static List<BaseDataset> RelationalDatabases => relationalDatabases;
        /// <summary>
        /// Builds a new list on each call, with Union dropping items that compare equal. The order
        /// is dictionaries, then local, then relational, so name lookups through it return the
        /// first match in that order.
        /// </summary>
        public static List<BaseDataset> AllItems => dictionaries.Union(localDatabases).Union(relationalDatabases).ToList();
        #endregion

        #region Fields
        /// <summary>
        /// Set once and never reset, so the handlers below are attached only on the first call.
        /// </summary>
        private static bool eventsInitialized = false;
        private static object thisLock = new object();
        /// <summary>
        /// The properties return these same list instances, so callers and the reflection code
        /// below change the registry directly.
        /// </summary>
        private static List<BaseDataset> dictionaries = new List<BaseDataset>();
        private static List<BaseDataset> localDatabases = new List<BaseDataset>();
        private static List<BaseDataset> relationalDatabases = new List<BaseDataset>();
        #endregion

        #region Public
        public static void InitializeEvents()
        {
            if (eventsInitialized) return;

            eventsInitialized = true;

            BasePattern.GetDictionarySettings += GetDatabaseSettings;
            CEActExtraction.Settings.ExtractionTypes.DatabaseLocator.GetDatabaseSettings += GetDatabaseSettings;
            CEActExtraction.Settings.ExtractionTypes.DatabaseLocator.GetDatabaseSettingsByName += GetDatabaseSettingsByName;
            CEActExtraction.Settings.ExtractionTypes.InvoiceLocator.GetDatabaseSettings += GetDatabaseSettings;
            CEActExtraction.Settings.ExtractionTypes.Pattern.GetDictionarySettings += GetDatabaseSettings;


            CEScriptObjects.SCProjectCollections.GetDatabaseCollection += SCProjectCollections_GetDatabaseCollection;
            CEScriptObjects.SCProjectCollections.GetDatabaseByNameEvent += SCProjectCollections_GetDatabaseByName;

            CEActRecognition.Settings.OcrEngineAbbyySettings.GetDictionarySettings += GetDatabaseSettings;
            CEActRecognition.Settings.OcrSettings.AddDatabaseGlobal += AddItemGlobal;
            CEActRecognition.Settings.OcrSettings.ReplaceDatabaseGlobal += ReplaceItemGlobal;
            CEActRecognition.Settings.OcrZoneSettings.AddDatabaseGlobal += AddItemGlobal;
            CEActRecognition.Settings.OcrZoneSettings.ReplaceDatabaseGlobal += ReplaceItemGlobal;
            CEActRecognition.Settings.OcrEngineAbbyySettings.GetDictionarySettings += GetDatabaseSettings;
            CEActRecognition.Settings.OcrZoneSettings.GetDictionarySettings += GetDatabaseSettings;




        }

        private static IDatabase SCProjectCollections_GetDatabaseByName(string name)
        {
            // Matches the name case-insensitively with the invariant culture and returns null when
            // nothing matches.
            return AllItems.FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        }

        private static BaseDataset GetDatabaseSettingsByName(string dbName)
        {
            return AllItems.FirstOrDefault(p => p.Name.Equals(dbName, StringComparison.InvariantCultureIgnoreCase));
        }

        private static BaseDataset GetDatabaseSettings(Guid arg)
        {
            return GetItem(arg);
        }

        private static System.Collections.Generic.List<CECommon.Interfaces.IDatabase> SCProjectCollections_GetDatabaseCollection()
        {
            // Returns a new list on each call, so callers changing it leave the registry
            // untouched.
            return AllItems.Select(p => (CECommon.Interfaces.IDatabase)p).ToList();
        }

        #region Save and Load settings
        public static ISettingsObject LoadSettings(Guid id, List<ISettingsObject> items)
        {
            return BaseItemsCollection.LoadSettings(id, items);
        }

        public static Guid SaveSettings(ISettingsObject item, bool bSaveAsNew, System.Collections.IList itemsList)
        {
            return BaseItemsCollection.SaveSettings<BaseDataset>(item, bSaveAsNew, itemsList);
        }

        public static BaseDataset LoadSettingsCopy(Guid id, List<BaseDataset> items)
        {
            // First throws when no item has the id, and the clone keeps edits away from the stored
            // instance.
            return items.First(a => a.Id == id).Clone();
        }

        public static XmlDocument SaveToXml(XmlDocument xml, XmlNode xnNodeItems)
        {
            // The reflection also picks up AllItems, because no filter is applied here, unlike in
            // LoadFromXml and ClearCollections.
            var properties = typeof(DatabasesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            return BaseItemsCollection.SaveToXml(xml, xnNodeItems, properties);
        }

        public static void LoadFromXml(XmlNode xnMain, bool isExternalProject, Guid projectId, bool optional)
        {
            var properties = typeof(DatabasesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static);
            InitializeEvents();
            string strMainNode = "Databases";
            // Skips AllItems, which is rebuilt on every read and is not a real list. Each
            // remaining property maps to a node such as Databases/LocalDatabases.
            foreach (var listProperty in properties.Where(p => !p.Name.StartsWith("All")))
            {
                var bItemsAdded = false;

                var items = listProperty.GetValue(null) as List<BaseDataset>;

                // A linked external project keeps the items already loaded, so several projects
                // merge into the same lists.
                if (!isExternalProject)
                {
                    items.Clear();
                }

                Type dbType;
                var itemsNode = xnMain.SelectSingleNode(string.Format("{0}/{1}", strMainNode, listProperty.Name));
                if (itemsNode != null)
                {
                    if (itemsNode.ChildNodes.Count > 0)
                    {
                        // The dataset type is read from the first child's AssemblyQualifiedName
                        // attribute, or from its element name when it has no attributes. Only
                        // children whose element name equals that type's FullName are loaded.
                        if (itemsNode.FirstChild.Attributes.Count > 0)
                        {
                            dbType = Type.GetType(itemsNode.FirstChild.Attributes["AssemblyQualifiedName"].Value);
                        }
                        else
                        {
                            dbType = Type.GetType(itemsNode.FirstChild.Name);
                        }

                        // If the type cannot be resolved, nothing is loaded for this list and no
                        // error is raised, because bItemsAdded stays false.
                        if (dbType != null)
                        {
                            bItemsAdded = true;
                            // Find items in Xml
                            var nodes = xnMain.SelectNodes(string.Format("{0}/{1}/{2}", strMainNode, listProperty.Name, dbType.FullName));
                            foreach (XmlNode xnNode in nodes)
                            {
                                var dataset = (BaseDataset)Activator.CreateInstance(dbType);
                                // The project id is assigned before loading, and the RemoveAll
                                // below compares against the loaded item's ProjectId.
                                dataset.ProjectId = projectId;
                                var item = (BaseDataset)dataset.LoadFromXml(xnNode, optional);

                                // First try to delete old settings forced from main project
                                items.RemoveAll(p => p.Id == item.Id && p.ProjectId == item.ProjectId);
                                // Check if any from next project is equal to loaded
                                if (items.Any(p => p.Id.Equals(item.Id)))
                                {
                                    //Verify if any of the items in collection matches the new id and the new ProjectId
                                    throw new Exception(string.Format("Conflicting database ids between projects {0}. Please make sure each linked project has unique ids for all their components", dataset.Name));
                                }

                                items.Add(item);
                            }
                        }
                    }

                    // The non-short-circuit & evaluates both sides. It throws when a type resolved
                    // but no items ended in the list, for example when no child element carries
                    // that type's FullName.
                    if (!items.Any() & bItemsAdded)
                        throw new Exception(string.Format("{0} list was not filled correctly", strMainNode));
                }
            }
        }

        internal static void RemoveItem(Guid locId)
        {
            // Removes the id from all three lists, so the caller does not need to know which list
            // holds it.
            Dictionaries.RemoveAll(p => p.Id.Equals(locId));
            LocalDatabases.RemoveAll(p => p.Id.Equals(locId));
            RelationalDatabases.RemoveAll(p => p.Id.Equals(locId));
        }

        public static BaseDataset GetItem(Guid locId)
        {
            BaseDataset item;
            // Searches dictionaries, then local, then relational, and returns null when the id is
            // in none of them.
            item = Dictionaries.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = LocalDatabases.FirstOrDefault(p => p.Id.Equals(locId));
            if (item == null)
                item = RelationalDatabases.FirstOrDefault(p => p.Id.Equals(locId));
            return item;
        }

        public static void AddItemGlobal(BaseDataset item, bool duplicateIfExists)
        {
            if (item == null)
                return;

            // An item whose id was already mapped, either as an old or a new id, takes the mapped
            // new id and is not added again. For example, if A was mapped to B earlier, an arrival
            // with id A becomes B.
            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            List<BaseDataset> items = null;
            switch (item.DatabaseType)
            {
                case DatabaseTypes.Dictionary:
                    items = Dictionaries;
                    break;
                case DatabaseTypes.Local:
                    items = LocalDatabases;
                    break;
                case DatabaseTypes.Relational:
                    items = RelationalDatabases;
                    break;
                default:
                    throw new Exception("Unhandled database type: " + item.DatabaseType);
            }

            var oldId = item.Id;

            // A new id is assigned before the name check, so the item always leaves with either
            // this id or an existing item's id.
            item.Id = Guid.NewGuid();

            if (items.Any(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)))
            {

                // With duplicates allowed, a counter is appended until the name is free. If
                // "Vendors" and "Vendors1" exist, the item becomes "Vendors2". Otherwise the item
                // takes the existing item's id, is not added, and no mapping is recorded.
                if (duplicateIfExists)
                {
                    var counter = 1;
                    var newName = item.Name;
                    while (items.Any(p => p.Name.ToLower().Equals(newName.ToLower())))
                        newName = item.Name + counter++;
                    item.Name = newName;
                    items.Add(item);
                    Global.UpdatedStoredIds.Add(oldId, item.Id);

                }
                else
                {
                    item.Id = items.First(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase)).Id;
                }
                return;
            }

            items.Add(item);
            Global.UpdatedStoredIds.Add(oldId, item.Id);


        }

        /// <summary>
        /// Works like AddItemGlobal, except that an existing item with the same name is replaced
        /// instead of renamed or reused.
        /// </summary>
        public static void ReplaceItemGlobal(BaseDataset item)
        {
            if (item == null)
                return;

            if (Global.UpdatedStoredIds.Any(p => p.Key == item.Id || p.Value == item.Id))
            {
                item.Id = Global.UpdatedStoredIds.First(p => p.Key == item.Id || p.Value == item.Id).Value;
                return;
            }

            List<BaseDataset> items = null;
            switch (item.DatabaseType)
            {
                case DatabaseTypes.Dictionary:
                    items = Dictionaries;
                    break;
                case DatabaseTypes.Local:
                    items = LocalDatabases;
                    break;
                case DatabaseTypes.Relational:
                    items = RelationalDatabases;
                    break;
                default:
                    throw new Exception("Unhandled database type: " + item.DatabaseType);
            }

            var oldId = item.Id;

            item.Id = Guid.NewGuid();

            var dup = items.FirstOrDefault(p => p.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));

            if(dup != null)
            {
                // Maps the removed item's id to the new id, so references to the replaced entry
                // follow it.
                Global.UpdatedStoredIds.Add(dup.Id, item.Id);
                items.Remove(dup);
            }

            items.Add(item);
            // oldId can already be a key here only when it equals the removed item's id, which the
            // mapping above has just recorded.
            if (!Global.UpdatedStoredIds.ContainsKey(oldId))
            {
                Global.UpdatedStoredIds.Add(oldId, item.Id);
            }

        }

        #endregion



        #region Change validation
        /// <summary>
        /// Cancellation is checked between items, and the results gathered so far are returned.
        /// Each result is stamped with the item's id, type name and name.
        /// </summary>
        public static IEnumerable<ValidateResult> ValidateAllItems(CancellationToken ct)
        {
            var results = new List<ValidateResult>();
            foreach (BaseDataset item in AllItems)
            {
                if (ct.IsCancellationRequested)
                    break;
                foreach (var result in item.Validate(ct))
                {
                    result.ObjectId = item.Id;
                    result.ObjectTypeString = item.GetType().Name;
                    result.ObjectName = item.Name;
                    result.ObjectType = CECommon.Interfaces.ValidateResult.ObjectTypes.Database;
                    results.Add(result);
                }
            }
            return results;
        }
        #endregion
        #endregion

        public static void ClearCollections()
        {
            // Uses the same "All" filter as LoadFromXml to empty the backing lists. It leaves
            // eventsInitialized and Global.UpdatedStoredIds as they are.
            foreach (var listProperty in typeof(DatabasesCollection).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => !p.Name.StartsWith("All")))
            {
                var list = listProperty.GetValue(null) as List<BaseDataset>;
                list.Clear();
            }
        }
    }
}
