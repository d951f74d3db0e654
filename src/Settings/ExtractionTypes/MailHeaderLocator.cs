/*
 * Finds e-mail header blocks in OCR text and turns each address entry into an address plus up to
 * five name parts. Execute runs the two referenced locators to find where each block starts and
 * ends, turns those pairs into vertical bands on a page, and collects the OCR words inside each
 * band. It cuts the words into parts at field labels, ';' and '>', classifies each part by its
 * '<', '@' and ',' characters, splits it into fields, and filters or merges the fields according
 * to the option flags. GenerateResultAlternative maps each surviving value back to its OCR words,
 * and the entries are written to Results, not returned. The remaining members save the options and
 * the two locator ids to XML and carry the referenced locators through store, paste and id
 * replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActRecognition.Settings;
using CEClassifierModel;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class MailHeaderLocator : FormatLocator, IMailHeaderLocator
    {

        /// <summary>
        /// Id of the locator whose hits mark the first line of each header block. The
        /// LocatorTableStart property resolves it to a locator.
        /// </summary>
        protected Guid locatorTableStartId;
        /// <summary>
        /// Id of the locator whose hits mark the last line of each header block. The i-th end hit
        /// is paired with the i-th start hit in Execute.
        /// </summary>
        protected Guid locatorTableEndId;

        public override LocatorTypes LocatorType => LocatorTypes.MailHeader;

        /// <summary>
        /// Static hook for resolving locator ids. When any handler is attached it takes priority
        /// over LocatorsCollection in both table locator getters. With several handlers, the last
        /// handler's return value is used.
        /// </summary>
        public static event Func<Guid, ILocator> GetLocator;

        public MailHeaderLocator()
        {
            // Each new instance gets the same six field ids. Their names match the six values a
            // result can carry: the address and NamePart1 to NamePart5.
            Fields = new List<ILocatorField>()
            {
                new MailHeaderLocatorField()
                {
                    Id = new Guid("69DD1B64-E634-44B2-863E-F243DE7EC422"),
                    Name = "MailAddress",
                },
                new MailHeaderLocatorField()
                {
                    Id = new Guid("F9A03E74-7715-4274-8B4D-79222A770244"),
                    Name = "NamePart1",
                },
                new MailHeaderLocatorField()
                {
                    Id = new Guid("7BB06D86-C793-4FEF-A067-065A4FB570DB"),
                    Name = "NamePart2",
                },
                new MailHeaderLocatorField()
                {
                    Id = new Guid("AB1245BB-9BD0-407D-BDF6-6AB231F89373"),
                    Name = "NamePart3",
                },
                new MailHeaderLocatorField()
                {
                    Id = new Guid("D0AAF31E-752E-452D-84A0-C40C18C487C0"),
                    Name = "NamePart4",
                },
                new MailHeaderLocatorField()
                {
                    Id = new Guid("8FC45E63-186A-454F-B09F-6EA11BEE4D55"),
                    Name = "NamePart5",
                }
            };
        }

        /// <summary>
        /// When set, Execute only reports the computed header bands as placeholder results and
        /// skips all text analysis.
        /// </summary>
        public bool ShowBlocksOnly { get; set; }
        public bool IgnoreAddressNoDot { get; set; }
        /// <summary>
        /// Drops a part whose first name part is made only of uppercase letters, spaces and
        /// hyphens.
        /// </summary>
        public bool IgnoreNameAllCaps { get; set; }
        /// <summary>
        /// Joins NamePart2, and lowercase-only NamePart3 and NamePart4, into NamePart1.
        /// </summary>
        public bool MergeNameParts { get; set; }
        /// <summary>
        /// Appends NamePart4 or NamePart5 to NamePart3 with a comma, and shifts NamePart5 up into
        /// NamePart4.
        /// </summary>
        public bool MergeMidParts { get; set; }
        /// <summary>
        /// With MergeMidParts, a NamePart3 containing '/' is removed instead of merged. This flag
        /// is on unless it is loaded as false.
        /// </summary>
        public bool IgnoreMidPartSlash { get; set; } = true;
        /// <summary>
        /// Keeps only the text before '@' in the address and in NamePart1.
        /// </summary>
        public bool PartialAddressOnly { get; set; }

        public Guid LocatorTableStartId
        {
            get => locatorTableStartId;
            // An empty Guid is ignored, so this property can set a new id but never clear one.
            // Only assigning null to LocatorTableStart clears it.
            set
            {
                if (!value.Equals(default(Guid)))
                    locatorTableStartId = value;
            }
        }

        public ILocator LocatorTableStart
        {
            get
            {
                // An unset id means no locator, so callers get null instead of a lookup with an
                // empty Guid.
                if (locatorTableStartId.Equals(default(Guid)))
                    return null;
                if (GetLocator != null)
                    return GetLocator.Invoke(locatorTableStartId);
                return LocatorsCollection.GetItem(locatorTableStartId);
            }
            set
            {
                // Writes the field directly, which bypasses the empty-Guid guard in
                // LocatorTableStartId so that null can clear the link.
                locatorTableStartId = value == null ? default(Guid) : value.Id;
            }
        }

        public Guid LocatorTableEndId
        {
            get => locatorTableEndId;
            // Same rule as LocatorTableStartId: an empty Guid leaves the current id unchanged.
            set
            {
                if (!value.Equals(default(Guid)))
                    locatorTableEndId = value;
            }
        }

        public ILocator LocatorTableEnd
        {
            get
            {
                // Resolves the end locator the same way as LocatorTableStart: null for an unset
                // id, then the GetLocator hook, then the global collection.
                if (locatorTableEndId.Equals(default(Guid)))
                    return null;
                if (GetLocator != null)
                    return GetLocator.Invoke(LocatorTableEndId);
                return LocatorsCollection.GetItem(locatorTableEndId);
            }
            set
            {
                // Null clears the id. Otherwise the locator's own Id is stored, so the link is by
                // id and not by reference.
                locatorTableEndId = value == null ? default(Guid) : value.Id;
            }
        }

        /// <summary>
        /// True when the recognition engine settings inside OcrSettings are of the engine-specific
        /// settings type tested here.
        /// </summary>
        public override bool IsRecognitionAbbyy => (OcrSettings as BaseRecognitionSettings).RecogEngineSettings is OcrEngineAbbyySettings;

        public override string RecogProfileName => OcrSettings.Name;

        public List<ILocatorField> Fields { get; set; }
        /// <summary>
        /// Output of Execute. It is replaced with a new list on each run, and each surviving mail
        /// part adds one entry, or two when a value wraps onto a second OCR line.
        /// </summary>
        public List<IMailHeaderLocatorResult> Results { get; set; }

        /// <summary>
        /// Runs a regex search for Patterns within Region through the reader and returns only the
        /// alternatives from that search.
        /// </summary>
        private List<CECommon.Interfaces.IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
        {
            return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).alternatives;
        }

        /// <summary>
        /// Every path returns null: the extracted entries are left in Results. Each file is
        /// processed on its own, and any exception for a file is caught so that the file adds
        /// nothing and the loop moves on to the next file.
        /// </summary>
        public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> files, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
        {
            progress.Report(new ProgressMessage("Executing MailHeader locator: " + Name, processId, ProgressTypes.Debug));
            Results = new List<IMailHeaderLocatorResult>();
            foreach (WorkflowDocument file in files)
            {
                try
                {
                    // The table locators are run on a one-file list so that their hits belong only
                    // to the current file.
                    List<WorkflowDocument> fileList = new List<WorkflowDocument>() { file };

                    // A null result from either table locator ends the whole run at once, with
                    // Results holding only what earlier files produced.
                    List<CECommon.Interfaces.IAlternative> tableStarts = LocatorTableStart.Execute(targetText, fileList, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess); if (tableStarts == null) { return null; }
                    List<CECommon.Interfaces.IAlternative> tableEnds = LocatorTableEnd.Execute(targetText, fileList, processId, progress, ct, ignorePageRestrictions, fileCriteria, docProcess); if (tableEnds == null) { return null; }
                    // Both hit lists are sorted by page and then by vertical position, so the i-th
                    // start pairs with the i-th end in reading order.
                    tableStarts = tableStarts.OrderBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ToList();
                    tableEnds = tableEnds.OrderBy(p => p.PageIndex).ThenBy(p => p.Line.Top).ToList();
                    // Uses the OCR result of the first media item that was made with this
                    // locator's OCR profile. If there is none, First throws, and the file is
                    // skipped by the outer catch.
                    OcrResult ocr = file.Media[0].OcrResults.First(p => OcrSettingsId == p.ProfileId);

                    List<HeaderBlock> headerBlocks = new List<HeaderBlock>();
                    for (int i = 0; i < tableStarts.Count; i++)
                    {
                        IAlternative tableStartAlt = tableStarts[i];
                        IAlternative tableEndAlt = tableEnds[i];
                        // A start and end on the same page make one band. For example, a start Top
                        // of 0.2 and an end Top of 0.35 give a band from 0.199 to 0.351, and the
                        // 0.001 margins keep the marker lines themselves inside.
                        if (tableStartAlt.Line.PageIndex == tableEndAlt.Line.PageIndex)
                        {
                            headerBlocks.Add(new HeaderBlock() { PageIndex = tableStartAlt.Line.PageIndex, Top = tableStartAlt.Line.Top - 0.001, Bottom = tableEndAlt.Line.Top + 0.001 });
                        }
                        else
                        {
                            // A block that crosses a page break becomes two bands: from the start
                            // line to the page bottom (1), and from the page top (0) to the end
                            // line. Positions are therefore treated as fractions of the page
                            // height.
                            headerBlocks.Add(new HeaderBlock() { PageIndex = tableStartAlt.Line.PageIndex, Top = tableStartAlt.Line.Top - 0.001, Bottom = 1 });
                            headerBlocks.Add(new HeaderBlock() { PageIndex = tableEndAlt.Line.PageIndex, Top = 0, Bottom = tableEndAlt.Line.Top });
                        }
                    }

                    if (ShowBlocksOnly)
                    {
                        foreach (HeaderBlock headerBlock in headerBlocks)
                        {
                            // Each band becomes a placeholder word as wide as the page and as tall
                            // as the band, put in the MailAddress slot so the band can be shown.
                            Results.Add(new MailHeaderLocatorResult() { MailAddress = new Alternative() { line = new OcrLine() { PageIndex = headerBlock.PageIndex, Words = new List<OcrWord>() { new OcrWord() { Text = "test", PageIndex = headerBlock.PageIndex, Top = headerBlock.Top, Height = headerBlock.Bottom - headerBlock.Top, Width = 1 } } }, PageIndex = headerBlock.PageIndex } });
                        }

                        // Returns right after the bands of the current file, so later files in the
                        // list are not processed in this mode.
                        return null;
                    }

                    foreach (HeaderBlock headerBlock in headerBlocks)
                    {
                        // Words are sorted top to bottom and then left to right. Later steps rely
                        // on this reading order to attach words to the label on their line.
                        List<OcrWord> pageWords = ocr.Pages[headerBlock.PageIndex].Words.OrderBy(p => p.Top).ThenBy(p => p.Left).ToList();
                        List<OcrWord> blockWords = new List<OcrWord>();
                        // A word belongs to the block by its bottom edge alone, so a word starting
                        // just above Top still counts. A word such as "<x@y.nl>" becomes the words "<",
                        // "x@y.nl" and ">", from which the parts below take the address.
                        foreach (OcrWord word in pageWords)
                            if (word.Bottom > headerBlock.Top && word.Bottom < headerBlock.Bottom)
                                foreach (string piece in Regex.Split(word.Text, "([<>])").Where(p => p != ""))
                                {
                                    // Each piece is a copy of the original word with the same
                                    // position, so splitting text never changes the OCR word
                                    // stored on the page.
                                    OcrWord pieceWord = ObjectCopier.Clone(word);
                                    pieceWord.Text = piece;
                                    blockWords.Add(pieceWord);
                                }

                        // Finds the first word strictly inside the band that contains "sent" or
                        // "verzonden" in any case, or that holds a time such as "9:45" anywhere in
                        // its text.
                        OcrWord sentLineWord = blockWords.FirstOrDefault(p => p.Top > headerBlock.Top && p.Bottom < headerBlock.Bottom && (p.Text.ToLower().Contains("sent") || p.Text.ToLower().Contains("verzonden") || Regex.Match(p.Text, @"\d{1,2}[:]\d{2}.*").Success));

                        if (sentLineWord != null)
                        {
                            // Every word whose vertical span crosses the middle of that word is
                            // removed, including the word itself. This drops the whole sent line
                            // so that its ':' time and label do not act as markers.
                            double sentLineMiddle = (sentLineWord.Top + sentLineWord.Bottom) / 2;
                            // Walks backwards so that RemoveAt only shifts indices that have
                            // already been visited.
                            for (int j = blockWords.Count - 1; j >= 0; j--)
                            {
                                if (blockWords[j].Top < sentLineMiddle && blockWords[j].Bottom > sentLineMiddle)
                                {
                                    blockWords.RemoveAt(j);
                                }
                            }
                        }

                        List<OcrWord> markers = new List<OcrWord>();
                        // markers
                        // Any word containing ':' counts as a field label such as "To:". Ordered
                        // by Left, the leftmost label on a line is found first.
                        for (int i = 0; i < blockWords.Count; i++)
                        {
                            // Markers are the same word objects as in blockWords, so changing a
                            // marker's text below also changes what the part loop sees when it
                            // reaches that word.
                            if (blockWords[i].Text.Contains(":"))
                                markers.Add(blockWords[i]);
                        }
                        markers = markers.OrderBy(p => p.Left).ToList();


                        // creating single parts of header info
                        if (!string.IsNullOrWhiteSpace(string.Join(" ", blockWords.Select(p => p.Text))))
                        {
                            // Parts are built in one pass over the words in reading order. A part
                            // is closed by a ';' or '>' word, or by the first word to the right of
                            // a label, and the closing word itself is never added.
                            List<MailPart> mailParts = new List<MailPart>();
                            MailPart currentPart = new MailPart();

                            foreach (OcrWord word in blockWords)
                            {
                                if (word.Text.Contains(';') || word.Text.Contains(">"))
                                {
                                    if (currentPart.Words.Any())
                                    {
                                        mailParts.Add(currentPart);
                                    }

                                    currentPart = new MailPart();
                                    continue;
                                }

                                // The leftmost remaining label whose vertical middle lies within
                                // this word's span, which means the word sits on a line whose
                                // label has not been used yet.
                                OcrWord marker = markers.FirstOrDefault(p => (p.Bottom + p.Top) / 2 > word.Top && (p.Bottom + p.Top) / 2 < word.Bottom);
                                if (marker != null)
                                {
                                    // Words left of the label and the label word itself (its Left
                                    // equals its own) are skipped. The first word to its right
                                    // starts a new part.
                                    if (marker.Left < word.Left)
                                    {
                                        if (currentPart.Words.Any())
                                        {
                                            mailParts.Add(currentPart);
                                        }

                                        currentPart = new MailPart();

                                        // The used label is removed, and any other label on the
                                        // same line has its ':' turned into ';'. When the loop
                                        // reaches that word it closes the part, so "To: a; Cc: b"
                                        // on one line gives two parts.
                                        markers.Remove(marker);
                                        markers.Where(p => (p.Bottom + p.Top) / 2 > marker.Top && (p.Bottom + p.Top) / 2 < marker.Bottom).ToList().ForEach(p => p.Text = p.Text.Replace(":", ";"));
                                        markers.RemoveAll(p => (p.Bottom + p.Top) / 2 > marker.Top && (p.Bottom + p.Top) / 2 < marker.Bottom);

                                        // A word beginning with ',' is dropped at the start of a
                                        // part. Quotes are removed, and a word that is empty after
                                        // removal is skipped.
                                        if (currentPart.Words.Any() || !word.Text.StartsWith(","))
                                        {
                                            OcrWord oWord = ObjectCopier.Clone(word);
                                            oWord.Text = word.Text.Replace("\"", "").Replace("'", "");
                                            if (!string.IsNullOrWhiteSpace(oWord.Text))
                                                currentPart.Words.Add(oWord);
                                        }
                                    }
                                }
                                else if (!word.Text.Contains(':'))
                                {
                                    // Words on lines without a remaining label join the current
                                    // part. Words that still contain ':' are skipped, which covers
                                    // labels to the right of one already used.
                                    if (currentPart.Words.Any() || !word.Text.StartsWith(","))
                                    {
                                        OcrWord oWord = ObjectCopier.Clone(word);
                                        oWord.Text = word.Text.Replace("\"", "").Replace("'", "");
                                        if (!string.IsNullOrWhiteSpace(oWord.Text))
                                            currentPart.Words.Add(oWord);
                                    }
                                }
                            }

                            if (currentPart.Words.Any())
                            {
                                mailParts.Add(currentPart);
                            }

                            foreach (MailPart part in mailParts)
                            {
                                part.MailPartType = CheckMailPartType(string.Join(" ", part.Words.Select(p => p.Text)));
                            }

                            // Analyze single parts
                            foreach (MailPart part in mailParts)
                            {
                                try
                                {
                                    string partText = string.Join(" ", part.Words.Select(p => p.Text));

                                    // Fields are filled by splitting the part text. Any exception
                                    // here, such as an index beyond the split result, is caught,
                                    // and the part is marked Unknown so it is removed later.
                                    switch (part.MailPartType)
                                    {
                                        // The address is the text after the last '<', trimmed.
                                        case MailPartTypes.AddressOnly:
                                            part.MailAddress = partText.Split('<').Last().Trim();
                                            break;
                                        // A part with two or more '@' keeps the text after the
                                        // last '<' as the address and the text before the first
                                        // '<' as NamePart1.
                                        case MailPartTypes.DoubleAddress:
                                            partText.Split('<');
                                            part.MailAddress = partText.Split('<').Last().Trim();
                                            part.NamePart1 = partText.Split('<')[0].Trim();
                                            break;
                                        case MailPartTypes.SingleNameAddress:
                                            var createBrackets = partText.Split('<');
                                            part.MailAddress = createBrackets.Last().Trim();
                                            part.NamePart1 = createBrackets.First().Trim();
                                            break;
                                        case MailPartTypes.DoubleNameAddress:
                                            var createBracketsFirstMatch = partText.Split('<');
                                            part.MailAddress = createBracketsFirstMatch.Last().Trim();
                                            var splitedComas = createBracketsFirstMatch.First().Split(',');
                                            part.NamePart1 = splitedComas[0].Trim();
                                            part.NamePart2 = splitedComas[1].Trim();
                                            break;
                                        // Names before the '<' are split on commas. Up to five
                                        // become name parts, and any further pieces are not used.
                                        case MailPartTypes.MultiNameAddress:
                                            var createBracketsMulti = partText.Split('<');
                                            part.MailAddress = createBracketsMulti.Last().Trim();
                                            var splitedComasMulti = createBracketsMulti.First().Split(',');
                                            part.NamePart1 = splitedComasMulti[0].Trim();
                                            part.NamePart2 = splitedComasMulti[1].Trim();
                                            if (splitedComasMulti.Length > 2) part.NamePart3 = splitedComasMulti[2].Trim();
                                            if (splitedComasMulti.Length > 3) part.NamePart4 = splitedComasMulti[3].Trim();
                                            if (splitedComasMulti.Length > 4) part.NamePart5 = splitedComasMulti[4].Trim();
                                            break;
                                        // A part without '<' and without commas, such as a bare
                                        // address, is kept whole in NamePart1.
                                        case MailPartTypes.SingleNameOnly:
                                            part.NamePart1 = partText.Trim();
                                            break;
                                        case MailPartTypes.DoubleNameOnly:
                                            part.NamePart1 = partText.Split(",")[0].Trim();
                                            part.NamePart2 = partText.Split(",")[1].Trim();
                                            break;
                                        case MailPartTypes.MultiNameOnly:
                                            // Unlike the other cases, empty pieces are discarded
                                            // here, so "A,, B" gives NamePart1 "A" and NamePart2
                                            // "B".
                                            var splitedComasMultiNameOnly = partText.Split(",", StringSplitOptions.RemoveEmptyEntries);
                                            part.NamePart1 = splitedComasMultiNameOnly[0].Trim();
                                            part.NamePart2 = splitedComasMultiNameOnly[1].Trim();
                                            if (splitedComasMultiNameOnly.Length > 2) part.NamePart3 = splitedComasMultiNameOnly[2].Trim();
                                            if (splitedComasMultiNameOnly.Length > 3) part.NamePart4 = splitedComasMultiNameOnly[3].Trim();
                                            if (splitedComasMultiNameOnly.Length > 4) part.NamePart5 = splitedComasMultiNameOnly[4].Trim();
                                            break;
                                        case MailPartTypes.Unknown:
                                            break;
                                        default:
                                            // Reached only by a part type this switch does not
                                            // list. The catch below turns it into Unknown as well.
                                            throw new Exception("Unhandled MailPartType: " + part.MailPartType);
                                    }
                                }
                                catch (Exception e)
                                {
                                    part.MailPartType = MailPartTypes.Unknown;
                                }
                            }

                            // The filters run in order, and each can set the part to Unknown. The
                            // merges still run on a part that was marked Unknown earlier in this
                            // pass, but such parts are removed afterwards.
                            foreach (MailPart part in mailParts.Where(p => p.MailPartType != MailPartTypes.Unknown))
                            {
                                try
                                {
                                    // A part with neither an address nor a first name part carries
                                    // nothing to report.
                                    if (string.IsNullOrWhiteSpace(part.MailAddress) && string.IsNullOrWhiteSpace(part.NamePart1))
                                        part.MailPartType = MailPartTypes.Unknown;

                                    if (IgnoreAddressNoDot && !string.IsNullOrWhiteSpace(part.MailAddress) && !part.MailAddress.Split('@')[0].Contains("."))
                                        part.MailPartType = MailPartTypes.Unknown;

                                    if (IgnoreNameAllCaps && !string.IsNullOrWhiteSpace(part.NamePart1))
                                    {
                                        // char.IsUpper is false for digits and punctuation other
                                        // than '-', so "ABC-DEF" is dropped while "ABC 1" is kept.
                                        if(part.NamePart1.All(p => char.IsUpper(p) || char.IsWhiteSpace(p) || p == '-'))
                                            part.MailPartType = MailPartTypes.Unknown;
                                    }

                                    // Example: parts "Last", "First", "van", "X" become NamePart1
                                    // "Last First van". NamePart3 is absorbed because it has no
                                    // uppercase letter, and "X" then moves from NamePart4 into the
                                    // now empty NamePart3.
                                    if (MergeNameParts && !string.IsNullOrWhiteSpace(part.NamePart1) && !string.IsNullOrWhiteSpace(part.NamePart2))
                                    {
                                        part.NamePart1 = part.NamePart1 + " " + part.NamePart2;
                                        part.NamePart2 = null;
                                        if (!string.IsNullOrWhiteSpace(part.NamePart3))
                                        {
                                            if (!part.NamePart3.Any(p => char.IsUpper(p)))
                                            {
                                                part.NamePart1 = part.NamePart1 + " " + part.NamePart3;
                                                part.NamePart3 = null;
                                            }
                                        }
                                        if (!string.IsNullOrWhiteSpace(part.NamePart4) && !part.NamePart4.Any(p => char.IsUpper(p)))
                                        {
                                            part.NamePart1 = part.NamePart1 + " " + part.NamePart4;
                                            part.NamePart4 = null;
                                        }
                                        else if (part.NamePart3 == null)
                                        {
                                            // NamePart4 moves up only when it was not merged and
                                            // NamePart3 is empty, either because it was never set
                                            // or because it was just absorbed.
                                            part.NamePart3 = part.NamePart4;
                                            part.NamePart4 = null;
                                        }
                                    }

                                    if (MergeMidParts && !string.IsNullOrWhiteSpace(part.NamePart3))
                                    {
                                        // Only NamePart3 is cleared here. NamePart4 and NamePart5
                                        // stay where they are.
                                        if (IgnoreMidPartSlash && part.NamePart3.Contains("/"))
                                        {
                                            part.NamePart3 = null;
                                        }
                                        else
                                        {
                                            // With NamePart4 empty, NamePart5 is appended instead,
                                            // as long as it has no '/'.
                                            if (string.IsNullOrWhiteSpace(part.NamePart4))
                                            {
                                                if (part.NamePart5 != null && !part.NamePart5.Any(p => p == '/'))
                                                {
                                                    // The separator is ", " unless NamePart3 already
                                                    // ends with a comma, in which case it is a single
                                                    // space. For example, "Sales" and "North" give
                                                    // "Sales, North".
                                                    part.NamePart3 = part.NamePart3 + (part.NamePart3.EndsWith(',') ? " " : ", ") + part.NamePart5;
                                                    part.NamePart5 = null;
                                                }
                                            }
                                            else if (!part.NamePart4.Any(p => p == '/'))
                                            {
                                                part.NamePart3 = part.NamePart3 + (part.NamePart3.EndsWith(',') ? " " : ", ") + part.NamePart4;
                                                part.NamePart4 = null;
                                            }

                                            // After a merge, NamePart5 moves into the freed
                                            // NamePart4 slot. If NamePart4 was kept because it
                                            // holds '/', nothing moves.
                                            if (part.NamePart4 == null)
                                            {
                                                part.NamePart4 = part.NamePart5;
                                                part.NamePart5 = null;
                                            }
                                        }
                                    }

                                    if (PartialAddressOnly)
                                    {
                                        if (!string.IsNullOrWhiteSpace(part.MailAddress))
                                            part.MailAddress = part.MailAddress.Split('@')[0].Trim();

                                        if (!string.IsNullOrWhiteSpace(part.NamePart1))
                                            part.NamePart1 = part.NamePart1.Split('@')[0].Trim();
                                    }

                                    if (!string.IsNullOrWhiteSpace(part.NamePart1))
                                    {
                                        // A first name part made only of digits, such as a phone
                                        // or account number, is discarded.
                                        if (part.NamePart1.All(p => char.IsDigit(p)))
                                            part.MailPartType = MailPartTypes.Unknown;
                                    }
                                }
                                catch (Exception e)
                                {
                                    part.MailPartType = MailPartTypes.Unknown;
                                }
                            }

                            // The where clause in the next loop cannot skip anything more, because
                            // all Unknown parts are gone after this removal.
                            mailParts.RemoveAll(p => p.MailPartType == MailPartTypes.Unknown);

                            // replace results
                            foreach (MailPart part in mailParts.Where(p => p.MailPartType != MailPartTypes.Unknown))
                            {
                                MailHeaderLocatorResult newResult = new MailHeaderLocatorResult();
                                // Created only when some value wraps onto a second OCR line. It
                                // then collects the continuation of each such value.
                                MailHeaderLocatorResult newResultOverflow = null;

                                // Words are joined without spaces, which matches how
                                // GenerateResultAlternative removes spaces from the value before
                                // searching.
                                string line = string.Join("", part.Words.Select(p => p.Text));
                                // The address is searched from the end of the line
                                // (skipFirstMatch). In a DoubleAddress part, the same text may
                                // also appear earlier as the name.
                                if (!string.IsNullOrWhiteSpace(part.MailAddress))
                                {
                                    (IAlternative alternative, IAlternative overflow) = GenerateResultAlternative(part.MailAddress, part.Words, line, true);
                                    newResult.MailAddress = alternative;
                                    if (overflow != null)
                                    {
                                        if (newResultOverflow == null)
                                            newResultOverflow = new MailHeaderLocatorResult();
                                        newResultOverflow.MailAddress = overflow;
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(part.NamePart1))
                                {
                                    (IAlternative alternative, IAlternative overflow) = GenerateResultAlternative(part.NamePart1, part.Words, line);
                                    newResult.NamePart1 = alternative;
                                    if (overflow != null)
                                    {
                                        if (newResultOverflow == null)
                                            newResultOverflow = new MailHeaderLocatorResult();
                                        newResultOverflow.NamePart1 = overflow;
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(part.NamePart2))
                                {
                                    (IAlternative alternative, IAlternative overflow) = GenerateResultAlternative(part.NamePart2, part.Words, line);
                                    newResult.NamePart2 = alternative;
                                    if (overflow != null)
                                    {
                                        if (newResultOverflow == null)
                                            newResultOverflow = new MailHeaderLocatorResult();
                                        newResultOverflow.NamePart2 = overflow;
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(part.NamePart3))
                                {
                                    (IAlternative alternative, IAlternative overflow) = GenerateResultAlternative(part.NamePart3, part.Words, line);
                                    newResult.NamePart3 = alternative;
                                    if (overflow != null)
                                    {
                                        if (newResultOverflow == null)
                                            newResultOverflow = new MailHeaderLocatorResult();
                                        newResultOverflow.NamePart3 = overflow;
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(part.NamePart4))
                                {
                                    (IAlternative alternative, IAlternative overflow) = GenerateResultAlternative(part.NamePart4, part.Words, line);
                                    newResult.NamePart4 = alternative;
                                    if (overflow != null)
                                    {
                                        if (newResultOverflow == null)
                                            newResultOverflow = new MailHeaderLocatorResult();
                                        newResultOverflow.NamePart4 = overflow;
                                    }
                                }
                                if (!string.IsNullOrWhiteSpace(part.NamePart5))
                                {
                                    (IAlternative alternative, IAlternative overflow) = GenerateResultAlternative(part.NamePart5, part.Words, line);
                                    newResult.NamePart5 = alternative;
                                    if (overflow != null)
                                    {
                                        if (newResultOverflow == null)
                                            newResultOverflow = new MailHeaderLocatorResult();
                                        newResultOverflow.NamePart5 = overflow;
                                    }
                                }

                                // The main entry is always added first, and its overflow entry, if
                                // any, directly after it, so the two stay adjacent in Results.
                                Results.Add(newResult);
                                if (newResultOverflow != null)
                                    Results.Add(newResultOverflow);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }

            return null;
        }

        private (IAlternative, IAlternative) GenerateResultAlternative(string value, List<OcrWord> words, string sLine, bool skipFirstMatch = false)
        {
            // The position of the value in the space-free line is matched against the word start
            // offsets below. A value that is not found gives -1, so collection starts at the first
            // word.
            int matchIndex = skipFirstMatch ? sLine.LastIndexOf(value.Replace(" ", "")) : sLine.IndexOf(value.Replace(" ", ""));

            IAlternative result = null;
            IAlternative resultOverflow = null;

            OcrLine ocrLine = new OcrLine() { Words = new List<OcrWord>() };
            value = value.Replace(" ", "");
            int wordOffset = 0;
            foreach (OcrWord word in words)
            {
                // wordOffset counts the characters of the words already passed, so words are
                // collected only from the word whose start reaches the match index. It never
                // shrinks, so once collection starts, every later word is taken until a break.
                if (matchIndex <= wordOffset)
                {
                    // A '>' word is never collected, but its length still counts, so the offsets
                    // of later words stay aligned with the line.
                    if (word.Text.Equals(">")) { wordOffset += word.Text.Length; continue; }

                    // Words are grouped by an exact match on Top with the first collected word. A
                    // word at a different Top ends the current line and starts the next one.
                    if (!ocrLine.Words.Any() || ocrLine.Words[0].Top == word.Top)
                    {

                        ocrLine.Words.Add(word);
                    }
                    else
                    {
                        // The finished first line becomes the result, and the words that follow go
                        // to the overflow line.
                        result = new Alternative() { Line = ocrLine, Value = ocrLine.Text, Confidence = 100 };
                        ocrLine = new OcrLine() { Words = new List<OcrWord>() };
                        ocrLine.Words.Add(word);
                    }
                }

                if (result != null)
                {
                    // Collection stops once the collected text, ignoring commas, equals the value
                    // without '<' and commas. For example, NamePart1 "Last" stops after the word
                    // "Last,".
                    var newLine = result.Line.Words.Union(ocrLine.Words);
                    var newLineString = string.Join("", newLine.Select(p => p.Text));
                    if (newLineString.Replace(",", "").Equals(value.Replace("<", "").Replace(",", "")))
                        break;
                }
                else
                {
                    var newLineString = string.Join("", ocrLine.Words.Select(p => p.Text));
                    if (newLineString.Replace(",", "").Equals(value.Replace("<", "").Replace(",", "")))
                        break;
                }


                // The offset grows by each word's length, including words before the match, so it
                // always equals the start of the next word in the joined line.
                wordOffset += word.Text.Length;
            }

            // If no line break occurred, the single collected line is the result and there is no
            // overflow. Otherwise the line being built becomes the overflow.
            if (result == null)
                result = new Alternative() { Line = ocrLine, Value = ocrLine.Text, Confidence = 100 };
            else
                resultOverflow = new Alternative() { Line = ocrLine, Value = ocrLine.Text, Confidence = 100 };


            return (result, resultOverflow);
        }

        /// <summary>
        /// Classifies a part by its '&lt;', '@' and ',' characters. A part with '&lt;' holds an
        /// address and is sorted by the number of commas before the first '&lt;'. Without '&lt;',
        /// the whole text is sorted by commas. Any exception makes it Unknown.
        /// </summary>
        private MailPartTypes CheckMailPartType(string part)
        {
            try
            {

                if (part.Contains("<"))
                {
                    // Splitting on '@' gives more than two pieces only when the part contains two
                    // or more '@'.
                    if (part.Split('@').Length > 2) // more then one mail adders
                        return MailPartTypes.DoubleAddress;

                    string[] splitedBrakets = part.Split('<');
                    if (splitedBrakets.Length == 1)
                        return MailPartTypes.AddressOnly;

                    // Only the text before the first '<' is checked for commas, so a comma inside
                    // the address does not change the type.
                    string[] splitedComas = splitedBrakets[0].Split(',');
                    if (splitedComas.Length == 1)
                        return MailPartTypes.SingleNameAddress;

                    if (splitedComas.Length == 2)
                        return MailPartTypes.DoubleNameAddress;

                    if (splitedComas.Length > 2)
                        return MailPartTypes.MultiNameAddress;
                }
                else
                {
                    // With no '<', zero commas give SingleNameOnly, one gives DoubleNameOnly, and
                    // more give MultiNameOnly. For example, "Last, First, Sales" splits into three
                    // pieces.
                    string[] splitedComas = part.Split(',');

                    if (splitedComas.Length == 1)
                        return MailPartTypes.SingleNameOnly;

                    if (splitedComas.Length == 2)
                        return MailPartTypes.DoubleNameOnly;

                    if (splitedComas.Length > 2)
                        return MailPartTypes.MultiNameOnly;
                }
            }
            catch (Exception e)
            {
            }

            // Reached only through the catch, because every split yields at least one piece and so
            // one of the branches above always returns.
            return MailPartTypes.Unknown;
        }

        /// <summary>
        /// Appends the two table locator ids and the filter and merge flags to the element written
        /// by the base class, using the same element names that LoadFromXml reads.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn = base.SaveToXml(xml);

            XmlElement element = xml.CreateElement("LocatorTableStartId");
            element.InnerText = LocatorTableStartId.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("LocatorTableEndId");
            element.InnerText = LocatorTableEndId.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("IgnoreAddressNoDot");
            element.InnerText = IgnoreAddressNoDot.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("IgnoreNameAllCaps");
            element.InnerText = IgnoreNameAllCaps.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("IgnoreMidPartSlash");
            element.InnerText = IgnoreMidPartSlash.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("MergeNameParts");
            element.InnerText = MergeNameParts.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("MergeMidParts");
            element.InnerText = MergeMidParts.ToString();
            xn.AppendChild(element);

            element = xml.CreateElement("PartialAddressOnly");
            element.InnerText = PartialAddressOnly.ToString();
            xn.AppendChild(element);

            return xn;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base settings load first, then this class's values, with the same element names
            // that SaveToXml writes.
            base.LoadFromXml(xnMain, optional);
            // The id setters ignore an empty Guid, so a stored empty id leaves the current link in
            // place.
            LocatorTableStartId = CECommon.SettingsLoader.LoadGuid(xnMain, "LocatorTableStartId", optional);
            LocatorTableEndId = CECommon.SettingsLoader.LoadGuid(xnMain, "LocatorTableEndId", optional);
            IgnoreAddressNoDot = CECommon.SettingsLoader.LoadBoolean(xnMain, "IgnoreAddressNoDot", optional);
            IgnoreNameAllCaps = CECommon.SettingsLoader.LoadBoolean(xnMain, "IgnoreNameAllCaps", optional);
            IgnoreMidPartSlash = CECommon.SettingsLoader.LoadBoolean(xnMain, "IgnoreMidPartSlash", optional);
            MergeNameParts = CECommon.SettingsLoader.LoadBoolean(xnMain, "MergeNameParts", optional);
            MergeMidParts = CECommon.SettingsLoader.LoadBoolean(xnMain, "MergeMidParts", optional);
            PartialAddressOnly = CECommon.SettingsLoader.LoadBoolean(xnMain, "PartialAddressOnly", optional);
            return this;
        }

        public override List<ValidateResult> Validate()
        {
            return base.Validate();
        }

        /// <summary>
        /// A vertical band on one page. Top and Bottom are fractions of the page height, and only
        /// words whose bottom edge lies strictly between them belong to the block.
        /// </summary>
        private struct HeaderBlock
        {
            internal int PageIndex { get; set; }
            internal double Top { get; set; }

            internal double Bottom { get; set; }
        }

        /// <summary>
        /// Copies of the referenced start and end locators, kept by StoreItems so that a pasted
        /// rule can recreate or replace them.
        /// </summary>
        public BaseLocator StoredLocatorTableStart { get; set; }
        public BaseLocator StoredLocatorTableEnd { get; set; }

        /// <summary>
        /// Stores the base items, then asks each referenced table locator to store its own items
        /// and keeps a reference to it. An unset link leaves its stored slot unchanged.
        /// </summary>
        public override void StoreItems()
        {
            base.StoreItems();
            switch (LocatorTableStart)
            {
                case null: break;
                default:
                    LocatorTableStart.StoreItems();
                    StoredLocatorTableStart = LocatorTableStart as BaseLocator; break;
            }
            switch (LocatorTableEnd)
            {
                case null: break;
                default:
                    LocatorTableEnd.StoreItems();
                    StoredLocatorTableEnd = LocatorTableEnd as BaseLocator; break;
            }
        }
        /// <summary>
        /// Reverses StoreItems for the base, the two referenced locators and every field, then
        /// drops the stored references.
        /// </summary>
        public override void UnStoreItems()
        {
            base.UnStoreItems();
            switch (LocatorTableStart)
            {
                case null: break;
                default:
                    LocatorTableStart.UnStoreItems();
                    break;
            }
            switch (LocatorTableEnd)
            {
                case null: break;
                default:
                    LocatorTableEnd.UnStoreItems();
                    break;
            }
            foreach (MailHeaderLocatorField field in Fields)
            {
                field.UnStoreItems();
            }
            StoredLocatorTableStart = null;
            StoredLocatorTableEnd = null;
        }

        /// <summary> Update settings object with relevant items from store </summary>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            // Fields update before the referenced locators are re-registered, and each stored
            // locator then updates itself recursively with the same paste logic.
            base.UpdateFromStored(logic);
            foreach (MailHeaderLocatorField field in Fields)
            {
                field.UpdateFromStored(logic);
            }

            // NewName and NewNumberedName add the stored rules to the global collection and
            // relink to their ids; a rule that was unset stays unset. Overwrite replaces the
            // existing entries in place and keeps the ids.
            switch (logic)
            {
                case RulePasteLogic.NewName:
                    LocatorsCollection.AddItemGlobal(StoredLocatorTableStart, false);
                    LocatorsCollection.AddItemGlobal(StoredLocatorTableEnd, false);
                    LocatorTableStartId = StoredLocatorTableStart?.Id ?? default(Guid);
                    LocatorTableEndId = StoredLocatorTableEnd?.Id ?? default(Guid);
                    break;

                case RulePasteLogic.NewNumberedName:
                    LocatorsCollection.AddItemGlobal(StoredLocatorTableStart, true);
                    LocatorsCollection.AddItemGlobal(StoredLocatorTableEnd, true);
                    LocatorTableStartId = StoredLocatorTableStart?.Id ?? default(Guid);
                    LocatorTableEndId = StoredLocatorTableEnd?.Id ?? default(Guid);
                    break;
                case RulePasteLogic.Overwrite:
                    LocatorsCollection.ReplaceItemGlobal(StoredLocatorTableStart);
                    LocatorsCollection.ReplaceItemGlobal(StoredLocatorTableEnd);
                    break;
            }

            // Runs after the relink above, so the stored locator updates itself under the id it
            // now has in the collection.
            switch (StoredLocatorTableStart)
            {
                case null:
                    break;
                default:
                    StoredLocatorTableStart.UpdateFromStored(logic);
                    break;
            }
            switch (StoredLocatorTableEnd)
            {
                case null:
                    break;
                default:
                    StoredLocatorTableEnd.UpdateFromStored(logic);
                    break;
            }
        }

        /// <summary>
        /// True when the id matches anything the base class knows of, or either table locator id.
        /// </summary>
        public override bool HasLocatorId(Guid id)
        {
            if (base.HasLocatorId(id))
                return true;

            if (LocatorTableStartId.Equals(id))
                return true;

            if (LocatorTableEndId.Equals(id))
                return true;

            return false;
        }
        public override void ReplaceLocatorId(Guid oldId, Guid newId)
        {
            // Replaces the base class's ids first, then whichever table link equals oldId. The id
            // setters ignore an empty newId, so the old link then stays.
            base.ReplaceLocatorId(oldId, newId);

            if (LocatorTableStartId.Equals(oldId))
                LocatorTableStartId = newId;

            if (LocatorTableEndId.Equals(oldId))
                LocatorTableEndId = newId;

        }
    }
}
