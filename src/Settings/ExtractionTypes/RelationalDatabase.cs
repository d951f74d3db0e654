/*
 * Describes a SQL Server or Oracle table used as a lookup source and runs the queries against it.
 * DbType picks the provider branch in every query method, and any other value throws.
 * LoadDatabasePreview reads a few rows to fill DataListPreviewCaptions. Validate checks
 * SelectedColumns against those captions after TestConnection has checked the connection string
 * fields. GetRecordsByQuery turns each row of a caller's query into a record whose fields follow
 * the SelectedColumns order, and SearchAlternative counts rows whose column equals an
 * alternative's value. Table settings and selected columns round-trip through XML, with the
 * columns sorted on load.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using Microsoft.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class RelationalDatabase : BaseDatabase, IDatabaseLocal, IGuidIdentified, ISettingsObject, IRelationalDataBaseSettings
    {
        public override DatabaseTypes DatabaseType => DatabaseTypes.Relational;

        public RelationalDatabase()
        {
            // Starts empty, so saving before any load writes an empty string and the column loops
            // run zero times.
            this.SelectedColumns = new List<string>();
        }

        public RelationalDbTypes DbType { get; set; }
        public OracleConnectionTypes OracleConnectionType { get; set; }
        public string OracleSchema { get; set; }
        public string Table { get; set; }
        /// <summary>
        /// Concatenated directly in front of the table name in every query, with no separator
        /// added.
        /// </summary>
        public string Prefix { get; set; }

        public override DataTable LoadDatabasePreview(CancellationToken? ct = null)
        {
            // With no connection string or table there is nothing to query, so callers get null
            // instead of a table, and there are no captions.
            if (string.IsNullOrWhiteSpace(this.ConnectionString) || string.IsNullOrWhiteSpace(this.Table))
            {
                this.DataListPreviewCaptions = null;
                return null;
            }

            // The captions are rebuilt on every call.
            this.DataListPreviewCaptions = new List<string>();

            switch (this.DbType)
            {
                case RelationalDbTypes.SqlServer:
                    using (SqlConnection connection = new SqlConnection(this.ConnectionString))
                    {
                        using (SqlDataAdapter adapter = new SqlDataAdapter())
                        {
                            using (SqlCommand selectCommand = connection.CreateCommand())
                            {
                                // ActRoute reads 20 rows and other assemblies a single row; even
                                // one row carries every column, which is enough for the captions.
                                if (Global.ExecutingAssembly == ExecutingAssembly.ActRoute)
                                {
                                    selectCommand.CommandText = "SELECT TOP 20 * FROM " + this.Prefix + this.Table;
                                }
                                else
                                {
                                    selectCommand.CommandText = "SELECT TOP 1 * FROM " + this.Prefix + this.Table;
                                }
                                adapter.SelectCommand = selectCommand;
                                DataSet preview = new DataSet();

                                // Without a token the connection opens synchronously. With one,
                                // OpenAsync is waited on, so a cancellation or open failure
                                // surfaces wrapped in an AggregateException, which Validate
                                // catches separately.
                                if (ct == null)
                                {
                                    connection.Open();
                                }
                                else
                                {
                                    connection.OpenAsync((CancellationToken)ct).Wait();
                                }
                                adapter.Fill(preview);
                                connection.Close();
                                // Fill puts the rows in Tables[0]; each column's name becomes a
                                // caption, in column order.
                                foreach (DataColumn col in preview.Tables[0].Columns)
                                {
                                    this.DataListPreviewCaptions.Add(col.ToString());
                                }
                                return preview.Tables[0];
                            }
                        }
                    }
                case RelationalDbTypes.Oracle:
                    using (OracleConnection connection = new OracleConnection(this.ConnectionString))
                    {
                        using (OracleDataAdapter adapter = new OracleDataAdapter())
                        {
                            using (OracleCommand selectCommand = connection.CreateCommand())
                            {
                                if (Global.ExecutingAssembly == ExecutingAssembly.ActRoute)
                                {
                                    // The table name is double-quoted, so Oracle matches it
                                    // case-sensitively, while the prefix goes in unquoted; ROWNUM
                                    // limits the rows as TOP does in the SQL Server branch.
                                    selectCommand.CommandText = $"SELECT * FROM {this.Prefix}\"{this.Table}\" WHERE ROWNUM <= 20";
                                }
                                else
                                {
                                    selectCommand.CommandText = $"SELECT * FROM {this.Prefix}\"{this.Table}\" WHERE ROWNUM = 1";
                                }
                                adapter.SelectCommand = selectCommand;
                                DataSet preview = new DataSet();

                                if (ct == null)
                                {
                                    connection.Open();
                                }
                                else
                                {
                                    connection.OpenAsync((CancellationToken)ct).Wait();
                                }
                                adapter.Fill(preview);
                                connection.Close();
                                foreach (DataColumn col in preview.Tables[0].Columns)
                                {
                                    this.DataListPreviewCaptions.Add(col.ToString());
                                }
                                return preview.Tables[0];
                            }
                        }
                    }
                // Any DbType other than SqlServer or Oracle throws, unless the blank connection
                // string or table check above has already returned null.
                default:
                    throw new Exception("Unhandled database type: " + this.DbType.ToString());
            }
        }

        /// <summary>
        /// Runs the caller's query exactly as given, with no parameters. Each row becomes one
        /// record: RecordId is the RecordIdColumn value when that setting is not blank, and Fields
        /// holds one entry per selected column, in SelectedColumns order. Every selected column
        /// must appear in the query's results, since GetOrdinal throws for an unknown name.
        /// </summary>
        public List<LocalDbData> GetRecordsByQuery(string query)
        {
            List<LocalDbData> result = new List<LocalDbData>();
            switch (this.DbType)
            {
                case RelationalDbTypes.SqlServer:
                    using (SqlConnection connection = new SqlConnection(this.ConnectionString))
                    {
                        try
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (SqlCommand myCommand = new SqlCommand(query, connection))
                                {
                                    using (SqlDataReader dataReader = myCommand.ExecuteReader())
                                    {
                                        while (dataReader.Read()) //while there is another record present
                                        {
                                            LocalDbData data = new LocalDbData()
                                            {
                                                RecordId = string.IsNullOrWhiteSpace(this.RecordIdColumn) ? null : dataReader[this.RecordIdColumn]?.ToString()
                                            };

                                            foreach (var col in this.SelectedColumns)
                                            {
                                                int ordinal = dataReader.GetOrdinal(col);
                                                // Database nulls become empty strings, so a row with
                                                // the first selected column null and the second 1234
                                                // gives fields "" and "1234".
                                                if (dataReader.IsDBNull(ordinal))
                                                {
                                                    data.Fields.Add(new LocalDbField(""));
                                                }
                                                else
                                                {
                                                    // GetValue with ToString accepts any column type, as
                                                    // in the Oracle branch below.
                                                    string value = dataReader.GetValue(ordinal).ToString();
                                                    data.Fields.Add(new LocalDbField(value));
                                                }
                                            }
                                            result.Add(data);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception("Invalid connection string: Connection failed");
                            }
                        }
                        catch (SqlException)
                        {
                            throw;
                        }
                        finally
                        {
                            // Closes the connection on success or error before the using block
                            // disposes it.
                            if (connection != null)
                            {
                                connection.Close();
                            }
                        }
                    }
                    // Rows come back in reader order; a query that returns no rows yields an empty
                    // list.
                    return result;
                case RelationalDbTypes.Oracle:
                    using (OracleConnection connection = new OracleConnection(this.ConnectionString))
                    {
                        try
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (OracleCommand myCommand = new OracleCommand(query, connection))
                                {
                                    using (OracleDataReader dataReader = myCommand.ExecuteReader())
                                    {
                                        while (dataReader.Read()) //while there is another record present
                                        {
                                            LocalDbData data = new LocalDbData()
                                            {
                                                RecordId = string.IsNullOrWhiteSpace(this.RecordIdColumn) ? null : dataReader[this.RecordIdColumn]?.ToString()
                                            };

                                            foreach (var col in this.SelectedColumns)
                                            {
                                                int ordinal = dataReader.GetOrdinal(col);
                                                // Same mapping as the SQL Server branch: nulls
                                                // become empty strings and other values their string
                                                // form.
                                                if (dataReader.IsDBNull(ordinal))
                                                {
                                                    data.Fields.Add(new LocalDbField(""));
                                                }
                                                else
                                                {
                                                    data.Fields.Add(new LocalDbField(dataReader.GetValue(ordinal)?.ToString()));
                                                }
                                            }
                                            result.Add(data);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                throw new Exception("Invalid connection string: Connection failed");
                            }
                        }
                        catch (SqlException)
                        {
                            throw;
                        }
                        finally
                        {
                            if (connection != null)
                            {
                                connection.Close();
                            }
                        }
                    }
                    return result;
                default:
                    throw new Exception("Unhandled database type: " + this.DbType.ToString());
            }
        }

        /// <summary>
        /// Normalizes SearchValue in place, in this order: lower case, spaces removed, each
        /// IgnoreChars character removed, then fuzzy substitution. Ignored characters are lowered
        /// when case is ignored so they still match the lowered text. For example, "AB-12 3" with
        /// ignore case, ignore spaces and IgnoreChars "-" becomes "ab-12 3", then "ab-123", then
        /// "ab123".
        /// </summary>
        private void GenerateSearchValue(LocalDbField data)
        {
            if (this.IsIgnoreCase)
            {
                data.SearchValue = data.SearchValue.ToLower();
            }
            if (this.IsIgnoreSpaces)
            {
                data.SearchValue = data.SearchValue.Replace(" ", "");
            }
            string charsToIgnore = this.IgnoreChars;
            for (int i = 0; i < charsToIgnore.Length; i++)
            {
                char c = charsToIgnore[i];
                data.SearchValue = data.SearchValue.Replace(this.IsIgnoreCase ? c.ToString().ToLower() : c.ToString(), "");
            }
            if (this.IsFuzzySearch)
            {
                data.SearchValue = StringHelper.SubstituteChars(data.SearchValue, this.IsFuzzySearch);
            }
        }

        /// <summary>
        /// Returns whether at least one row holds the alternative's value in fieldName; the column
        /// name is inserted into the query as given, and the value is bound as a parameter.
        /// </summary>
        public bool SearchAlternative(CECommon.Interfaces.IAlternative alt, string fieldName, bool ignoreLeadingZeros)
        {
            switch (this.DbType)
            {
                case RelationalDbTypes.SqlServer:
                    return SearchAlternativeSqlServer(alt, fieldName, ignoreLeadingZeros);
                case RelationalDbTypes.Oracle:
                    return SearchAlternativeOracle(alt, fieldName, ignoreLeadingZeros);
                default:
                    throw new Exception("Unhandled database type: " + this.DbType.ToString());
            }
        }

        private bool SearchAlternativeOracle(CECommon.Interfaces.IAlternative alt, string fieldName, bool ignoreLeadingZeros)
        {
            string query = $"Select Count(*) FROM {this.Prefix}\"{this.Table}\" WHERE ";
            string searchValue;
            // Both sides lose their leading zeros, so the value "00123" matches a stored "0123":
            // LTRIM turns the column into "123" and TrimStart turns the value into "123". A null
            // alternative value is searched as an empty string in both branches.
            if (ignoreLeadingZeros)
            {
                query += $" LTRIM({fieldName}, '0') = :searchValue";
                searchValue = (alt.Value ?? "").TrimStart('0');
            }
            else
            {
                query += $" {fieldName} = :searchValue";
                searchValue = alt.Value ?? "";
            }

            using (OracleConnection connection = new OracleConnection(this.ConnectionString))
            {
                try
                {
                    connection.Open();
                    if (connection.State == ConnectionState.Open)
                    {
                        using (OracleCommand myCommand = new OracleCommand(query, connection))
                        {
                            myCommand.Parameters.Add(new OracleParameter("searchValue", searchValue));
                            // The count is parsed from its string form rather than cast, so it
                            // works for whatever numeric type the provider returns for COUNT(*).
                            int result = int.Parse(myCommand.ExecuteScalar().ToString());
                            return result > 0;
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid connection string: Connection failed");
                    }
                }
                catch (SqlException)
                {
                    throw;
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        private bool SearchAlternativeSqlServer(CECommon.Interfaces.IAlternative alt, string fieldName, bool ignoreLeadingZeros)
        {
            string query = "Select Count(*) FROM " + this.Prefix + this.Table + " WHERE ";
            string searchValue;
            if (ignoreLeadingZeros)
            {
                // Strips leading zeros in SQL: PATINDEX finds the first non-zero character,
                // SUBSTRING takes from there, and LEN bounds the length. The appended '.' gives an
                // all-zero value a stop point: "000" gives PATINDEX 4 and an empty string,
                // matching "000".TrimStart('0'). For "00123", PATINDEX is 3 and the result is
                // "123".
                query += $" SUBSTRING({fieldName}, PATINDEX('%[^0]%', {fieldName}+'.'), LEN({fieldName})) = @searchValue";
                searchValue = (alt.Value ?? "").TrimStart('0');
            }
            else
            {
                query += $" {fieldName} = @searchValue";
                searchValue = alt.Value ?? "";
            }

            using (SqlConnection connection = new SqlConnection(this.ConnectionString))
            {
                try
                {
                    connection.Open();
                    if (connection.State == ConnectionState.Open)
                    {
                        using (SqlCommand myCommand = new SqlCommand(query, connection))
                        {
                            myCommand.Parameters.AddWithValue("@searchValue", searchValue);
                            // SQL Server returns COUNT(*) as int, so a direct cast works here.
                            int result = (int)myCommand.ExecuteScalar();
                            return result > 0;
                        }
                    }
                    else
                    {
                        throw new Exception("Invalid connection string: Connection failed");
                    }
                }
                catch (SqlException)
                {
                    throw;
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement settings = base.SaveToXml(xml);

            // Enums are written as their integer values, which LoadFromXml casts back to the enum
            // types.
            XmlElement el = xml.CreateElement("DbType");
            el.InnerText = ((int)this.DbType).ToString();
            settings.AppendChild(el);
            el = xml.CreateElement("OracleConnectionType");
            el.InnerText = ((int)this.OracleConnectionType).ToString();
            settings.AppendChild(el);
            el = xml.CreateElement("OracleSchema");
            el.InnerText = this.OracleSchema;
            settings.AppendChild(el);
            el = xml.CreateElement("Table");
            el.InnerText = this.Table;
            settings.AppendChild(el);
            el = xml.CreateElement("Prefix");
            el.InnerText = this.Prefix;
            settings.AppendChild(el);
            el = xml.CreateElement("SelectedColumns");
            // Columns are joined with ';'; LoadFromXml splits on the same character and drops
            // empty entries.
            el.InnerText = string.Join(";", this.SelectedColumns);
            settings.AppendChild(el);
            return settings;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            this.DbType = (RelationalDbTypes)SettingsLoader.LoadInteger(xnMain, "DbType", optional);
            this.OracleConnectionType = (OracleConnectionTypes)SettingsLoader.LoadInteger(xnMain, "OracleConnectionType", optional);
            this.OracleSchema = SettingsLoader.LoadString(xnMain, "OracleSchema", optional);
            this.Table = SettingsLoader.LoadString(xnMain, "Table", optional);
            this.Prefix = SettingsLoader.LoadString(xnMain, "Prefix", optional);
            // An empty saved string gives an empty list, because empty entries are removed by the
            // split.
            this.SelectedColumns = SettingsLoader.LoadString(xnMain, "SelectedColumns", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Sorting on load means that after a reload, the Fields from GetRecordsByQuery follow
            // sorted column order, whatever order was saved.
            this.SelectedColumns.Sort();
            return this;
        }

        /// <summary>
        /// Checks the connection string's fields without running a query. Any failure, including a
        /// string the builder cannot parse, is rethrown with an "Invalid connection string: "
        /// prefix.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                if (this.DbType == RelationalDbTypes.SqlServer)
                {
                    // test connection
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(this.ConnectionString);
                    // Server and database are required; the checks run in order, and the first
                    // missing field throws.
                    if (string.IsNullOrWhiteSpace(builder.DataSource))
                    {
                        throw new Exception("Invalid connection string: Datasource not set");
                    }
                    else if (string.IsNullOrWhiteSpace(builder.InitialCatalog))
                    {
                        throw new Exception("Invalid connection string: Database not set");
                    }
                    else if (!builder.IntegratedSecurity)
                    {
                        if (string.IsNullOrWhiteSpace(builder.UserID))
                        {
                            throw new Exception("Invalid connection string: UserID not set");
                        }
                        else if (string.IsNullOrWhiteSpace(builder.Password))
                        {
                            throw new Exception("Invalid connection string: Password not set");
                        }
                    }
                    using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
                    {
                    }
                }
                if (this.DbType == RelationalDbTypes.Oracle)
                {
                    // test connection
                    OracleConnectionStringBuilder builder = new OracleConnectionStringBuilder(this.ConnectionString);
                    if (string.IsNullOrWhiteSpace(builder.DataSource))
                    {
                        throw new Exception("Invalid connection string: Datasource not set");
                    }
                    else if (!builder.UserID.Equals("/"))
                    {
                        if (string.IsNullOrWhiteSpace(builder.UserID))
                        {
                            throw new Exception("Invalid connection string: UserID not set");
                        }
                        else if (string.IsNullOrWhiteSpace(builder.Password))
                        {
                            throw new Exception("Invalid connection string: Password not set");
                        }
                    }
                    using (OracleConnection connection = new OracleConnection(builder.ConnectionString + ";CONNECTION TIMEOUT=15"))
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid connection string: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the base checks, then the connection string checks, then a live preview, and then
        /// checks each selected column against the preview captions without regard to case; without
        /// a table there is no preview, so every selected column is reported missing. Failures are
        /// returned as results and never thrown.
        /// </summary>
        public override List<ValidateResult> Validate(CancellationToken ct)
        {
            // Base results come first, and every later message is appended to the same list.
            List<ValidateResult> validate = base.Validate(ct);
            try
            {
                TestConnection();
                this.LoadDatabasePreview(ct);
                foreach (var col in this.SelectedColumns)
                {
                    if (this.DataListPreviewCaptions?.Any(p => p.Equals(col, StringComparison.InvariantCultureIgnoreCase)) != true)
                    {
                        validate.Add(new ValidateResult("Selected column '" + col + "' does not exist in the database"));
                    }
                }
            }
            catch (AggregateException ex)
            {
                validate.Add(new ValidateResult("Invalid connection string: " + ex.InnerException.Message + " : " + ex.InnerException.InnerException?.InnerException?.Message));
            }
            catch (Exception ex)
            {
                validate.Add(new ValidateResult("Invalid connection string: " + ex.Message));
            }
            return validate;
        }
    }
}
