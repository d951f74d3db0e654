/*
 * Runs database locators of the example host against local database files, and checks how local
 * and relational databases load, normalise and validate. Run builds a batch from one PDF, adds
 * optional batch import fields, and runs the profile loaded fresh for each test instance. The
 * Supplier helper reads the id, name and IBAN fields that the locator fills. Further tests drive
 * LocalDatabase.LoadDataListLocator directly to show the row format it builds and when it reloads
 * a file. The relational tests load databases from XML and compare the connection errors reported
 * by validation.
 */
using System.Xml;
using CEActExtraction.Settings;
using CEActExtraction.Settings.Databases;
using CEActExtraction.Settings.ExtractionTypes;
using CECommon.Interfaces;
using CECommon.Structures;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The local database jobs of the example host on database.xml, and the relational database checks.</summary>
    public class DatabaseLocatorTests
    {
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("database.xml");

        /// <summary>
        /// The cast assumes the entry named Suppliers is a LocalDatabase; Single() throws if the
        /// name is missing or repeated.
        /// </summary>
        private static LocalDatabase Suppliers => (LocalDatabase)DatabasesCollection.LocalDatabases.Single(d => d.Name == "Suppliers");

        /// <summary>
        /// The second constructor argument is false, so errors are not skipped as error documents.
        /// </summary>
        private WorkflowDocument Run(string pdf, params ImportField[] imports)
        {
            var batch = new BatchProcess(new[] { pdf }, false);
            batch.ImportBatchFields.AddRange(imports);
            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());
            return batch.AllExportDocuments[0];
        }

        /// <summary>
        /// Always returns id, name and IBAN in that order, and throws if any of the three fields is
        /// missing from the results.
        /// </summary>
        private static string[] Supplier(WorkflowDocument doc) =>
            new[] { "SupplierId", "SupplierName", "SupplierIban" }.Select(n => doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == n).Value).ToArray();

        [Fact]
        public void SupplierIsFoundByVatNumberAndIbanPrintedWithOtherSpacingAndCase()
        {
            // The VAT and IBAN are printed in lower case and with spaces, yet the record is found.
            // The IBAN comes back in the database's form.
            var doc = Run(TestPdf.Write(new[] { "Atlantic Paper", "VAT gb 987 654 321", "IBAN gb29 nwbk 6016 1331 9268 19" }));

            Assert.Equal(new[] { "S-1003", "Atlantic Paper Ltd", "GB29NWBK60161331926819" }, Supplier(doc));
        }

        [Fact]
        public void SupplierIsFoundInTheMailSubject()
        {
            profile.ExtractionFields.Cast<ExtractionField>().Single(f => f.Name == "SupplierId").TargetType = TargetTypes.Subject;
            // Text needs no OCR, so a profile that is not found does not matter.
            ((DatabaseLocator)LocatorsCollection.DatabaseLocators.Single()).OcrSettingsId = Guid.NewGuid();
            // The subject carries both search values with no spacing, and the PDF holds none of
            // them.
            var batch = BatchProcess.FromArgs(new[] { "--subject", "VAT DE812345678 IBAN DE89370400440532013000", TestPdf.Write(new[] { "Invoice" }) });

            ExtractionHost.Run(profile, batch, new Progress<ProgressMessage>());

            Assert.Equal("S-1001", Supplier(batch.AllExportDocuments[0])[0]);
        }

        [Fact]
        public void DocumentMatchingNoRecordGetsTheFieldDefaults()
        {
            // No record matches, so each field falls back to its default; only the name has a
            // non-empty one.
            var doc = Run(TestPdf.Write(new[] { "VAT DE000000000", "IBAN DE00 0000 0000 0000 0000 00" }));

            Assert.Equal(new[] { "", "Unknown supplier", "" }, Supplier(doc));
        }

        [Fact]
        public void BatchImportFieldChoosesTheDatabase()
        {
            // The record exists only in the FormerSuppliers database. Without the import field the
            // default database misses it; with it the locator searches there instead.
            var pdf = TestPdf.Write(new[] { "VAT NL555444333B01", "IBAN NL02 RABO 0123 4567 89" });

            Assert.Equal("Unknown supplier", Supplier(Run(pdf))[1]);
            Assert.Equal(new[] { "F-2001", "Old Harbour Freight BV", "NL02RABO0123456789" },
                Supplier(Run(pdf, new ImportField { Name = "SupplierDatabase", Value = "FormerSuppliers" })));
        }

        [Fact]
        public void MissingDatabaseFileIsReportedByValidation()
        {
            // The test expects exactly one error, from the failed preview load of the missing
            // file.
            Suppliers.ConnectionString = "no-such-file.csv";

            var problem = Assert.Single(ExtractionHost.Validate(profile), p => p.Weight == ValidateResult.Weights.Error);
            Assert.StartsWith("Error loading database preview: Could not find file", problem.Message);
        }

        [Fact]
        public void DynamicDatabaseMustBeALocalDatabaseWithTheLocatorsColumns()
        {
            var pdf = TestPdf.Write(new[] { "VAT DE812345678" });

            // The first failure comes from a name that no local database carries.
            var ex = Assert.Throws<Exception>(() => Run(pdf, new ImportField { Name = "SupplierDatabase", Value = "Customers" }));
            Assert.Equal("Dynamic database field 'SupplierDatabase' of database locator 'Supplier' value 'Customers' is not a valid local database", ex.Message);

            // The added database is local but has only Id and Name columns, so the locator's field
            // mapping fails instead.
            DatabasesCollection.LocalDatabases.Add(new LocalDatabase { Name = "Customers", SelectedColumns = new List<string> { "Id", "Name" } });
            ex = Assert.Throws<Exception>(() => Run(pdf, new ImportField { Name = "SupplierDatabase", Value = "Customers" }));
            Assert.StartsWith("Invalid fieldmapping between database locator 'Supplier' and its dynamically defined database 'Customers'", ex.Message);
        }

        [Fact]
        public void CancelledRunIgnoringPageRestrictionsPutsTheLocatorsPagesBack()
        {
            var locator = (DatabaseLocator)LocatorsCollection.DatabaseLocators.Single();
            // Pages are limited to the first, and the test then checks that the value is back
            // after a cancelled run that ignores page restrictions.
            locator.Region.SearchablePages = "1";
            var documents = new BatchProcess(new[] { TestPdf.Write(new[] { "VAT DE812345678" }) }, false).AllExportDocuments;

            // The token is already cancelled, so Execute throws before finishing. The assert below
            // shows the page setting is restored on that path too.
            Assert.Throws<OperationCanceledException>(() => locator.Execute(null, documents, 0, new Progress<ProgressMessage>(), new CancellationToken(true), ignorePageRestrictions: true));
            Assert.Equal("1", locator.Region.SearchablePages);
        }

        [Fact]
        public void GroupNeedsAllItsValuesCloseTogether()
        {
            // Twelve filler lines keep the VAT and IBAN apart, and the record is not found. The
            // next assert shows that the VAT alone is not enough either.
            var farApart = new[] { "VAT DE812345678" }.Concat(Enumerable.Repeat("-", 12)).Append("IBAN DE89370400440532013000").ToArray();

            Assert.Equal("Unknown supplier", Supplier(Run(TestPdf.Write(farApart)))[1]);
            Assert.Equal("Unknown supplier", Supplier(Run(TestPdf.Write(new[] { "VAT DE812345678" })))[1]);
        }

        [Fact]
        public void FuzzySearchMatchesOcrLookAlikes()
        {
            Suppliers.FieldSettings.ForEach(f => f.IsFuzzySearch = true);

            var doc = Run(TestPdf.Write(new[] { "VAT DE8I2345678", "IBAN DE89 37O4 OO44 O532 O13O OO" }));

            Assert.Equal("S-1001", Supplier(doc)[0]);
        }

        [Fact]
        public void SearchValuesAreNormalisedAsEachFieldSays()
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "Code;Label", "A-1;Blue Box", "B 2;Red.Box" });
            var field = new LocalDatabaseField { Name = "Label", IsIgnoreCase = true, IsIgnoreSpaces = true, IgnoreChars = "." };
            field.Substitutions.Add(new KeyValuePair<string, string>("X", "KS"));
            // Only Label has field settings, so Code is stored as it is.
            var db = new LocalDatabase { ConnectionString = file, RecordIdColumn = "Code", SelectedColumns = new List<string> { "Code", "Label" }, FieldSettings = new List<ILocalDatabaseField> { field } };

            db.LoadDataListLocator();

            // Each row holds a running number from 1, the record id, then one raw~normalised pair
            // per column. Blue Box is lower-cased and loses its space, giving "bluebox"; the x
            // substitution then gives "blueboks". For Red.Box the dot is dropped too, giving
            // "redboks".
            Assert.Equal(new[] { new[] { "1", "A-1", "A-1~A-1", "Blue Box~blueboks" }, new[] { "2", "B 2", "B 2~B 2", "Red.Box~redboks" } }, db.DataListLocator);
        }

        [Fact]
        public void DatabaseFileIsReadAgainOnlyWhenItChanged()
        {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "Code", "A" });
            // Setting the time an hour back makes the next write look no newer than this load.
            File.SetLastWriteTime(file, DateTime.Now.AddHours(-1));
            var db = new LocalDatabase { ConnectionString = file, SelectedColumns = new List<string> { "Code" } };
            db.LoadDataListLocator();

            File.WriteAllLines(file, new[] { "Code", "B" });
            File.SetLastWriteTime(file, DateTime.Now.AddHours(-1));
            // The content changed but the time stayed old, so the cached A is kept.
            db.LoadDataListLocator();
            Assert.Equal("A~A", db.DataListLocator.Single()[2]);

            // A current time counts as a change, and the next load reads B.
            File.SetLastWriteTime(file, DateTime.Now);
            db.LoadDataListLocator();
            Assert.Equal("B~B", db.DataListLocator.Single()[2]);

            // A load that fails is tried again, even on a restored file with an older time.
            File.WriteAllLines(file, new[] { "Other", "C" });
            // The header lacks the selected Code column, so the load throws.
            Assert.ThrowsAny<Exception>(db.LoadDataListLocator);
            File.WriteAllLines(file, new[] { "Code", "C" });
            // Despite the older time, the load after the failure reads the file again and gets C.
            File.SetLastWriteTime(file, DateTime.Now.AddHours(-1));
            db.LoadDataListLocator();
            Assert.Equal("C~C", db.DataListLocator.Single()[2]);
        }

        [Fact]
        public void RelationalDatabaseValidationGivesTheConnectionErrors()
        {
            var xml = new XmlDocument();
            // Port 1 on localhost has nothing listening. Connect Timeout=2 keeps the failing SQL
            // Server attempt short.
            xml.LoadXml("<Project><Databases><RelationalDatabases>"
                + Relational("Unreachable", "Data Source=localhost,1;Initial Catalog=Purchasing;User ID=reader;Password=secret;Connect Timeout=2", "Suppliers")
                + Relational("NoCatalog", "Data Source=localhost,1;User ID=reader;Password=secret", "Suppliers")
                + Relational("NoTable", "Data Source=localhost,1;Initial Catalog=Purchasing;Integrated Security=True", "")
                + "</RelationalDatabases></Databases></Project>");
            DatabasesCollection.LoadFromXml(xml.DocumentElement, false, Guid.Empty, true);

            var messages = DatabasesCollection.ValidateAllItems(CancellationToken.None).ToDictionary(p => p.ObjectName, p => p.Message);

            // The three entries fail in different ways: an unreachable server, no Initial Catalog,
            // and an empty table name.
            Assert.StartsWith("Invalid connection string: A network-related or instance-specific error occurred", messages["Unreachable"]);
            Assert.EndsWith("Invalid connection string: Database not set", messages["NoCatalog"]);
            Assert.Equal("Selected column 'Id' does not exist in the database", messages["NoTable"]);
        }

        /// <summary>
        /// The element is named after the full type name, and each database has a new Id and one
        /// selected column, Id.
        /// </summary>
        private static string Relational(string name, string connectionString, string table) =>
            $"<CEActExtraction.Settings.ExtractionTypes.RelationalDatabase><Id>{Guid.NewGuid()}</Id><Name>{name}</Name><ConnectionString>{connectionString}</ConnectionString>"
            + $"<DbType>0</DbType><Table>{table}</Table><SelectedColumns>Id</SelectedColumns></CEActExtraction.Settings.ExtractionTypes.RelationalDatabase>";
    }
}
