/*
 * Runs the designer's and the routing host's settings calls against SettingsCalls.xml, a project
 * with every locator and dataset type. Each test reloads that project into the static
 * LocatorsCollection and DatabasesCollection. Helpers save those collections and profiles back to
 * XML and flatten every item into sorted path=value leaves keyed by list and id, so any two
 * projects can be compared. Copy and paste follow the designer's order: StoreItems, clone,
 * UnStoreItems; then clone, UpdateFromStored, UnStoreItems, and replaying Global.UpdatedStoredIds
 * through ReplaceIdGlobal and ReplaceLocatorId. The static constructor hooks the global events the
 * settings classes raise for recognition profiles, validation rules and formatters.
 */
using System.Globalization;
using System.Xml;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using CEActExtraction.Settings.Locators;
using CEActExtraction.Settings.Patterns.PatternTypes;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>
    /// The settings calls of the designer and the routing host on SettingsCalls.xml, a project holding each locator
    /// and dataset type: save and load, validation, copy and paste, id replacement, path migration and rule patterns.
    /// </summary>
    public class SettingsCallsTests
    {
        /// <summary>
        /// This constant hides System.IO.File inside the class, which is why file writes below
        /// spell out System.IO.File.
        /// </summary>
        private const string File = "SettingsCalls.xml";

        /// <summary>
        /// Loaded for every test instance, which refills the static collections that the helpers
        /// below read.
        /// </summary>
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject(File);

        /// <summary>
        /// A static constructor runs once per test run, so each handler is added only once even
        /// though many instances are made.
        /// </summary>
        static SettingsCallsTests()
        {
            // The designer's recognition profiles: a pasted locator keeps the profile it names, which the
            // projects pasted into here hold too.
            Action<SettingsProfile, bool> add = (p, numbered) => { };
            // The add and replace handlers do nothing; the locators only need a subscriber when a
            // paste names a recognition profile.
            Action<SettingsProfile> replace = p => { };
            FormatLocator.AddProfileGlobal += add;
            FormatLocator.ReplaceProfileGlobal += replace;
            BarcodeLocator.AddProfileGlobal += add;
            BarcodeLocator.ReplaceProfileGlobal += replace;
            ZoneLocator.AddProfileGlobal += add;
            ZoneLocator.ReplaceProfileGlobal += replace;
            ZoneLocatorBarcodeField.AddProfileGlobal += add;
            ZoneLocatorBarcodeField.ReplaceProfileGlobal += replace;
            ZoneLocatorOmrField.AddProfileGlobal += add;
            ZoneLocatorOmrField.ReplaceProfileGlobal += replace;
            ZoneLocatorRegField.AddProfileGlobal += add;
            ZoneLocatorRegField.ReplaceProfileGlobal += replace;
            RecognitionProfileSet.AddProfileGlobal += add;
            RecognitionProfileSet.ReplaceProfileGlobal += replace;
            // Only the Dollars id resolves to a rule; any other id gives null, as for a rule the
            // project doesn't have.
            PatternTypeField.GetValidationRule += id => id == Dollars.Id ? Dollars : null;
            // An unknown formatter id gives null through GetValueOrDefault.
            BaseLocator.GetFieldFormatter += id => Formatters.GetValueOrDefault(id);
            // Adding a formatter gives it a new id and stores it under that id, which the
            // formatter paste test checks. The cast means only Upper formatters can be added.
            BaseLocator.FormatterAddItemGlobal += (formatter, numbered) => Formatters[((Upper)formatter).Id = Guid.NewGuid()] = formatter;
        }

        /// <summary>
        /// Matches by exact type and name, and throws unless exactly one locator fits.
        /// </summary>
        private static T Locator<T>(string name) where T : BaseLocator => LocatorsCollection.AllItems.OfType<T>().Single(l => l.Name == name);

        /// <summary>The loaded locators and datasets.</summary>
        private static List<(Type Type, string Name, Guid Id)> Inventory() =>
            LocatorsCollection.AllItems.Select(l => (l.GetType(), l.Name, l.Id)).Concat(DatabasesCollection.AllItems.Select(d => (d.GetType(), d.Name, d.Id))).ToList();

        /// <summary>
        /// The ids of every loaded locator and dataset, for comparing before and after a paste.
        /// </summary>
        private static HashSet<Guid> ItemIds() => Inventory().Select(i => i.Id).ToHashSet();

        /// <summary>The locators, datasets and profiles as the designer saves a project.</summary>
        private static XmlDocument Save(params ExtractionSettings[] profiles)
        {
            // Builds the same layout as the project file: ProjectId, Locators, Databases,
            // Profiles.
            var xml = new XmlDocument();
            var root = xml.AppendChild(xml.CreateElement("Project"));
            // The project id comes from the first profile, so at least one profile must be passed.
            root.AppendChild(xml.CreateElement("ProjectId")).InnerText = profiles[0].ProjectId.ToString();
            LocatorsCollection.SaveToXml(xml, root.AppendChild(xml.CreateElement("Locators")));
            DatabasesCollection.SaveToXml(xml, root.AppendChild(xml.CreateElement("Databases")));
            var xnProfiles = root.AppendChild(xml.CreateElement("Profiles"));
            foreach (var profile in profiles)
                xnProfiles.AppendChild(profile.SaveToXml(xml));
            // Only the XML in memory is returned; callers save it to disk when a load needs a
            // file.
            return xml;
        }

        /// <summary>Each locator, dataset and profile by list and id, with its settings as path=value.</summary>
        private static Dictionary<string, List<string>> Items(XmlNode root) =>
            root.SelectNodes("Locators/*/* | Databases/*/* | Profiles/" + typeof(ExtractionSettings).FullName).Cast<XmlNode>()
                .ToDictionary(n => n.ParentNode.Name + "/" + Guid.Parse(n["Id"].InnerText), n => Leaves(n, "").Order().ToList());

        /// <summary>
        /// Recurses down to elements without child elements and writes each as its path and text.
        /// For example, &lt;A&gt;&lt;B&gt;x&lt;/B&gt;&lt;/A&gt; under an item gives "/A/B=x". Text
        /// that parses as a GUID is written in one standard form, so ids written with different
        /// casing still compare equal.
        /// </summary>
        private static IEnumerable<string> Leaves(XmlNode node, string path) =>
            node.ChildNodes.OfType<XmlElement>().Any()
                ? node.ChildNodes.OfType<XmlElement>().SelectMany(c => Leaves(c, path + "/" + c.Name))
                : new[] { path + "=" + (Guid.TryParse(node.InnerText, out var id) ? id.ToString() : node.InnerText) };

        /// <summary>Every id the saved settings name besides the items' and fields' own ids.</summary>
        private static List<Guid> Links(XmlNode root) =>
            root.SelectNodes(".//*[not(*) and name() != 'Id']").Cast<XmlNode>()
                .Select(n => Guid.TryParse(n.InnerText, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToList();

        /// <summary>What the databases, locators and profiles report, as "name: message".</summary>
        private static List<string> Messages(params ExtractionSettings[] profiles) =>
            profiles.SelectMany(ExtractionHost.Validate).Select(r => r.ObjectName + ": " + r.Message).Distinct().Order().ToList();

        #region SaveToXml and LoadFromXml

        [Fact]
        public void SettingsFileSavesAndLoadsBackToEqualSettings()
        {
            // The raw file is read without the project loader, so it shows exactly what is on
            // disk.
            var source = new XmlDocument();
            source.Load(File);

            // Saves from the static collections that the constructor's load filled.
            var saved = Save(profile);

            // Items keyed by list and id must be the same set before and after the save.
            var before = Items(source.DocumentElement);
            var after = Items(saved.DocumentElement);
            Assert.Equal(before.Keys.Order(), after.Keys.Order());
            // Only lost leaves count: a save may add leaves the file left out, but it may not drop
            // any.
            var lost = before.SelectMany(p => p.Value.Except(after[p.Key]).Select(l => p.Key + l)).ToList();
            Assert.True(lost.Count == 0, string.Join("\n", lost));
            saved.Save("SettingsCalls-saved.xml");
            // A second round trip must give identical XML, so loading a saved file changes
            // nothing.
            Assert.Equal(saved.OuterXml, Save(ExtractionHost.LoadProject("SettingsCalls-saved.xml")).OuterXml);
        }

        [Fact]
        public void SubstitutionsWithAnEmptyReplacementAndPositionsSavedInAnotherCultureLoadBack()
        {
            // An empty replacement checks that "" survives the save rather than being dropped.
            var substitutions = new List<KeyValuePair<string, string>> { new("O", ""), new("l", "1") };
            ((LocalDatabase)DatabasesCollection.LocalDatabases[0]).FieldSettings[0].Substitutions.AddRange(substitutions);
            // The XML saved under the current culture, which the German save must reproduce.
            var saved = Save(profile).OuterXml;
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so a position such as 6.77 would become 6,77 if
            // the save used the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally restores the culture even if the save throws, so later tests don't run
            // in de-DE.
            try { Save(profile).Save("SettingsCalls-saved.xml"); }
            finally { CultureInfo.CurrentCulture = culture; }
            // The file saved under de-DE loads back to the same XML as the save under the current
            // culture.
            Assert.Equal(saved, Save(ExtractionHost.LoadProject("SettingsCalls-saved.xml")).OuterXml);

            // The load refills the static collections, so the checks below read the loaded values.
            ExtractionHost.LoadProject("SettingsCalls-saved.xml");

            Assert.Equal(substitutions, ((LocalDatabase)DatabasesCollection.LocalDatabases[0]).FieldSettings[0].Substitutions);
            var mark = Locator<ZoneLocator>("MembershipForm").RegistrationFields[0];
            // The registration mark's position must come back as the same decimal numbers.
            Assert.Equal((6.77, 8.5), (mark.PositionX, mark.PositionY));
        }

        #endregion

        #region ValidateAllItems and Validate

        /// <summary>What the sample project reports: a server, a runtime and a model it cannot reach, and the retired classifier.</summary>
        private static readonly string[] Unreachable =
        {
            "Customers: Invalid connection string: A network-related or instance-specific error",
            "FormerClassifier: ABBYY classification has been removed. Configure a new ONNX classifier locator.",
            "ProcessModel: SelectionListModelLocator: ",
            "Sender: Model path not set or cannot be found",
        };

        [Fact]
        public void SettingsFileReportsOnlyWhatItCannotReach()
        {
            // Messages are distinct and sorted, so they line up with Unreachable in order.
            var messages = Messages(profile);

            // The length is checked first because Zip stops at the shorter list and could hide an
            // extra or missing message.
            Assert.Equal(Unreachable.Length, messages.Count);
            // Each message only has to start with its expected text, since the rest holds details
            // from the system.
            Assert.All(Unreachable.Zip(messages), p => Assert.StartsWith(p.First, p.Second));
        }

        [Fact]
        public void EachTypeReportsItsOwnMistake()
        {
            // The group has no closing parenthesis, so the pattern can't be parsed.
            Locator<FormatLocator>("InvoiceNumbers").Patterns[0].SearchPattern = "INV-(\\d";
            Locator<FormatLocator>("Currency").Anchors.Add(new LocatorAnchor { SearchPattern = "" });
            // A random id points to an OCR profile the project doesn't have.
            Locator<FormatLocator>("InvoiceNumbersOcr").OcrSettingsId = Guid.NewGuid();
            Locator<ScriptLocator>("OuterLines").Patterns[0].SearchPattern = "";
            Locator<BarcodeLocator>("ShipmentCodes").BarcodeSettingsId = Guid.NewGuid();
            Locator<DatabaseLocator>("Supplier").DatabaseId = Guid.NewGuid();
            // The combo's first item points to a locator that doesn't exist.
            Locator<ComboLocator>("Amounts").ComboItems[0].LocatorId = Guid.NewGuid();
            Locator<ZoneLocator>("MembershipForm").TemplateFile = "zones/missing.png";
            Locator<TrainableLocator>("Trained").FieldTemplateId = "";
            Locator<OnnxClassifierLocator>("DocumentClassifier").ModelFolder = "missing";
            Locator<SignatureLocator>("Signatures").HostAddress = "";
            Locator<SelectionListLocator>("Selectielijst").CatalogPath = "selectionlist/missing.json";
            Locator<PersonLocator>("Sender").LocatorOcrType = LocatorOcrTypes.OcrExisting;
            Locator<SelectionListModelLocator>("ProcessModel").CandidateTypesScriptLocatorId = Guid.NewGuid();
            // A relative path with no file behind it.
            DatabasesCollection.Dictionaries.Single().ConnectionString = "missing.txt";
            ((BaseDatabase)DatabasesCollection.LocalDatabases[0]).RecordIdColumn = "Number";
            // Points the field to a locator id that doesn't exist.
            profile.ExtractionFields.Single(f => f.Name == "OrderNumber").LocatorId = Guid.NewGuid();

            // Messages(profile) runs first and captures the broken state. The reload in the
            // argument then brings back the file's settings, whose baseline messages are taken
            // away. What remains are only the new mistakes.
            var messages = Messages(profile).Except(Messages(ExtractionHost.LoadProject(File))).ToList();

            string[] expected =
            {
                ": Field 'OrderNumber' has no valid locator set",
                "Amounts: ComboLocator item has no valid locator set",
                "Currency: Pattern cannot be empty",
                "DocumentClassifier: Classifier: Could not find a part of the path",
                "InvoiceNumbers: Invalid pattern: Invalid pattern 'INV-(\\d' at offset 7. Not enough )'s.",
                "InvoiceNumbersOcr: Ocr was enabled but no profile selected",
                "MembershipForm: Template file path not set or cannot be accessed",
                "OuterLines: Pattern cannot be empty",
                "ProcessModel: Classifier: Could not find a part of the path",
                "ProcessModel: SelectionListModelLocator: the selected candidate types script locator does not exist or is not a script locator.",
                "Selectielijst: SelectionListLocator: Could not find file",
                "Sender: No ocr profile selected",
                "ShipmentCodes: No barcode recognition profile selected",
                "Signatures: Host address cannot be null",
                "Supplier: Database locator has no database set",
                "Suppliers: Dictionary file path not set or cannot be accessed",
                "Suppliers: Unique column Number does not exist in the selected columns",
                "Trained: Template field not set",
            };
            // The custom failure message lists the messages actually found, so a mismatch is easy
            // to read.
            Assert.True(expected.Length == messages.Count && expected.Zip(messages).All(p => p.Second.StartsWith(p.First)), string.Join("\n", messages));
        }

        [Fact]
        public void FieldSwitchedToAnotherSearchTypeDropsItsLocatorAndNewFieldsCompare()
        {
            var field = (ExtractionField)profile.ExtractionFields.Single(f => f.Name == "OrderNumber");

            // Switching the search type drops the field's locator, so the field reports that it
            // has no valid locator.
            field.SetSearchType(SearchTypes.Database);

            // That must be the only new message.
            Assert.Equal(": Field 'OrderNumber' has no valid locator set", Assert.Single(Messages(profile).Except(Messages(ExtractionHost.LoadProject(File)))));
            // Two new default fields compare equal.
            Assert.True(new ExtractionField().CompareField(new ExtractionField()));
        }

        [Fact]
        public void ConfidenceIsValidOnlyWhenEveryAlternativeMeetsTheMinimum()
        {
            // The alternatives' confidences are 90 and 40.
            var result = new ExtractionResult { Alternatives = { new Alternative { Confidence = 90 }, new Alternative { Confidence = 40 } } };

            // With a minimum of 40, both alternatives meet it and the result is true; with 50, the
            // 40 fails and the result is false.
            Assert.Equal(new[] { true, false }, new[] { 40, 50 }.Select(result.IsConfidenceValid));
        }

        #endregion

        #region Copy and paste: StoreItems, UpdateFromStored, UnStoreItems, AddItemGlobal, ReplaceItemGlobal

        /// <summary>The designer's copy: the profile stores its locators with their datasets and linked locators.</summary>
        private ExtractionSettings Copy()
        {
            // StoreItems puts the profile's locators, their datasets and their linked locators
            // inside the profile, so the clone carries them along.
            profile.StoreItems();
            var clipboard = ObjectCopier.Clone(profile);
            // UnStoreItems takes them out again, so the source profile is left as it was.
            profile.UnStoreItems();
            return clipboard;
        }

        /// <summary>Another project, with the same recognition profiles and an empty extraction profile.</summary>
        private static void LoadOtherProject()
        {
            var xml = new XmlDocument();
            xml.Load(File);
            // Removes every locator and dataset and the profile's fields, but keeps the
            // recognition profiles that pasted locators name.
            foreach (XmlNode node in xml.SelectNodes("/*/Locators/* | /*/Databases/* | /*/Profiles/*/Fields/*"))
                node.ParentNode.RemoveChild(node);
            // A new project id makes it a different project from the source.
            xml.DocumentElement["ProjectId"].InnerText = Guid.NewGuid().ToString();
            xml.Save("OtherProject.xml");
            // Loading replaces the static collections with this nearly empty project.
            ExtractionHost.LoadProject("OtherProject.xml");
        }

        /// <summary>
        /// The designer's paste: a copy of the clipboard brings its stored items into the loaded project, then every
        /// locator and the profiles follow the ids that the paste changed.
        /// </summary>
        private static ExtractionSettings Paste(ExtractionSettings clipboard, RulePasteLogic logic, params ExtractionSettings[] profiles)
        {
            // The clipboard is cloned again, so the same clipboard can be pasted more than once.
            var pasted = ObjectCopier.Clone(clipboard);
            // Cleared first, so only this paste's id changes are replayed below.
            Global.UpdatedStoredIds.Clear();
            // UpdateFromStored adds or reuses the stored items according to the paste logic and
            // records each id it changes in Global.UpdatedStoredIds.
            pasted.UpdateFromStored(logic);
            pasted.UnStoreItems();
            // Each old id is replaced in every locator and in each profile given plus the pasted
            // one, so every reference follows the ids the paste changed.
            foreach (var (oldId, newId) in Global.UpdatedStoredIds)
            {
                LocatorsCollection.ReplaceIdGlobal(oldId, newId);
                foreach (var p in profiles.Append(pasted))
                    p.ReplaceLocatorId(oldId, newId);
            }
            return pasted;
        }

        /// <summary>The ids that the saved items of these ids and the profiles link to, among the ids given.</summary>
        private static List<Guid> LinksOf(ICollection<Guid> items, ICollection<Guid> among, params ExtractionSettings[] profiles)
        {
            // Saves the current state with the given profiles and collects the links from the
            // chosen items and from every profile, keeping only ids in the among set.
            var root = Save(profiles).DocumentElement;
            return root.SelectNodes("Locators/*/* | Databases/*/*").Cast<XmlNode>().Where(n => items.Contains(Guid.Parse(n["Id"].InnerText)))
                .Concat(root.SelectNodes("Profiles/*").Cast<XmlNode>()).SelectMany(Links).Where(among.Contains).ToList();
        }

        [Fact]
        public void PastedProfileBringsCopiesOfItsItemsLinkedAsInTheSourceProject()
        {
            // The source XML is taken before the paste, for rewriting with the copies' ids later.
            var source = Save(profile).OuterXml;
            // Customers is left out because it is not among the pasted items.
            var messages = Messages(profile).Where(m => !m.StartsWith("Customers:")).ToList();
            var originals = Inventory();
            var clipboard = Copy();

            LoadOtherProject();
            // NewNumberedName is used, but the other project holds none of these names, so the
            // items keep their names.
            var pasted = Paste(clipboard, RulePasteLogic.NewNumberedName);

            var copies = Inventory();
            // Exactly two source items, Customers and FormerSuppliers, have no copy of the same
            // type and name.
            Assert.Equal(new[] { "Customers", "FormerSuppliers" }, originals.Where(o => !copies.Any(c => c.Type == o.Type && c.Name == o.Name)).Select(o => o.Name).Order());
            // Every pasted item got a new id.
            Assert.Empty(copies.Select(c => c.Id).Intersect(originals.Select(o => o.Id)));
            // Rewrites the source XML so each original id becomes its copy's id, matched by type
            // and name.
            foreach (var copy in copies)
                source = source.Replace(originals.Single(o => o.Type == copy.Type && o.Name == copy.Name).Id.ToString(), copy.Id.ToString());
            var expected = Items(new XmlDocument { InnerXml = source }.DocumentElement);
            // After the rewrite, every pasted item must have the same settings as its source item.
            foreach (var (item, leaves) in Items(Save(pasted).DocumentElement))
                Assert.Equal(expected[item], leaves);
            // Validation reports the same messages as the source project did.
            Assert.Equal(messages, Messages(pasted));
        }

        [Fact]
        public void PastingAgainReusesTheItemsOfTheSameName()
        {
            var clipboard = Copy();
            LoadOtherProject();
            var first = Paste(clipboard, RulePasteLogic.NewName);
            // The ids after the first paste, to compare with after the second.
            var ids = ItemIds();

            // The second paste is given the first profile, so any id changes reach it too.
            var second = Paste(clipboard, RulePasteLogic.NewName, first);

            // With NewName, same-named items are reused and no new ids appear.
            Assert.Equal(ids.Order(), ItemIds().Order());
            // Both pasted profiles point their fields to the same locators.
            Assert.Equal(first.ExtractionFields.Select(f => f.LocatorId), second.ExtractionFields.Select(f => f.LocatorId));
        }

        [Fact]
        public void LocatorsWhoseTemplateMarkerOrProfileIsUnsetOrGoneAreCopiedAndPastedWithoutIt()
        {
            // The template is unset, and two lines down a profile id points to nothing, so the
            // copy must cope with both.
            Locator<TrainableLocator>("Trained").LocatorTemplate = null;
            Locator<TableLocator>("LineItems").LocatorLineItemStart = null;
            Locator<ZoneLocator>("MembershipForm").ImageCleanupAdvancedSettingsId = Guid.NewGuid();
            Locator<BarcodeLocator>("ShipmentCodes").BarcodeSettingsId = Guid.NewGuid();
            var clipboard = Copy();
            LoadOtherProject();

            Paste(clipboard, RulePasteLogic.NewName);

            // A missing template or marker is pasted as an empty id rather than failing.
            Assert.Equal(Guid.Empty, Locator<TrainableLocator>("Trained").LocatorTemplateId);
            Assert.Equal(Guid.Empty, Locator<TableLocator>("LineItems").LocatorLineItemStartId);
            // The table start, which was set, is still linked by name after the paste.
            Assert.Equal("TableStart", ((BaseLocator)Locator<TableLocator>("LineItems").LocatorTableStart).Name);
        }

        [Fact]
        public void PastingAgainWithNewNamesGivesNumberedCopiesLinkedToEachOther()
        {
            var clipboard = Copy();
            LoadOtherProject();
            var first = Paste(clipboard, RulePasteLogic.NewNumberedName);
            var before = ItemIds();

            // NewNumberedName gives the second paste new items, named with a number added, for
            // example LineItems1 and Suppliers1.
            var second = Paste(clipboard, RulePasteLogic.NewNumberedName, first);

            var added = ItemIds().Except(before).ToList();
            // The count doubles: one new item for every item of the first paste.
            Assert.Equal(before.Count, added.Count);
            Assert.Contains(LocatorsCollection.TableLocators, l => l.Name == "LineItems1");
            Assert.Contains(DatabasesCollection.Dictionaries, d => d.Name == "Suppliers1");
            // The new items and the second profile link only to the new items.
            var links = LinksOf(added, ItemIds(), second);
            Assert.NotEmpty(links);
            Assert.Empty(links.Except(added));
            // The first paste's items still link only among themselves.
            Assert.Empty(LinksOf(before, ItemIds(), first).Except(before));
        }

        [Fact]
        public void PastingAgainWithReplaceReplacesTheItemsAndTheirReferrersFollow()
        {
            var clipboard = Copy();
            LoadOtherProject();
            var first = Paste(clipboard, RulePasteLogic.NewNumberedName);
            var before = ItemIds();

            // Overwrite replaces the first paste's items with new ones of the same names.
            var second = Paste(clipboard, RulePasteLogic.Overwrite, first);

            var after = ItemIds();
            // The count stays the same, but every id is new.
            Assert.Equal(before.Count, after.Count);
            Assert.Empty(before.Intersect(after));
            // No link from either profile or from the new items still points to an old id.
            var links = LinksOf(after, before.Union(after).ToList(), first, second);
            Assert.NotEmpty(links);
            Assert.Empty(links.Except(after));
            // The first profile is passed to Paste, so its fields follow the replaced ids and
            // match the second profile's.
            Assert.Equal(first.ExtractionFields.Select(f => f.LocatorId), second.ExtractionFields.Select(f => f.LocatorId));
        }

        [Fact]
        public void ZoneFieldsWhoseProfileIsGoneAreCopiedAndPasted()
        {
            var form = Locator<ZoneLocator>("MembershipForm");
            // An id no profile in either project has, set on every kind of zone field.
            var gone = Guid.NewGuid();
            form.RegistrationFields[0].OcrZoneSettingsId = gone;
            form.Fields.OfType<ZoneLocatorOmrField>().First().OmrSettingsId = gone;
            form.Fields.OfType<ZoneLocatorBarcodeField>().Single().BarcodeZoneSettingsId = gone;
            form.Fields.OfType<ZoneLocatorTextField>().First().RecognitionProfiles[1].SettingsId = gone;
            var clipboard = Copy();

            LoadOtherProject();
            Paste(clipboard, RulePasteLogic.NewNumberedName);

            var pasted = Locator<ZoneLocator>("MembershipForm");
            Assert.NotEqual(form.Id, pasted.Id);
            // The locator itself gets a new id, but the ids of the missing profiles are kept as
            // they were.
            Assert.Equal(new[] { gone, gone, gone }, new[] { pasted.RegistrationFields[0].OcrZoneSettingsId, pasted.Fields.OfType<ZoneLocatorOmrField>().First().OmrSettingsId, pasted.Fields.OfType<ZoneLocatorBarcodeField>().Single().BarcodeZoneSettingsId });
            Assert.Equal(gone, pasted.Fields.OfType<ZoneLocatorTextField>().First().RecognitionProfiles[1].SettingsId);
        }

        [Fact]
        public void PastedLocatorsKeepUnsetMailHeaderRulesAndProfilesTheProjectLacks()
        {
            // A mail header locator with no table start but with a table end.
            Locator<MailHeaderLocator>("MailHeaders").LocatorTableStart = null;
            // One new id goes to both locators, for an OCR profile the other project lacks.
            var profileId = Locator<FormatLocator>("Currency").OcrSettingsId = Locator<DatabaseLocator>("Supplier").OcrSettingsId = Guid.NewGuid();
            var clipboard = Copy();

            LoadOtherProject();
            Paste(clipboard, RulePasteLogic.NewName);

            var mailHeaders = Locator<MailHeaderLocator>("MailHeaders");
            // The unset start stays empty, and the end follows the pasted HeaderEnd's new id.
            Assert.Equal((Guid.Empty, Locator<FormatLocator>("HeaderEnd").Id), (mailHeaders.LocatorTableStartId, mailHeaders.LocatorTableEndId));
            // Profile ids the project lacks are kept rather than cleared.
            Assert.Equal(profileId, Locator<FormatLocator>("Currency").OcrSettingsId);
            Assert.Equal(profileId, Locator<DatabaseLocator>("Supplier").OcrSettingsId);
        }

        [Fact]
        public void PastedLocatorLinksItsFormatterUnderTheIdThatThePasteGaveIt()
        {
            // Registered under its own id, so the locator can resolve it through
            // GetFieldFormatter.
            var formatter = new Upper { Id = Guid.NewGuid() };
            Formatters[formatter.Id] = formatter;
            Locator<FormatLocator>("Currency").Formatter = formatter;
            var clipboard = Copy();

            LoadOtherProject();
            // The paste adds the formatter through FormatterAddItemGlobal, which gives it a new
            // id.
            Paste(clipboard, RulePasteLogic.NewName);

            var formatterId = Locator<FormatLocator>("Currency").FormatterId;
            // The locator now names the formatter by that new id, which must be registered.
            Assert.NotEqual(formatter.Id, formatterId);
            Assert.Contains(formatterId, Formatters.Keys);
        }

        #endregion

        #region ReplaceIdGlobal

        [Fact]
        public void EveryReferenceFollowsTheNewIdOfItsLocatorDatasetOrProfile()
        {
            var source = new XmlDocument();
            source.Load(File);
            var expected = Save(profile).OuterXml;
            // The new ids cover the profiles under Profiles other than the extraction profile, and
            // every locator and dataset.
            var newIds = source.SelectNodes("/*/Profiles/*/Id").Cast<XmlNode>().Where(n => n.ParentNode.Name != typeof(ExtractionSettings).FullName).Select(n => Guid.Parse(n.InnerText))
                .Concat(LocatorsCollection.AllItems.Select(l => l.Id)).Concat(DatabasesCollection.AllItems.Select(d => d.Id))
                .ToDictionary(id => id, id => Guid.NewGuid());
            // The items get their new ids first; the loop below then moves every reference to
            // them.
            LocatorsCollection.AllItems.ForEach(l => l.Id = newIds[l.Id]);
            DatabasesCollection.AllItems.ForEach(d => d.Id = newIds[d.Id]);

            foreach (var (oldId, newId) in newIds)
            {
                LocatorsCollection.ReplaceIdGlobal(oldId, newId);
                // References inside the profile, such as its fields' locator ids, follow each
                // change too.
                profile.ReplaceLocatorId(oldId, newId);
                // Replacing the id text in the XML saved before gives the result to expect.
                expected = expected.Replace(oldId.ToString(), newId.ToString());
            }

            // The XML is identical except for the ids, so no reference was missed.
            Assert.Equal(expected, Save(profile).OuterXml);
        }

        #endregion

        #region MigratePaths

        [Fact]
        public void MigratedProjectFindsItsDictionaryModelFoldersAndSelectionListFilesUnderTheNewRoot()
        {
            // The messages before the move, which should return once migration is done.
            var reported = Messages(profile);
            var oldRoot = Path.Combine(Path.GetTempPath(), "ceact-former-project");
            var list = Locator<SelectionListLocator>("Selectielijst");
            var model = Locator<SelectionListModelLocator>("ProcessModel");
            var classifier = Locator<OnnxClassifierLocator>("DocumentClassifier");
            var dictionary = DatabasesCollection.Dictionaries.Single();
            // Path.Combine puts the relative paths from the file under a temp root where these
            // files don't exist.
            list.CatalogPath = Path.Combine(oldRoot, list.CatalogPath);
            list.PreselectionPath = Path.Combine(oldRoot, list.PreselectionPath);
            list.GoldenSetPath = Path.Combine(oldRoot, list.GoldenSetPath);
            list.DiagnosticOutputDirectory = Path.Combine(oldRoot, list.DiagnosticOutputDirectory);
            model.ModelRoot = Path.Combine(oldRoot, model.ModelRoot);
            model.CatalogPath = Path.Combine(oldRoot, model.CatalogPath);
            classifier.ModelFolder = Path.Combine(oldRoot, classifier.ModelFolder);
            dictionary.ConnectionString = Path.Combine(oldRoot, dictionary.ConnectionString);
            // These messages are new, so every moved path now fails.
            var missing = Messages(profile).Except(reported).ToList();
            Assert.Contains(missing, m => m.StartsWith("Suppliers: Dictionary file path not set or cannot be accessed"));
            Assert.Contains(missing, m => m.StartsWith("DocumentClassifier: Classifier: Could not find"));
            Assert.Contains(missing, m => m.StartsWith("Selectielijst: SelectionListLocator: Could not find"));
            var migration = new ConfigMigration();
            // Maps the old root prefix to the current directory, which holds the sample files.
            migration.Replacements[oldRoot] = Directory.GetCurrentDirectory();

            LocatorsCollection.MigratePaths(migration);
            // Datasets are migrated one by one, apart from MigratePaths on the locators.
            DatabasesCollection.AllItems.ForEach(d => d.Migrate(migration));

            var newRoot = Directory.GetCurrentDirectory();
            // Each path must become the new root joined with its original relative path.
            Assert.Equal(new[] { "selectionlist/catalog.json", "selectionlist/preselection.json", "selectionlist/goldenset.csv", "selectionlist/diagnostics", "slmodel", "selectionlist/catalog.json", "classifier", "suppliers.txt" }.Select(p => Path.Combine(newRoot, p)),
                new[] { list.CatalogPath, list.PreselectionPath, list.GoldenSetPath, list.DiagnosticOutputDirectory, model.ModelRoot, model.CatalogPath, classifier.ModelFolder, dictionary.ConnectionString });
            // The messages are back to those from before the move.
            Assert.Equal(reported, Messages(profile));

            // To a sibling folder: the dictionary's path is migrated once, and a folder beside the old root stays.
            var sibling = new ConfigMigration();
            sibling.Replacements[newRoot] = newRoot + "-v2";
            // A sibling folder whose name only begins with the root's text.
            list.DiagnosticOutputDirectory = newRoot + "-archive";
            LocatorsCollection.MigratePaths(sibling);
            // The dictionary is migrated once here; its path must get the -v2 folder once, not
            // twice.
            dictionary.Migrate(sibling);
            // The archive folder is left alone, even though its text starts with the old root.
            Assert.Equal((newRoot + "-archive", Path.Combine(newRoot + "-v2", "suppliers.txt")), (list.DiagnosticOutputDirectory, dictionary.ConnectionString));
        }

        #endregion

        #region ExtractionPattern.IsMatch

        /// <summary>The routing host's view of a document: the document itself, with the mail it came with.</summary>
        private class RoutedDocument : WorkflowDocument, IImportInfo
        {
            /// <summary>
            /// Wraps one document as the mail's only child, keeping its file names and origin type.
            /// </summary>
            public RoutedDocument(WorkflowDocument document, string subject) : base(document.StoredFullName, document.OriginalFileName)
            {
                OriginType = document.OriginType;
                Children = new List<WorkflowDocument> { document };
                Subject = subject;
            }

            public List<WorkflowDocument> Children { get; }
            /// <summary>
            /// The mail has no body; only the subject carries text.
            /// </summary>
            public string Body => "";
            public string BodyHtml => "";
            public string Subject { get; }
        }

        /// <summary>The routing host's validation rule: the value is one of the values given.</summary>
        private class OneOf(Guid id, params string[] values) : IValidationRule
        {
            public Guid Id => id;
            public IValidationRuleResult Execute(WorkflowDocument doc, IExtractionResult result, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications src, IDocumentProcess docProcess = null, IValidationRuleField field = null) =>
                new Result(values.Contains(result.Value));
            public IValidationRuleResult ValidateAlternatives(object arg1, object arg2, IAlternative alternative, object arg4, object arg5, object arg6, CancellationToken arg7, object arg8) => throw new NotSupportedException();
            public void StoreItems() { }
            public void UnStoreItems() { }
            public void UpdateFromStored(RulePasteLogic logic) { }
        }

        /// <summary>
        /// A validation result carrying only whether everything is valid.
        /// </summary>
        private record Result(bool IsValidAll) : IValidationRuleResult;

        /// <summary>The designer's formatters by id: adding one, as a paste does, gives it a new id.</summary>
        private static readonly Dictionary<Guid, IFieldFormatter> Formatters = new();

        private class Upper : IFieldFormatter
        {
            public Guid Id { get; set; }
            public void Execute(WorkflowDocument doc, IExtractionResult result, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SrcApplications src) { }
            /// <summary>
            /// Uppercases the value using the current culture.
            /// </summary>
            public string FormatValue(string value) => value.ToUpper();
            public void StoreItems() { }
            public void UnStoreItems() { }
            public void UpdateFromStored(RulePasteLogic logic) { }
        }

        /// <summary>
        /// Its id is the ValidationRuleId that the Dollars rule names, and it allows only USD.
        /// </summary>
        private static readonly OneOf Dollars = new(new Guid("77777777-0000-0000-0000-000000000001"), "USD");
        /// <summary>
        /// The id the rules' dictionary pattern names, which AddInvoiceSeries gives its dictionary.
        /// </summary>
        private static readonly Guid InvoiceSeries = new("77777777-0000-0000-0000-000000000002");

        /// <summary>
        /// The routing host's rules, a pattern tree each (pattern type 1 Locator, 2 ExtractionField, 3 FileName, 4 Origin;
        /// match logic 0 MATCH, 1 AND, 2 OR, 3 NOT; match object type 0 regex, 1 fixed, 2 dictionary; comparator 0
        /// contains, 1 equals, 2 starts with; locator target 0 files, 2 subject).
        /// </summary>
        private const string Rules = """
            <Rules>
              <Rule Route="Scans"><Pattern><PatternType>4</PatternType><PatternTypeObject><OriginType>1</OriginType></PatternTypeObject></Pattern></Rule>
              <Rule Route="Dollars"><Pattern><PatternType>2</PatternType><PatternTypeObject><ExtractionFieldName>currency</ExtractionFieldName><ValidationRuleId>77777777-0000-0000-0000-000000000001</ValidationRuleId></PatternTypeObject></Pattern></Rule>
              <Rule Route="OrdersNotFromAcme"><Pattern><MatchLogic>1</MatchLogic><Patterns>
                <Pattern><MatchObject>ord-\d</MatchObject><MatchComparator>2</MatchComparator><PatternType>1</PatternType><PatternTypeObject><LocatorId>aaaaaaaa-0000-0000-0000-000000000003</LocatorId><TargetType>0</TargetType></PatternTypeObject></Pattern>
                <Pattern><MatchLogic>3</MatchLogic><Patterns><Pattern><PatternType>3</PatternType><PatternTypeObject><Pattern>globex-.*\.pdf|acme-.*\.pdf</Pattern></PatternTypeObject></Pattern></Patterns></Pattern>
              </Patterns></Pattern></Rule>
              <Rule Route="SeriesThreeOrAcmeMail"><Pattern><MatchLogic>2</MatchLogic><Patterns>
                <Pattern><MatchObjectType>2</MatchObjectType><DictionaryId>77777777-0000-0000-0000-000000000002</DictionaryId><PatternType>1</PatternType><PatternTypeObject><LocatorId>aaaaaaaa-0000-0000-0000-000000000001</LocatorId><TargetType>0</TargetType></PatternTypeObject></Pattern>
                <Pattern><MatchObjectType>1</MatchObjectType><MatchComparator>1</MatchComparator><MatchObject>acme corporation</MatchObject><PatternType>1</PatternType><PatternTypeObject><LocatorId>aaaaaaaa-0000-0000-0000-000000000004</LocatorId><TargetType>2</TargetType></PatternTypeObject></Pattern>
              </Patterns></Pattern></Rule>
            </Rules>
            """;

        /// <summary>
        /// Each Rule's Route attribute is paired with the pattern tree loaded from its Pattern
        /// element.
        /// </summary>
        private static List<(string Route, ExtractionPattern Pattern)> LoadRules(string xml) =>
            new XmlDocument { InnerXml = xml }.SelectNodes("Rules/Rule").Cast<XmlElement>()
                .Select(r => (r.GetAttribute("Route"), (ExtractionPattern)new ExtractionPattern().LoadFromXml(r["Pattern"], true))).ToList();

        /// <summary>The word list of invoice series, one regular expression a line.</summary>
        private static void AddInvoiceSeries()
        {
            // A unique temp file, because the test adds it to the loaded project.
            var file = Path.Combine(Path.GetTempPath(), "ceact-series-" + Guid.NewGuid() + ".txt");
            // Matches invoice numbers of the 3xxx and 9xxx series.
            System.IO.File.WriteAllLines(file, new[] { "INV-3\\d{3}", "INV-9\\d{3}" });
            DatabasesCollection.Dictionaries.Add(new Dictionary { Id = InvoiceSeries, Name = "InvoiceSeries", ConnectionString = file });
        }

        [Fact]
        public void RulePatternsLoadedFromXmlRouteEachDocumentOfTheBatch()
        {
            AddInvoiceSeries();
            // Only the Currency field stays, so the run extracts just the value the Dollars rule
            // checks.
            profile.ExtractionFields.RemoveAll(f => f.Name != "Currency");
            var batch = new BatchProcess(new[]
            {
                TestPdf.Write(new[] { "Invoice INV-1001", "Order ORD-77", "Amount due 120.00 USD" }),
                TestPdf.Write(new[] { "Invoice INV-2001", "Amount due 80.00" }),
                TestPdf.Write(new[] { "Invoice INV-3001", "Order ORD-5", "Amount due 15.00 GBP" }),
            }, false);
            var docs = batch.AllExportDocuments;
            docs[0].OriginalFileName = "acme-0417.pdf";
            // The first document gets a name that the exclusion pattern fits exactly, the second
            // gets origin type 1 for Scans, and the third a name with a prefix before that form.
            docs[1].OriginType = (OriginTypes)1;
            docs[2].OriginalFileName = "re-acme-0417.pdf";
            // The rules check the results that this run stores on the documents.
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            var subjects = new[] { "Order from Acme", "", "" };

            var rules = LoadRules(Rules);
            var routes = docs.Select((doc, i) => string.Join(" ", rules.Where(r => r.Pattern.IsMatch(new RoutedDocument(doc, subjects[i]), true,
                new Progress<ProgressMessage>(), CancellationToken.None, profile.ProjectId, batch)).Select(r => r.Route)));

            // The second document is a scan. The first has USD, so Dollars applies, but its name
            // is excluded from OrdersNotFromAcme. The third still gets that route, so the
            // file-name pattern must match the whole name, and INV-3001 fits the dictionary.
            Assert.Equal(new[] { "Dollars SeriesThreeOrAcmeMail", "Scans", "OrdersNotFromAcme SeriesThreeOrAcmeMail" }, routes);
        }

        [Fact]
        public void LocatorPatternComparesTheLocatorsValuesAsItsMatchObjectAndComparatorSay()
        {
            var mail = new ImportInfo { Subject = "Credit note INV-1002 for invoice INV-1001" };
            // Match object type 1 is fixed and 0 is regex, and values are compared without regard
            // to case.
            var cases = new (int Type, int Comparator, string MatchObject, bool Matches)[]
            {
                (1, 0, "v-100", true), (1, 1, "inv-1001", true), (1, 2, "inv-2", false), (1, 3, "02", true),
                (0, 1, "INV-10\\d", false), (0, 2, "inv", true), (0, 3, "0[12]", true), (0, 2, "x|v-100", false),
            };

            // Each case loads a one-pattern rule on locator 1 over the mail subject.
            var found = cases.Select(c => LoadRules($"""
                <Rules><Rule><Pattern><MatchObjectType>{c.Type}</MatchObjectType><MatchComparator>{c.Comparator}</MatchComparator><MatchObject>{c.MatchObject}</MatchObject>
                  <PatternType>1</PatternType><PatternTypeObject><LocatorId>aaaaaaaa-0000-0000-0000-000000000001</LocatorId><TargetType>2</TargetType></PatternTypeObject></Pattern></Rule></Rules>
                """)[0].Pattern.IsMatch(mail, true, new Progress<ProgressMessage>(), CancellationToken.None, profile.ProjectId, null));

            // Traced: a regex "equals" with INV-10\d fails, because its seven characters can't
            // cover the eight of INV-1001. A regex "starts with" of x|v-100 fails because neither
            // choice is found at the start.
            Assert.Equal(cases.Select(c => c.Matches), found);
            // The first match is written down as its value followed by the source in parentheses.
            Assert.Equal("INV-1002 (Subject)", mail.RuleLocatorPatternMatches[0].Value);
        }

        [Fact]
        public void RulePatternReportsEachMistakeOfItsTree()
        {
            // The pattern tree has one mistake on every branch: a bad regex, an unknown locator, a
            // dictionary pattern with no dictionary, a field pattern with no rule, a NOT with two
            // children, a bad file name regex, and an empty OR.
            var rule = LoadRules("""
                <Rules><Rule><Pattern><MatchLogic>1</MatchLogic><Patterns>
                  <Pattern><MatchObject>INV-(</MatchObject><PatternType>1</PatternType><PatternTypeObject><LocatorId>77777777-0000-0000-0000-000000000009</LocatorId></PatternTypeObject></Pattern>
                  <Pattern><MatchObjectType>2</MatchObjectType><PatternType>2</PatternType><PatternTypeObject><ExtractionFieldName>Currency</ExtractionFieldName></PatternTypeObject></Pattern>
                  <Pattern><MatchLogic>3</MatchLogic><Patterns>
                    <Pattern><PatternType>3</PatternType><PatternTypeObject><Pattern>[a-</Pattern></PatternTypeObject></Pattern>
                    <Pattern><MatchLogic>2</MatchLogic></Pattern>
                  </Patterns></Pattern>
                </Patterns></Pattern></Rule></Rules>
                """)[0].Pattern;

            // Messages come depth first in document order, and one pattern can give several, as
            // the first locator pattern does.
            Assert.Equal(new[]
            {
                "Locator pattern is not valid : Invalid pattern 'INV-(' at offset 5. Not enough )'s.",
                "Locator pattern has no valid locator set",
                "No dictionary selected",
                "Extractionfield pattern validation rule must be set",
                "NOT condition must always contain 1 child",
                "Filename pattern is not valid: Invalid pattern '[a-' at offset 3. Unterminated [] set.",
                "AND or OR conditions must contain atleast 1 child",
            }, rule.Validate(null).Select(r => r.Message));
        }

        #endregion
    }
}
