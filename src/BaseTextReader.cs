/*
 * Matches recognised text in two ways. One way scores the records of a locator's database against
 * a text: each search field gets its own normalised copy of the text once, then records are scored
 * in parallel by the summed weight of the fields whose value occurs, dropped early once the
 * minimum confidence is out of reach, and added under a lock. The other way runs the enabled
 * extraction patterns over a normalised copy of the text, as fixed text, as a regex, or through a
 * dictionary whose entries fill a "§§" placeholder. Each match is then mapped back to the OCR
 * words of a line, or to a single word when no line is given. Match offsets map to words only
 * while the searched text and the words are normalised alike, and results are HTML-decoded before
 * they are returned.
 */
using CEActExtraction.Settings.ExtractionTypes;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using System.Data;
using System.Text.RegularExpressions;

namespace CEActExtraction
{
    /// <summary>
    /// Base for readers. Subclasses supply the file-and-region search, and the record scoring and
    /// pattern matching shared by all of them sit here.
    /// </summary>
    public abstract class BaseTextReader
    {
        /// <summary>
        /// Serialises the adds to locator.Results made by ProcessSingleRecord, which runs for many
        /// records at once. It is one object per reader instance, so it serialises only the adds
        /// made through this instance.
        /// </summary>
        public object myLock = new object();

        /// <summary>
        /// Abstract search over a region of a file. It returns the alternatives it found paired
        /// with an OcrResult.
        /// </summary>
        public abstract (List<IAlternative> alternatives, OcrResult data) SearchRegex(string fileName,
            List<IExtractionPattern> patterns, Region region, bool ignoreEmptyAlternatives, bool stopOnFirst);

        /// <summary>
        /// The default plain-string search returns null. Readers that search a string directly
        /// override it.
        /// </summary>
        public virtual List<IAlternative> SearchRegex(string text, List<IExtractionPattern> patterns,
            bool ignoreEmptyAlternatives, bool stopOnFirst) => null;

        /// <summary>
        /// Joins the patterns into one alternation with each pattern in its own group. For example,
        /// ["a","b"] gives "(a)|(b)", ["a"] gives "(a)", and an empty list gives an empty string.
        /// </summary>
        protected string CombinePatterns(List<string> patterns)
        {
            string comb = "";
            foreach (string pattern in patterns)
            {
                // The bar is added only once comb is non-empty, so the result never starts with
                // "|". An empty first pattern still adds "()", so a later one gets its bar.
                comb += (!string.IsNullOrEmpty(comb) ? "|" : "") + "(" + pattern + ")";
            }

            return comb;
        }

        /// <summary>
        /// Scores every record of the active database against orgText and appends each record that
        /// reaches locator.MinConfidence to locator.Results. Nothing is cleared first, so results
        /// add to whatever the list already holds.
        /// </summary>
        public void ProcessRecords(DatabaseLocator? locator, string? orgText)
        {
            var databaseActive = locator.DatabaseActive;

            // Blank or whitespace text leaves locator.Results untouched.
            if (string.IsNullOrWhiteSpace(orgText))
            {
                return;
            }

            // Positions in locator.Fields of the search fields, heaviest first. For example,
            // search fields at positions 0, 2 and 3 with weights 1, 5 and 3 give [2, 3, 0].
            // IndexOf returns the first equal entry, so each field must occur once in the list.
            var sortedIndices = locator
                .Fields
                .Where(p => p.IsSearch)
                .OrderByDescending(p => p.Weight)
                .Select(p => locator.Fields.IndexOf(p))
                .ToArray();

            // One normalised text per entry of sortedIndices, in the same order.
            // ProcessSingleRecord reads it by position (iCurr), not by field index.
            string[] textColl = new string[sortedIndices.Length];
            for (int i = 0; i < sortedIndices.Length; i++)
            {
                // FieldSettings is indexed by the same position as locator.Fields.
                var fieldInfo = databaseActive.FieldSettings[sortedIndices[i]];

                textColl[i] = orgText;

                if (fieldInfo.IsIgnoreSpaces)
                {
                    // Both spaces and tabs are removed, so a record value holding spaces can only
                    // be found if it has none left after formatting.
                    textColl[i] = textColl[i].Replace(" ", "").Replace("\t", "");
                }
                if (fieldInfo.IsIgnoreCase)
                {
                    // The text is lowered before the substitutions so that the lowered keys below
                    // can meet it.
                    textColl[i] = textColl[i].ToLower();
                }
                // Substitutions run in the order the collection gives them. Each one works on the
                // output of the previous one, so a replacement value can be rewritten by a later
                // key.
                foreach (var substitution in fieldInfo.Substitutions)
                {
                    if (fieldInfo.IsIgnoreCase)
                    {
                        textColl[i] = textColl[i].Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                    }
                    else
                    {
                        textColl[i] = textColl[i].Replace(substitution.Key, substitution.Value);
                    }
                }

                if (!string.IsNullOrWhiteSpace(fieldInfo.IgnoreChars))
                {
                    foreach (char ignoreChar in fieldInfo.IgnoreChars)
                    {
                        // With IsIgnoreCase only the lowercase form of each ignored character is
                        // removed, which is enough because the text is already lowercase.
                        textColl[i] = textColl[i].Replace((fieldInfo.IsIgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                    }
                }

                if (fieldInfo.IsFuzzySearch)
                {
                    // Fuzzy substitution runs last, after every other normalisation step.
                    textColl[i] = StringHelper.SubstituteChars(textColl[i], fieldInfo.IsFuzzySearch);
                }
            }

            // Records are scored concurrently. textColl and sortedIndices are only read from here
            // on; the only shared write is the add to locator.Results, which is locked.
            Parallel.ForEach(databaseActive.DataListLocator, (rec) =>
            {
                ProcessSingleRecord(sortedIndices, rec, locator, textColl);
            });
        }

        /// <summary>
        /// Scores one record against the prepared texts. rec[0] is parsed as the result's Index and
        /// rec[1] becomes its RecordId, while field values start at rec[2]. The weight of each
        /// found field is summed, and the record is added only when the sum reaches MinConfidence.
        /// </summary>
        private void ProcessSingleRecord(int[] sortedIndices, string[] rec, DatabaseLocator locator, string[] textColl)
        {
            var databaseActive = locator.DatabaseActive;

            // first the field with the most weight (request critical point)
            double currWeight = 0d;
            // iAll counts the fields already handled and marks where the remaining weight starts.
            // iCurr is the position in textColl that was normalised for the current field.
            int iAll = 0;
            int iCurr = 0;
            // Indexed by field position, so every field index must be below rec.Length - 2. Fields
            // that are skipped by the early stop, or that are not search fields, stay false.
            var isFoundFields = new bool[rec.Length - 2]; // 0 id, 1 code
            foreach (var fieldIndex in sortedIndices)
            {
                var fieldInfo = databaseActive.FieldSettings[fieldIndex];
                // Field values are shifted by two because the first two entries of rec hold the
                // index and the record id.
                if (!string.IsNullOrWhiteSpace(rec[fieldIndex + 2]))
                {
                    string valueToSearch = rec[fieldIndex + 2];

                    // For fields flagged in SearchValuesList, the stored value takes the form
                    // "shown~search".
                    if (databaseActive.SearchValuesList[fieldIndex])
                    {
                        var pairValue = rec[fieldIndex + 2].Split('~');
                        // "A~B" searches for "B". A value with no "~" or with more than one (for
                        // example "A~B~C") searches for the whole first part, "A".
                        valueToSearch = pairValue.Length == 2 ? pairValue[1] : pairValue[0];
                    }

                    if (!string.IsNullOrWhiteSpace(valueToSearch))
                    {
                        // The formatter changes only the value being searched for, not the text it
                        // is searched in.
                        if (locator.Fields[fieldIndex].Formatter != null)
                        {
                            valueToSearch = locator.Fields[fieldIndex].Formatter.FormatValue(valueToSearch);
                        }

                        // With a validation rule, a value that fails validation counts as not
                        // found and adds no weight. isFoundFields keeps its default false.
                        if (locator.Fields[fieldIndex].ValidationRule != null)
                        {
                            var alt = new Alternative() { Value = valueToSearch };

                            if (!string.IsNullOrWhiteSpace(valueToSearch))
                            {
                                if (locator.Fields[fieldIndex].ValidationRule.ValidateAlternatives(null, null,
                                alt, null, null, null, default, null).IsValidAll)
                                {
                                    // Contains is an ordinal, case-sensitive match against the
                                    // text normalised for this field.
                                    if (textColl[iCurr].Contains(valueToSearch))
                                    {
                                        isFoundFields[fieldIndex] = true;
                                        currWeight += locator.Fields[fieldIndex].Weight;
                                    }
                                    else
                                    {
                                        isFoundFields[fieldIndex] = false;
                                    }
                                }
                            }
                        }
                        else if (textColl[iCurr].Contains(valueToSearch))
                        {
                            isFoundFields[fieldIndex] = true;
                            currWeight += locator.Fields[fieldIndex].Weight;
                        }
                        else
                        {
                            isFoundFields[fieldIndex] = false;
                        }
                    }
                    else
                    {
                        isFoundFields[fieldIndex] = false;
                    }
                }
                else
                {
                    isFoundFields[fieldIndex] = false;
                }
                // Counted before the check so the remaining-weight sum starts at the next field.
                iAll++;

                // stop if conf cannot be exceeded
                if (currWeight < locator.MinConfidence)
                {
                    // calculate remaining weight to reach conf
                    double currWeightRemaining = 0d;
                    for (int j = iAll; j < sortedIndices.Length; j++)
                    {
                        currWeightRemaining += locator.Fields[sortedIndices[j]].Weight;
                    }

                    // Example: weights [5, 3, 2] and MinConfidence 8. If the first field is not
                    // found, currWeight is 0 and the remaining weight is 3 + 2 = 5. Since 0 + 5 <
                    // 8, scoring stops after a single field. Sorting heaviest first makes such
                    // stops come as early as possible.
                    if (currWeight + currWeightRemaining < locator.MinConfidence)
                    {
                        break;
                    }
                }

                // Not reached after a break, but the loop ends at that point anyway.
                iCurr++;
            }

            // The comparison is inclusive, so a record whose weight exactly equals MinConfidence
            // is kept.
            if (currWeight >= locator.MinConfidence)
            {
                List<LocalDbField> recordFields = new List<LocalDbField>();

                // Each stored field is split on "~": the part before it is the field value, and
                // the part after it becomes SearchValue only when there are exactly two parts. For
                // example, "A~B" gives value "A" and SearchValue "B", while "A" gives SearchValue
                // null.
                for (int i = 2; i < rec.Length; i++)
                {
                    var pair = rec[i].Split('~');
                    recordFields.Add(new LocalDbField(pair[0])
                    {
                        IsFound = isFoundFields[i - 2],
                        SearchValue = pair.Length == 2 ? pair[1] : null
                    });
                }


                // Results can be added from several threads at once, so the add is serialised. The
                // order of records in Results therefore follows thread timing, not DataListLocator
                // order.
                lock (myLock)
                {
                    // Int32.Parse throws a FormatException when rec[0] is not an integer, and
                    // inside Parallel.ForEach that surfaces as an AggregateException.
                    locator.Results.Add(new LocalDbData()
                    {
                        Confidence = currWeight,
                        Fields = recordFields,
                        Index = Int32.Parse(rec[0]),
                        RecordId = rec[1]
                    });
                }
            }
        }

        /// <summary>
        /// Runs each enabled pattern over orgText and collects one OcrLine per accepted match, with
        /// the pattern's weight as BaseWeight. A pattern with a dictionary is handled by one of
        /// three dictionary branches and then skips the fixed/regex code. The other patterns are
        /// handled as fixed text or as a regex. With stopOnFirst, the first accepted match is
        /// returned at once.
        /// </summary>
        public List<OcrLine> ProcessRegex(List<IExtractionPattern> patterns, string orgText, bool ignoreEmptyAlternatives,
        OcrLine line, Region region, bool stopOnFirst)
        {
            var results = new List<OcrLine>();

            // Blank text returns null, not an empty list, and so does a run that finds nothing.
            if (string.IsNullOrWhiteSpace(orgText))
            {
                return null;
            }

            foreach (IExtractionPattern pattern in patterns.Where(p => p.Enabled))
            {
                // Every pattern starts again from the untouched orgText, so one pattern's
                // normalisation never affects another.
                var text = orgText;
                // Outer whitespace of the pattern is trimmed, but the fixed-text comparison below
                // uses it case-sensitively unless IgnoreCase lowers it.
                var patternStr = pattern.SearchPattern.Trim();

                if (pattern.IgnoreSpaces)
                {
                    text = text.Replace(" ", "").Replace("\t", "");
                }

                // Only Pattern instances carry Dictionary and Anchor, so the pattern is cast to
                // Pattern to read them.
                var dict = (pattern as CEActExtraction.Settings.ExtractionTypes.Pattern).Dictionary;

                if (dict != null)
                {
                    // The dictionary data is loaded every time a pattern with a dictionary is
                    // processed.
                    dict.LoadDataList();

                    // In the dictionary branches, fuzzy substitution runs before lowercasing,
                    // substitutions and ignored characters, which is the reverse of the fixed-text
                    // order.
                    if (dict.IsFuzzySearch)
                    {
                        text = StringHelper.SubstituteChars(text, dict.IsFuzzySearch);
                    }

                    // Pure lookup: a Fixed dictionary whose pattern is empty once every "§" is
                    // removed (for example "§§" or "") just looks for the entries themselves in
                    // the text.
                    if (dict.DictionaryType == CEActExtraction.Settings.ExtractionTypes.Dictionary.DictionaryTypes.Fixed
                        && string.IsNullOrEmpty(pattern.SearchPattern.Replace("§", "")))
                    {
                        if (pattern.IgnoreCase)
                        {
                            text = text.ToLower();
                        }

                        foreach (var substitution in pattern.Substitutions)
                        {
                            if (pattern.IgnoreCase)
                            {
                                text = text.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                            }
                            else
                            {
                                text = text.Replace(substitution.Key, substitution.Value);
                            }
                        }

                        if (pattern.IgnoreChars != null)
                        {
                            foreach (char ignoreChar in pattern.IgnoreChars)
                            {
                                text = text.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                            }
                        }

                        // Every entry whose KeySearch occurs is taken, but only its first
                        // occurrence (IndexOf) is mapped to words. ignoreEmptyAlternatives is not
                        // consulted in this branch.
                        foreach (var d in dict.DictionaryDataList.Where(s => text.Contains(s.KeySearch)))
                        {
                            var alt = SelectOcrWordsFromMatch(line, pattern, d.KeySearch, text.IndexOf(d.KeySearch),
                            d.KeySearch.Length, region, orgText);

                            if (alt.Words.Any())
                            {
                                // The alternative's text becomes the entry's replacement value or
                                // its key, not the text that was actually matched.
                                alt.Text = dict.IsReplaceValues ? d.ReplaceValue : d.Key;
                                alt.BaseWeight = pattern.Weight;
                                results.Add(alt);

                                if (stopOnFirst)
                                {
                                    return DecodeResults(results);
                                }
                            }
                        }

                        // A pattern with a dictionary never falls through to the fixed-text or
                        // regex code below.
                        continue;
                    }
                    else
                    {
                        // Same normalisation as the lookup branch, repeated here for the "§§"
                        // placeholder branches.
                        if (pattern.IgnoreCase)
                        {
                            text = text.ToLower();
                        }

                        foreach (var substitution in pattern.Substitutions)
                        {
                            if (pattern.IgnoreCase)
                            {
                                text = text.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                            }
                            else
                            {
                                text = text.Replace(substitution.Key, substitution.Value);
                            }
                        }

                        if (pattern.IgnoreChars != null)
                        {
                            foreach (char ignoreChar in pattern.IgnoreChars)
                            {
                                text = text.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                            }
                        }

                        // A Fixed dictionary with a real pattern, where §§ is not inside a
                        // lookaround, uses this branch. Only entries that already occur literally
                        // in the text are tried.
                        if (dict.DictionaryType == CEActExtraction.Settings.ExtractionTypes.Dictionary.DictionaryTypes.Fixed &&
                            !string.IsNullOrEmpty(pattern.SearchPattern.Replace("§", ""))
                            && !patternStr.Contains("(?<=§§)")
                            && !patternStr.Contains("(?<!§§)")
                            && !patternStr.Contains("(?=§§)")
                            && !patternStr.Contains("(?!§§)"))
                        {
                            // ToList fixes the set of candidate entries before any regex runs for
                            // them.
                            foreach (var d in dict.DictionaryDataList.Where(s => text.Contains(s.KeySearch)).ToList())
                            {
                                // KeySearch is inserted into the regex escaped, so an entry is
                                // matched as the literal text it is.
                                string modPattern = patternStr.Replace("§§", Regex.Escape(d.KeySearch));

                                // The regex is built again for each entry, and every match of it
                                // is walked.
                                var m = Regex.Match(text, modPattern, (pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));

                                while (m != null && m.Success)
                                {
                                    if (!ignoreEmptyAlternatives || !string.IsNullOrWhiteSpace(m.Value))
                                    {
                                        // The untrimmed match is passed, and
                                        // SelectOcrWordsFromMatch trims one space from each end.
                                        var alt = SelectOcrWordsFromMatch(line, pattern, m.Value, m.Index, m.Length, region, orgText);
                                        if (alt.Words.Any())
                                        {
                                            // txt is alt.Text normalised again so that the entry's
                                            // KeySearch can be found in it. Positions found in txt
                                            // are then used as offsets into the un-normalised
                                            // alt.Text.
                                            var txt = alt.Text;

                                            if (pattern.IgnoreCase)
                                            {
                                                txt = txt.ToLower();
                                            }

                                            foreach (var substitution in pattern.Substitutions)
                                            {
                                                if (pattern.IgnoreCase)
                                                {
                                                    txt = txt.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                                                }
                                                else
                                                {
                                                    txt = txt.Replace(substitution.Key, substitution.Value);
                                                }
                                            }

                                            if (pattern.IgnoreChars != null)
                                            {
                                                foreach (char ignoreChar in pattern.IgnoreChars)
                                                {
                                                    txt = txt.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                                                }
                                            }

                                            if (pattern.IgnoreSpaces)
                                            {
                                                txt = txt.Replace(" ", "");
                                            }

                                            if (dict.IsFuzzySearch)
                                            {
                                                txt = StringHelper.SubstituteChars(txt, dict.IsFuzzySearch);
                                            }

                                            // When the entry is only a lookaround condition, or
                                            // the whole pattern is "§§", the matched text is kept
                                            // as is. Otherwise the part matching the entry is
                                            // swapped for the entry's key or replacement value;
                                            // a match that does not hold the entry stays as is.
                                            if (!patternStr.Contains("(?<=§§)")
                                                && !patternStr.Contains("(?<!§§)")
                                                && !patternStr.Contains("(?=§§)")
                                                && !patternStr.Contains("(?!§§)")
                                                && !patternStr.Equals("§§"))
                                            {
                                                if (dict.DictionaryType == CEActExtraction.Settings.ExtractionTypes.Dictionary.DictionaryTypes.Regex)
                                                {
                                                    var keyMatch = Regex.Match(txt, d.KeySearch, pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                                                    alt.Text = (keyMatch.Index > 0 ? alt.Text.Substring(0, keyMatch.Index) : "") + (dict.IsReplaceValues ? d.ReplaceValue : keyMatch.Value) + alt.Text.Substring(keyMatch.Index + keyMatch.Length);
                                                }
                                                else
                                                {
                                                    // Example: txt "ab-123", KeySearch "123" and Key "X"
                                                    // give keyIndex = 3 and alt.Text "ab-X". A prefix is kept
                                                    // only when keyIndex > 0.
                                                    int keyIndex = txt.IndexOf(d.KeySearch);
                                                    // An entry not present in txt leaves alt.Text
                                                    // unchanged.
                                                    if (keyIndex >= 0)
                                                    {
                                                        alt.Text = (keyIndex > 0 ? alt.Text.Substring(0, keyIndex) : "") + (dict.IsReplaceValues ? d.ReplaceValue : d.Key) + alt.Text.Substring(keyIndex + d.KeySearch.Length);
                                                    }
                                                }
                                            }

                                            // The weight comes from the pattern, and is the same
                                            // for every dictionary entry.
                                            alt.BaseWeight = pattern.Weight;
                                            results.Add(alt);

                                            if (stopOnFirst)
                                            {
                                                return DecodeResults(results);
                                            }
                                        }
                                    }

                                    // NextMatch continues after the current match, so matches of
                                    // one entry never overlap.
                                    m = m.NextMatch();
                                }
                            }

                            continue;
                        }
                        else
                        {
                            // Regex dictionaries, and patterns with §§ inside a lookaround, try
                            // every entry. No Contains pre-filter is used because a regex key or a
                            // lookaround need not appear literally in the text.
                            foreach (var d in dict.DictionaryDataList)
                            {
                                // Regex dictionaries insert KeySearch as raw regex, so its syntax
                                // is live. Other types escape it so that it matches literally.
                                string modPattern = patternStr.Replace("§§", dict.DictionaryType == CEActExtraction.Settings.ExtractionTypes.Dictionary.DictionaryTypes.Regex ? d.KeySearch : Regex.Escape(d.KeySearch));

                                var m = Regex.Match(text, modPattern, (pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));

                                while (m != null && m.Success)
                                {
                                    if (!ignoreEmptyAlternatives || !string.IsNullOrWhiteSpace(m.Value))
                                    {
                                        var alt = SelectOcrWordsFromMatch(line, pattern, m.Value, m.Index, m.Length, region, orgText);
                                        if (alt.Words.Any())
                                        {
                                            var txt = alt.Text;

                                            if (pattern.IgnoreCase)
                                            {
                                                txt = txt.ToLower();
                                            }

                                            foreach (var substitution in pattern.Substitutions)
                                            {
                                                if (pattern.IgnoreCase)
                                                {
                                                    txt = txt.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                                                }
                                                else
                                                {
                                                    txt = txt.Replace(substitution.Key, substitution.Value);
                                                }
                                            }

                                            if (pattern.IgnoreChars != null)
                                            {
                                                foreach (char ignoreChar in pattern.IgnoreChars)
                                                {
                                                    txt = txt.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                                                }
                                            }

                                            if (pattern.IgnoreSpaces)
                                            {
                                                txt = txt.Replace(" ", "");
                                            }

                                            if (dict.IsFuzzySearch)
                                            {
                                                txt = StringHelper.SubstituteChars(txt, dict.IsFuzzySearch);
                                            }

                                            if (!patternStr.Contains("(?<=§§)")
                                                && !patternStr.Contains("(?<!§§)")
                                                && !patternStr.Contains("(?=§§)")
                                                && !patternStr.Contains("(?!§§)")
                                                && !patternStr.Equals("§§"))
                                            {
                                                if (dict.DictionaryType == CEActExtraction.Settings.ExtractionTypes.Dictionary.DictionaryTypes.Regex)
                                                {
                                                    var keyMatch = Regex.Match(txt, d.KeySearch, pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                                                    // A key that no longer matches the normalised txt
                                                    // leaves alt.Text unchanged.
                                                    if (keyMatch.Success)
                                                    {
                                                        alt.Text = (keyMatch.Index > 0 ? alt.Text.Substring(0, keyMatch.Index) : "") + (dict.IsReplaceValues ? d.ReplaceValue : keyMatch.Value) + alt.Text.Substring(keyMatch.Index + keyMatch.Length);
                                                    }
                                                }
                                                else
                                                {
                                                    // For non-regex dictionaries the literal key
                                                    // position in txt decides where the replacement
                                                    // goes.
                                                    int keyIndex = txt.IndexOf(d.KeySearch);
                                                    alt.Text = (keyIndex > 0 ? alt.Text.Substring(0, keyIndex) : "") + (dict.IsReplaceValues ? d.ReplaceValue : d.Key) + alt.Text.Substring(keyIndex + d.KeySearch.Length);
                                                }
                                            }

                                            // The weight comes from the pattern, as in the branch
                                            // above.
                                            alt.BaseWeight = pattern.Weight;
                                            results.Add(alt);

                                            if (stopOnFirst)
                                            {
                                                return DecodeResults(results);
                                            }
                                        }
                                    }

                                    m = m.NextMatch();
                                }
                            }

                            continue;
                        }
                    }
                }

                // Fixed text: a literal search for the pattern string in the normalised text,
                // without regex.
                if (pattern.IsFixedText)
                {
                    if (pattern.IgnoreCase)
                    {
                        text = text.ToLower();
                        // Both sides are lowered, so IgnoreCase gives a case-insensitive literal
                        // match.
                        patternStr = patternStr.ToLower();
                    }

                    foreach (var substitution in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            text = text.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                        }
                        else
                        {
                            text = text.Replace(substitution.Key, substitution.Value);
                        }
                    }

                    if (pattern.IgnoreChars != null)
                    {
                        foreach (char ignoreChar in pattern.IgnoreChars)
                        {
                            text = text.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                        }
                    }

                    // SubstituteChars is always called; the pattern's IsFuzzySearch flag is passed
                    // on to decide what it does.
                    text = StringHelper.SubstituteChars(text, pattern.IsFuzzySearch);
                    if (patternStr.Length <= text.Length && text.Contains(patternStr))
                    {
                        int foundIndex = 0;
                        // Every occurrence is reported, and the search resumes after each hit, so
                        // hits do not overlap. For example, "aa" in "aaaaa" is found at 0 and 2
                        // but not at 4's neighbour 3.
                        while ((foundIndex = text.IndexOf(patternStr, foundIndex)) != -1)
                        {
                            OcrLine alt = SelectOcrWordsFromMatch(line, pattern, patternStr, foundIndex, patternStr.Length, region, orgText);
                            if (alt.Words.Any())
                            {
                                alt.BaseWeight = pattern.Weight;
                                results.Add(alt);

                                if (stopOnFirst)
                                {
                                    return DecodeResults(results);
                                }
                            }
                            // The index advances even when no words were mapped, so the loop
                            // always moves forward.
                            foundIndex += patternStr.Length;
                        }
                    }
                }
                else
                {
                    // The regex is built from the pattern as written, and IgnoreCase becomes a
                    // regex option instead of lowering the text.
                    var regex = new Regex(patternStr, pattern.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);

                    foreach (var substitution in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            text = text.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                            // The text keeps its case here, so keys are replaced in their
                            // lowercase and uppercase forms only. For example, key "ab" to "x"
                            // turns "AB ab Ab" into "X x Ab".
                            text = text.Replace(substitution.Key.ToUpper(), substitution.Value.ToUpper());
                        }
                        else
                        {
                            text = text.Replace(substitution.Key, substitution.Value);
                        }
                    }

                    if (pattern.IgnoreChars != null)
                    {
                        foreach (char ignoreChar in pattern.IgnoreChars)
                        {
                            if (pattern.IgnoreCase)
                            {
                                text = text.Replace(ignoreChar.ToString().ToLower(), "");
                                // Ignored characters are removed in both cases for the same
                                // reason, while other case forms of a multi-letter key stay.
                                text = text.Replace(ignoreChar.ToString().ToUpper(), "");
                            }
                            else
                            {
                                text = text.Replace(ignoreChar.ToString(), "");
                            }
                        }
                    }

                    // Substitutions and ignored characters run before the fuzzy step, matching the
                    // order used when words are mapped.
                    text = StringHelper.SubstituteChars(text, pattern.IsFuzzySearch);
                    var m = regex.Match(text);

                    while (m != null && m.Success)
                    {
                        if (!ignoreEmptyAlternatives || !string.IsNullOrWhiteSpace(m.Value))
                        {
                            // The trimmed value is passed with its index and length, so they
                            // leave out the spaces trimmed at either end.
                            var alt = SelectOcrWordsFromMatch(line, pattern, m.Value.Trim(), m.Index + m.Value.Length - m.Value.TrimStart().Length, m.Value.Trim().Length, region, orgText);
                            if (alt.Words.Any())
                            {
                                alt.BaseWeight = pattern.Weight;
                                results.Add(alt);

                                if (stopOnFirst)
                                {
                                    return DecodeResults(results);
                                }
                            }
                        }

                        m = m.NextMatch();
                    }
                }
            }

            // Results are decoded only on return. Every exit path with results goes through
            // DecodeResults.
            if (results.Any())
            {
                return DecodeResults(results);
            }

            return null;
        }

        /// <summary>
        /// HTML-decodes the text of every word in place and returns the same list. Words taken from
        /// an input line are the line's own objects, so that line's words are decoded as well.
        /// </summary>
        private List<OcrLine> DecodeResults(List<OcrLine> results)
        {
            foreach (var res in results)
            {
                foreach (var word in res.Words)
                {
                    word.Text = System.Web.HttpUtility.HtmlDecode(word.Text);
                }
            }

            return results;
        }

        /// <summary>
        /// Maps a match (value, index and length in normalised text) to an OcrLine. An OcrLine with
        /// no words means the match is rejected, and callers drop it by checking Words.Any().
        /// Without a line, the result is a single word holding the value; with a line, it is the
        /// line's words that cover the match span.
        /// </summary>
        private OcrLine SelectOcrWordsFromMatch(OcrLine line, IExtractionPattern pattern, string matchValue, int matchIndex,
        int matchLength, Region region, string orgPlainText = null)
        {
            // Only one space is removed from each end, and the index and length are kept in step.
            // For example, " ab " at index 4 with length 4 becomes "ab" at index 5 with length 2.
            if (matchValue.EndsWith(" "))
            {
                matchValue = matchValue.Substring(0, matchValue.Length - 1);
                matchLength--;
            }

            if (matchValue.StartsWith(" "))
            {
                matchValue = matchValue.Substring(1);
                matchLength--;
                matchIndex++;
            }

            // Plain-text mode: without OCR words there are no positions to map, so only the
            // whole-word check can reject the match.
            if (line == null)
            {
                if (pattern.WholeWord)
                {
                    if (!pattern.IgnoreSpaces)
                    {
                        // The plain text is normalised here the same way as for fixed-text search,
                        // so that matchIndex points into it. Whole word then means a space or a
                        // text boundary on both sides. The slice is compared ignoring case, as a
                        // regex match keeps the case of the text.
                        var text = orgPlainText;

                        if (pattern.IgnoreCase)
                        {
                            text = text.ToLower();
                        }

                        foreach (var substitution in pattern.Substitutions)
                        {
                            if (pattern.IgnoreCase)
                            {
                                text = text.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                            }
                            else
                            {
                                text = text.Replace(substitution.Key, substitution.Value);
                            }
                        }

                        if (pattern.IgnoreChars != null)
                        {
                            foreach (char ignoreChar in pattern.IgnoreChars)
                            {
                                text = text.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                            }
                        }

                        text = StringHelper.SubstituteChars(text, pattern.IsFuzzySearch);
                        var txt = text.Substring(matchIndex, matchLength);
                        if (txt.Equals(matchValue, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Example: "cat" at index 4 in "the cat sat" has a space before it and
                            // a space after it, so it is kept. In "the cats" the character after
                            // it is "s", so it is rejected.
                            if ((matchIndex == 0 || text[matchIndex - 1] == ' ') &&
                            (matchIndex + matchLength == text.Length || text[matchIndex + matchLength] == ' '))
                            { }
                            else
                            {
                                // Not a whole word, so an empty line is returned and the match is
                                // dropped.
                                return new OcrLine();
                            }
                        }
                        else
                        {
                            // The slice at the match position differs from the value, so the
                            // whole-word check cannot be made and the match is dropped.
                            return new OcrLine();
                        }
                    }
                    else
                    {
                        // With spaces removed there is no boundary left to test, so this
                        // combination throws.
                        throw new NotImplementedException("Whole word cannot be used on plain text searches if spaces are removed");
                    }

                }

                // A single word holds the trimmed match value; its Text is the only field set.
                return new OcrLine() { Words = { new OcrWord() { Text = matchValue } } };
            }
            else
            {
                int accLength = 0;
                // The pattern's Anchor is carried on the result, so the cast to Pattern is needed
                // here too.
                OcrLine res = new OcrLine()
                {
                    Anchor = (pattern as CEActExtraction.Settings.ExtractionTypes.Pattern).Anchor
                };

                // The line text is normalised the same way as in the regex branch, so matchIndex
                // and matchLength point into it.
                var text = line.Text;

                if (pattern.IgnoreSpaces)
                {
                    text = text.Replace(" ", "");
                }

                foreach (var substitution in pattern.Substitutions)
                {
                    if (pattern.IgnoreCase)
                    {
                        text = text.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                        text = text.Replace(substitution.Key.ToUpper(), substitution.Value.ToUpper());
                    }
                    else
                    {
                        text = text.Replace(substitution.Key, substitution.Value);
                    }
                }

                if (pattern.IgnoreChars != null)
                {
                    foreach (char ignoreChar in pattern.IgnoreChars)
                    {
                        if (pattern.IgnoreCase)
                        {
                            text = text.Replace(ignoreChar.ToString().ToLower(), "");
                            text = text.Replace(ignoreChar.ToString().ToUpper(), "");
                        }
                        else
                        {
                            text = text.Replace(ignoreChar.ToString(), "");
                        }
                    }
                }

                text = StringHelper.SubstituteChars(text, pattern.IsFuzzySearch);
                // res.Text is the matched slice of the normalised line text, not the joined text
                // of the words.
                res.Text = text.Substring(matchIndex, matchLength);

                // Walks the words in order, summing their normalised lengths plus one separator
                // each, to find the words whose span covers the match. For example, with words
                // "ab", "cd", "ef" and a match "cd" at index 3 with length 2, the ends are 2, 5
                // and 8: "cd" is taken (5 > 3 and not above 3 + 2) and "ef" stops the walk (8 >
                // 5).
                foreach (var word in line.Words)
                {
                    string wordText = word.Text;

                    // exclude region words that already have been substituted
                    if (region != null)
                    {
                        // Word coordinates are scaled by 100 before they are compared with the
                        // region's location and size. The skip applies only until the first word
                        // is taken, and a skipped word adds nothing to accLength.
                        if ((word.Left * 100 < region.LocX || word.Top * 100 < region.LocY ||
                        word.Left * 100 > region.LocX + region.Width || word.Top * 100 > region.LocY + region.Height) &&

                        !res.Words.Any())
                        {
                            continue;
                        }
                    }

                    if (pattern.IgnoreCase)
                    {
                        wordText = wordText.ToLower();
                    }

                    foreach (var substitution in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            wordText = wordText.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                        }
                        else
                        {
                            wordText = wordText.Replace(substitution.Key, substitution.Value);
                        }
                    }

                    if (pattern.IgnoreChars != null)
                    {
                        foreach (char ignoreChar in pattern.IgnoreChars)
                        {
                            wordText = wordText.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                        }
                    }

                    if (pattern.IgnoreSpaces)
                    {
                        wordText = wordText.Replace(" ", "");
                    }

                    wordText = StringHelper.SubstituteChars(wordText, pattern.IsFuzzySearch);
                    // Positions line up with the normalised line text only while each word
                    // normalises to the length it has inside that text.
                    accLength += wordText.Length;
                    // Whitespace-only words still add to accLength but are never taken.
                    if (!string.IsNullOrWhiteSpace(wordText) && accLength > matchIndex)
                    {
                        // The walk stops once a word ends past the match end. Math.Max lets a
                        // single word longer than the match still be taken when it is the first
                        // one to cross matchIndex.
                        if (accLength > matchIndex + Math.Max(matchLength, wordText.Length))
                        {
                            break;
                        }

                        // The line's own OcrWord objects are added, not copies.
                        res.Words.Add(word);
                    }

                    // A separator is counted unless spaces are ignored or IgnoreChars contains a
                    // space. Otherwise words are summed back to back.
                    if (!pattern.IgnoreSpaces && (pattern.IgnoreChars == null || !pattern.IgnoreChars.Contains(" ")))
                    {
                        accLength++; // char " "
                    }
                }

                // Whole word on a line: the taken words, joined and normalised, must equal the
                // match exactly, so a match covering only part of a word fails.
                if (pattern.WholeWord)
                {
                    // Raw word texts are joined with one space each and then normalised like the
                    // rest, so IgnoreSpaces removes those spaces again.
                    var allText = string.Join(" ", res.Words.Select(p => p.Text));
                    if (pattern.IgnoreCase)
                    {
                        allText = allText.ToLower();
                    }

                    foreach (var substitution in pattern.Substitutions)
                    {
                        if (pattern.IgnoreCase)
                        {
                            allText = allText.Replace(substitution.Key.ToLower(), substitution.Value.ToLower());
                        }
                        else
                        {
                            allText = allText.Replace(substitution.Key, substitution.Value);
                        }
                    }

                    if (pattern.IgnoreChars != null)
                    {
                        foreach (char ignoreChar in pattern.IgnoreChars)
                        {
                            allText = allText.Replace((pattern.IgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");
                        }
                    }

                    if (pattern.IgnoreSpaces)
                    {
                        allText = allText.Replace(" ", "");
                    }

                    allText = StringHelper.SubstituteChars(allText, pattern.IsFuzzySearch);
                    if (!allText.Equals(matchValue, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Clearing the words rejects the match. For example, "cat" inside the word
                        // "cats" takes "cats", and "cats" does not equal "cat".
                        res.Words.Clear();
                    }
                }

                // The words are empty when the match lies in no word, or only in words skipped by
                // the region test, and the caller drops such a result.
                return res;
            }
        }
    }
}
