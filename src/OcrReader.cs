/*
 * Turns OCR results and plain text into scored extraction candidates, and feeds joined line text
 * to record and function-file lookups. The main SearchRegex overload walks the selected pages and
 * first collects lines that match the enabled locator anchors. It then runs the extraction
 * patterns over each line, clipped to the region zone, with ProcessRegex doing the matching in
 * both steps. Next it raises each candidate's Confidence by the weight of every anchor whose
 * position relative to it fits, records which anchors matched, and drops candidates that match an
 * exclude pattern. The record and function-file searches join the text of the chosen lines with
 * spaces and pass that one string on. The OcrResult and text SearchRegex overloads return null,
 * not an empty list, when no candidate remains.
 */
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExtractionTypes = CEActExtraction.Settings.ExtractionTypes;

namespace CEActExtraction
{
    /// <summary>
    /// OCR Reader
    /// </summary>
    /// <seealso cref="CEActExtraction.BaseTextReader" />
    public class OcrReader : BaseTextReader
    {
        public OcrReader() { }


#pragma warning disable 1998
        /// <summary>
        /// Searches for regular expressions in a file 
        /// </summary>
        /// <param name="fileName">Filename with full path</param>
        /// <param name="patterns">The extract patterns</param>
        /// <param name="region">The region</param>
        /// <param name="ignoreEmptyAlternatives">if set to <c>true</c> [ignore empty alternatives].</param>
        /// <param name="stopOnFirst">if set to <c>true</c> [stop on first].</param>
        /// <returns>List of Alternatives</returns>
        public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
        {
            // Always throws; searching goes through the overloads that take an OcrResult or plain
            // text.
            throw new NotImplementedException("Should not be used");
        }
#pragma warning restore 1998

        /// <summary>
        /// Searches the regex.
        /// </summary>
        /// <param name="ocrResult"></param>
        /// <param name="patterns">The patterns.</param>
        /// <param name="region">The region.</param>
        /// <param name="anchors">The anchors.</param>
        /// <param name="anchorIgnoreChars">The anchor ignore chars.</param>
        /// <param name="excludePatterns">The exclude patterns.</param>
        /// <param name="ignoreEmptyAlternatives">if set to <c>true</c> [ignore empty alternatives].</param>
        /// <param name="mediaIndex">Index of the media.</param>
        /// <param name="anchorInRegion">if set to <c>true</c> [anchor in region].</param>
        /// <param name="stopOnFirst">if set to <c>true</c> [stop on first].</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Recognition result file contains no pages</exception>
        public List<IAlternative> SearchRegex(OcrResult ocrResult, List<IExtractionPattern> patterns, Region region, List<ExtractionTypes.LocatorAnchor> anchors, string anchorIgnoreChars, List<IExtractionPattern> excludePatterns, bool ignoreEmptyAlternatives, int mediaIndex, bool anchorInRegion = false, bool stopOnFirst = false)
        {
            // alternatives gathers candidates from all pages, and alternativeAnchors gathers
            // anchor lines from all pages; the two are matched to each other by page later.
            List<IAlternative> alternatives = new List<IAlternative>();
            List<Alternative> alternativeAnchors = new List<Alternative>();
            // A null result returns null, while a result with no pages throws instead.
            if (ocrResult == null)
            {
                return null;
            }
            if (!ocrResult.Pages.Any())
            {
                throw new Exception("Recognition result file contains no pages");
            }

            // GenerateProcessPages gets the page count as the highest PageIndex plus one, and its
            // result is checked against PageIndex + 1, so it holds 1-based page numbers. With
            // pages indexed 0 to 3 the count is 4, and page index 2 is tested as page 3.
            List<int> searchablePages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, ocrResult.Pages.Max(p => p.PageIndex) + 1, region.Step);

            // Region location and size are divided by 100 to the scale the line and word
            // coordinates are compared on, so LocX 10 and Width 50 give a zone running from 0.1 to
            // 0.6.
            Rect regionZone = new Rect(region.LocX / 100.0, region.LocY / 100.0, region.Width / 100.0, region.Height / 100.0);

            //get all Anchor locators
            foreach (OcrPage page in ocrResult.Pages)
            {
                // if later then the ones in Processpages the just skip
                List<IAlternative> subAlternatives = new List<IAlternative>();
                if (searchablePages.Contains(page.PageIndex + 1))
                {
                    // Without any enabled anchor the anchor search is skipped, and every candidate
                    // later gets a flat 100 instead of anchor weights.
                    if (anchors != null)
                        if (anchors.Any(p => p.Enabled))
                        {
                            // Anchors are searched in every line of the page, not in lines clipped
                            // to the zone, and the anchor pattern list is rebuilt for each line.
                            foreach (OcrLine oline in page.Lines)
                            {
                                //Process anchor locator searches first
                                List<IExtractionPattern> anchorPatterns = new List<IExtractionPattern>();

                                foreach (ExtractionTypes.LocatorAnchor anchor in anchors.Where(p => p.Enabled))
                                {
                                    // Each pattern carries its source anchor in Anchor, so lines
                                    // found by it can be tied back to that anchor through
                                    // OcrLine.Anchor below. Spaces are not ignored, and
                                    // anchorIgnoreChars is passed to every anchor pattern.
                                    anchorPatterns.Add(new ExtractionTypes.Pattern(true)
                                    {
                                        SearchPattern = anchor.SearchPattern,
                                        DictionaryId = anchor.DictionaryId,
                                        Enabled = anchor.Enabled,
                                        IgnoreSpaces = false,
                                        IgnoreChars = anchorIgnoreChars,
                                        Anchor = anchor
                                    });
                                }
                                List<OcrLine> foundAnchors = null;
                                // With anchorInRegion the anchor search gets the extraction
                                // region; otherwise it gets a new Region in place of the
                                // extraction region.
                                if (anchorInRegion)
                                {
                                    foundAnchors = ProcessRegex(anchorPatterns, oline.Text, ignoreEmptyAlternatives, oline, region, false);
                                }
                                else
                                {
                                    foundAnchors = ProcessRegex(anchorPatterns, oline.Text, ignoreEmptyAlternatives, oline, new Region(), false);
                                }
                                // A null result adds no anchors for this line.
                                if (foundAnchors != null)
                                {
                                    foreach (OcrLine anchorLine in foundAnchors)
                                    {
                                        // The anchor alternative keeps its line for the geometry
                                        // tests below, and MatchedAnchorsString keeps the matched
                                        // text, which dictionary anchors later report after their
                                        // dictionary name.
                                        alternativeAnchors.Add(new Alternative()
                                        {
                                            Value = anchorLine.Text,
                                            Line = anchorLine,
                                            Anchor = anchorLine.Anchor as ExtractionTypes.LocatorAnchor,
                                            MatchedAnchorsString = anchorLine.Anchor != null ? anchorLine.Text : null
                                        });
                                    }
                                }
                            }
                        }

                    //go through all words and fill zone. Then process regex.
                    foreach (OcrLine line in page.Lines)
                    {
                        OcrLine zoneLine = line;
                        // Clipping happens only when the zone is smaller than the full 0 to 1
                        // square. A region of LocX 0, LocY 0, Width 100, Height 100 leaves lines
                        // untouched.
                        if (regionZone.X > 0 || regionZone.Y > 0 || regionZone.Width < 1.0 || regionZone.Height < 1.0)
                        {
                            //quickly check if any words are inside. if not, then move on to the next line in the OCR
                            if (!((line.Left + line.Width >= regionZone.X)
                                    && (line.Left <= regionZone.X + regionZone.Width)
                                    && (line.Top + line.Height >= regionZone.Y)
                                    && (line.Top <= regionZone.Y + regionZone.Height)))
                            {
                                continue;
                            }

                            //keep only the words that lie inside the zone
                            zoneLine = new OcrLine() { PageIndex = line.PageIndex };
                            // Words with no width or height are skipped, and a word counts only
                            // when it lies wholly inside the zone. With the zone spanning 0.1 to
                            // 0.6, a word from 0.55 to 0.65 is dropped. The new line holds only
                            // PageIndex and these words.
                            foreach (OcrWord word in line.Words.Where(p => p.Width > 0.0 && p.Height > 0.0))
                            {
                                Rect wordRect = new Rect(word.Left, word.Top, word.Width, word.Height);
                                if (regionZone.Contains(wordRect))
                                {
                                    zoneLine.Words.Add(word);
                                }
                            }
                        }

                        // The clipped line, or the original one when no clipping applied, is
                        // matched against the extraction patterns together with the region.
                        List<OcrLine> foundRegex = ProcessRegex(patterns, zoneLine.Text, ignoreEmptyAlternatives, zoneLine, region, false);
                        if (foundRegex != null)
                        {
                            foreach (OcrLine foundLine in foundRegex)
                            {
                                // A found line is skipped when one with the same Left, Top, page
                                // and text (compared case-sensitively) was already added for this
                                // page. Duplicates across pages are not checked, since
                                // subAlternatives is per page.
                                if (!subAlternatives.Any(p => p.Line.Left == foundLine.Left
                                    && p.Line.Top == foundLine.Top
                                    && p.PageIndex == foundLine.PageIndex
                                    && p.Line.Text.Equals(foundLine.Text)))
                                {
                                    // Value is trimmed, and Confidence starts at the line's
                                    // BaseWeight and is raised during the scoring below.
                                    subAlternatives.Add(new Alternative()
                                    {
                                        MediaIndex = mediaIndex,
                                        Value = foundLine.Text?.Trim(),
                                        Line = foundLine,
                                        Confidence = foundLine.BaseWeight
                                    });
                                }
                            }
                        }
                    }
                }
                // Pages outside the searchable list still pass here but add nothing, as their
                // subAlternatives stays empty.
                alternatives.AddRange(subAlternatives);
            }

            // Both buffers are reused for every candidate and cleared at its start, so nothing
            // carries over from one candidate's matches to the next.
            StringBuilder matchedAnchorsString = new StringBuilder();
            List<ILocatorAnchor> countedAnchors = new List<ILocatorAnchor>();
            // Every item in alternatives was created as an Alternative above, so the cast in this
            // loop holds.
            foreach (Alternative alt in alternatives)
            {
                //get all matched anchors
                matchedAnchorsString.Clear();
                countedAnchors.Clear();
                // Example: a candidate with BaseWeight 50 ends at 150 when no anchor is enabled.
                // With enabled anchors there is no flat bonus, so one matched anchor of weight 30
                // gives 80, and no match leaves 50.
                if (anchors == null || !anchors.Any(p => p.Enabled))
                {
                    alt.Confidence += 100;
                }
                foreach (Alternative anchor in alternativeAnchors)
                {
                    // Anchor lines from other pages are ignored, because alternativeAnchors spans
                    // all pages.
                    if (alt.PageIndex == anchor.PageIndex)
                    {
                        // Anchor distances are stored in hundredths: AnchorDistanceX 150 becomes
                        // 1.5 on the line-coordinate scale.
                        double distanceInchX = anchor.Anchor.AnchorDistanceX / 100.0;
                        double distanceInchY = anchor.Anchor.AnchorDistanceY / 100.0;

                        AnchorDistanceLogic logic = anchor.Anchor.AnchorDistanceLogic;
                        // Tolerances used only by the Equal logic: 0.020 either side horizontally
                        // and 0.003 vertically.
                        double widthSpillover = 0.020;
                        double heightSpillover = 0.003;
                        // locationFits is set by the logic switches of N, W and NW and then tested
                        // there; the other positions test their geometry directly.
                        bool locationFits = false;
                        // Each anchor adds its weight at most once per candidate, however many of
                        // its positions match, because countedAnchors is checked first. Both, the
                        // position of a new anchor, is a label left of the candidate or above it.
                        foreach (AnchorPositions location in anchor.Anchor.AnchorPositions.SelectMany(p => p == AnchorPositions.Both ? new[] { AnchorPositions.W, AnchorPositions.N } : new[] { p }))
                        {
                            // Positions say where the anchor sits relative to the candidate, with
                            // Top growing downward: N is above, S below, W left, E right, and the
                            // diagonals combine two of these.
                            switch (location)
                            {
                                case AnchorPositions.N:
                                    {
                                        // The candidate must overlap the anchor horizontally;
                                        // edges that only touch do not count, because both
                                        // comparisons are strict.
                                        if (alt.Line.Left < anchor.Line.Right && alt.Line.Right > anchor.Line.Left)
                                        {
                                            // Soft, the logic of a new anchor, and Or keep
                                            // the candidate within the distance, as GreaterThan and the
                                            // positions without a logic do.
                                            switch (logic)
                                            {
                                                case AnchorDistanceLogic.Soft:
                                                case AnchorDistanceLogic.Or:
                                                case AnchorDistanceLogic.GreaterThan:
                                                    // The gap from the anchor's bottom to the
                                                    // candidate's top must be under the distance. With
                                                    // anchor bottom 2.0 and distance 0.5, a top of 2.3
                                                    // fits but 2.6 does not.
                                                    locationFits = (alt.Line.Top - distanceInchY) < anchor.Line.Bottom;
                                                    break;
                                                case AnchorDistanceLogic.Equal:
                                                    // Equal compares top to top rather than the gap.
                                                    // With distance 0.25 and anchor top 1.00, the
                                                    // candidate top must lie between 1.247 and 1.253.
                                                    locationFits = ((alt.Line.Top - anchor.Line.Top) <= (distanceInchY + heightSpillover)) && ((alt.Line.Top - anchor.Line.Top) >= (distanceInchY - heightSpillover));
                                                    break;
                                                case AnchorDistanceLogic.LessThan:
                                                    // LessThan wants the gap to exceed the distance, so
                                                    // only candidates farther below than that fit.
                                                    locationFits = (alt.Line.Top - distanceInchY) > anchor.Line.Bottom;
                                                    break;

                                            }
                                            // The candidate's top may rise at most 0.005 above the
                                            // anchor's bottom, which rejects candidates level with
                                            // or above the anchor. With anchor bottom 2.0, a top
                                            // of 1.996 passes and 1.99 fails.
                                            if (locationFits && alt.Line.Top + .005 >= anchor.Line.Bottom)
                                            {
                                                if (!countedAnchors.Contains(anchor.Anchor))
                                                {
                                                    // countedAnchors holds the anchor definition, not
                                                    // the found line, so two lines matched by the same
                                                    // anchor still add its weight once.
                                                    countedAnchors.Add(anchor.Anchor);
                                                    // An anchor whose search pattern is exactly "§§" is
                                                    // reported as its dictionary name between § signs,
                                                    // followed by the matched text; any other anchor is
                                                    // reported by its search pattern. Entries are joined
                                                    // with " | " and tagged with the position, as in
                                                    // "Total (W) | §Codes§A12 (N)".
                                                    if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (N)");
                                                    }
                                                    else
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (N)");
                                                    }
                                                    // The weight adds to BaseWeight. This is not reached
                                                    // when no anchor is enabled, since
                                                    // alternativeAnchors then stays empty.
                                                    alt.Confidence += anchor.Anchor.Weight;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.S:
                                    {
                                        // The anchor must overlap horizontally, its top must be
                                        // less than the distance below the candidate's top, and
                                        // that top may be at most 0.005 above the candidate's
                                        // bottom; no distance logic applies. Example: candidate
                                        // top 1.0 and bottom 1.2, anchor top 1.3, distance 0.5
                                        // gives 1.5 > 1.3 and 1.2 <= 1.305, so it counts.
                                        if ((alt.Line.Left < anchor.Line.Right && alt.Line.Right > anchor.Line.Left) && (alt.Line.Top + distanceInchY) > anchor.Line.Top && alt.Line.Bottom <= anchor.Line.Top + .005)
                                        {
                                            if (!countedAnchors.Contains(anchor.Anchor))
                                            {
                                                countedAnchors.Add(anchor.Anchor);
                                                if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                {
                                                    matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (S)");
                                                }
                                                else
                                                {
                                                    matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (S)");
                                                }
                                                alt.Confidence += anchor.Anchor.Weight;
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.E:
                                    {
                                        // The anchor must overlap vertically and lie wholly right
                                        // of the candidate with no tolerance. The distance is
                                        // measured from the candidate's left edge, so it has to
                                        // cover the candidate's width too. A candidate from 1.0 to
                                        // 1.8 with anchor left 2.0 needs a distance over 1.0, so
                                        // 0.5 fails. No distance logic applies.
                                        if ((alt.Line.Top < anchor.Line.Bottom && alt.Line.Bottom > anchor.Line.Top) && (alt.Line.Left + distanceInchX) > anchor.Line.Left && alt.Line.Right <= anchor.Line.Left)
                                        {
                                            if (!countedAnchors.Contains(anchor.Anchor))
                                            {
                                                countedAnchors.Add(anchor.Anchor);
                                                if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                {
                                                    matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (E)");
                                                }
                                                else
                                                {
                                                    matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (E)");
                                                }
                                                alt.Confidence += anchor.Anchor.Weight;
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.W:
                                    {
                                        // The candidate must overlap the anchor vertically; strict
                                        // comparisons reject lines that only touch.
                                        if (alt.Line.Top < anchor.Line.Bottom && alt.Line.Bottom > anchor.Line.Top)
                                        {
                                            switch (logic)
                                            {
                                                case AnchorDistanceLogic.Soft:
                                                case AnchorDistanceLogic.Or:
                                                case AnchorDistanceLogic.GreaterThan:
                                                    // The gap from the anchor's right edge to the
                                                    // candidate's left edge must be under the distance.
                                                    locationFits = (alt.Line.Left - distanceInchX) < anchor.Line.Right;
                                                    break;
                                                case AnchorDistanceLogic.Equal:
                                                    // Equal measures left edge to left edge. With
                                                    // distance 1.5 and anchor left 1.0, the candidate
                                                    // left must fall between 2.48 and 2.52.
                                                    locationFits = (alt.Line.Left - anchor.Line.Left <= (distanceInchX + widthSpillover)) && ((alt.Line.Left - anchor.Line.Left) >= (distanceInchX - widthSpillover));
                                                    //if its not within spillover, check if its within half an inch spillover just to make sure
                                                    if (!locationFits)
                                                    {
                                                        // Only values that parse as an int once dots, commas
                                                        // and spaces are removed get the wider ±0.05 band.
                                                        // "1.234,56" becomes 123456 and qualifies, while
                                                        // "12a" does not. Digit runs beyond the int range,
                                                        // such as "12345678901", fail to parse and keep the
                                                        // narrow band.
                                                        if (int.TryParse(alt.Value.Replace(".", "").Replace(",", "").Replace(" ", ""), out int candidateValue))
                                                        {
                                                            locationFits = (alt.Line.Left - anchor.Line.Left <= (distanceInchX + 0.05)) && ((alt.Line.Left - anchor.Line.Left) >= (distanceInchX - 0.05));
                                                        }
                                                    }
                                                    break;
                                                case AnchorDistanceLogic.LessThan:
                                                    // LessThan wants the gap to be beyond the distance.
                                                    locationFits = (alt.Line.Left - distanceInchX) > anchor.Line.Right;
                                                    break;
                                            }
                                            // The candidate must start at or right of the anchor's
                                            // right edge, with no tolerance, unlike the 0.005
                                            // allowed for N.
                                            if (locationFits && alt.Line.Left >= anchor.Line.Right)
                                            {
                                                if (!countedAnchors.Contains(anchor.Anchor))
                                                {

                                                    countedAnchors.Add(anchor.Anchor);
                                                    if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (W)");
                                                    }
                                                    else
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (W)");
                                                    }
                                                    alt.Confidence += anchor.Anchor.Weight;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.NW:
                                    {
                                        // NW needs the candidate wholly right of and below the
                                        // anchor, with no tolerance on either axis.
                                        if (alt.Line.Left >= anchor.Line.Right && alt.Line.Top >= anchor.Line.Bottom)
                                        {
                                            switch (logic)
                                            {
                                                case AnchorDistanceLogic.Soft:
                                                case AnchorDistanceLogic.Or:
                                                case AnchorDistanceLogic.GreaterThan:
                                                    // Both gaps, horizontal and vertical, must be under
                                                    // their distances.
                                                    locationFits = (alt.Line.Left - distanceInchX) < anchor.Line.Right;
                                                    locationFits &= (alt.Line.Top - distanceInchY) < anchor.Line.Bottom;
                                                    break;
                                                case AnchorDistanceLogic.Equal:
                                                    // The horizontal test is the same as for W,
                                                    // including the wider band for numeric values.
                                                    locationFits = (alt.Line.Left - anchor.Line.Left <= (distanceInchX + widthSpillover)) && ((alt.Line.Left - anchor.Line.Left) >= (distanceInchX - widthSpillover));
                                                    //if its not within spillover, check if its within half an inch spillover just to make sure
                                                    if (!locationFits)
                                                    {
                                                        if (int.TryParse(alt.Value.Replace(".", "").Replace(",", "").Replace(" ", ""), out int candidateValue))
                                                        {
                                                            locationFits = (alt.Line.Left - anchor.Line.Left <= (distanceInchX + 0.05)) && ((alt.Line.Left - anchor.Line.Left) >= (distanceInchX - 0.05));
                                                        }
                                                    }
                                                    // The top-to-top offset must also fall within the
                                                    // distance ±0.003, so a horizontal match alone does
                                                    // not fit.
                                                    locationFits &= ((alt.Line.Top - anchor.Line.Top) <= (distanceInchY + heightSpillover)) && ((alt.Line.Top - anchor.Line.Top) >= (distanceInchY - heightSpillover));
                                                    break;
                                                case AnchorDistanceLogic.LessThan:
                                                    // Both gaps must exceed their distances.
                                                    locationFits = (alt.Line.Left - distanceInchX) > anchor.Line.Right;
                                                    locationFits &= (alt.Line.Top - distanceInchY) > anchor.Line.Bottom;
                                                    break;
                                            }
                                            if (locationFits)
                                            {
                                                // Even after the logic passes, the candidate must
                                                // stay within the given distance on both axes to
                                                // count, except with LessThan, which wants it beyond.
                                                if (logic == AnchorDistanceLogic.LessThan || (((alt.Line.Top - distanceInchY) < anchor.Line.Bottom) && (alt.Line.Left - distanceInchX) < anchor.Line.Right))
                                                {
                                                    if (!countedAnchors.Contains(anchor.Anchor))
                                                    {

                                                        countedAnchors.Add(anchor.Anchor);
                                                        if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                        {
                                                            matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (NW)");
                                                        }
                                                        else
                                                        {
                                                            matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (NW)");
                                                        }
                                                        alt.Confidence += anchor.Anchor.Weight;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.NE:
                                    {
                                        // NE needs the candidate wholly left of and below the
                                        // anchor; no distance logic applies.
                                        if (alt.Line.Right <= anchor.Line.Left && alt.Line.Top >= anchor.Line.Bottom)
                                        {
                                            // The vertical gap must be under distanceInchY, and
                                            // the gap from the candidate's right edge to the
                                            // anchor's left under distanceInchX.
                                            if ((alt.Line.Top - distanceInchY) < anchor.Line.Bottom && (alt.Line.Right + distanceInchX) > anchor.Line.Left)
                                            {
                                                if (!countedAnchors.Contains(anchor.Anchor))
                                                {

                                                    countedAnchors.Add(anchor.Anchor);
                                                    if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (NE)");
                                                    }
                                                    else
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (NE)");
                                                    }
                                                    alt.Confidence += anchor.Anchor.Weight;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.SW:
                                    {
                                        // SW needs the candidate right of the anchor and above it,
                                        // with both gaps under their distances; no distance logic
                                        // applies.
                                        if (alt.Line.Left >= anchor.Line.Right && alt.Line.Bottom <= anchor.Line.Top)
                                        {
                                            if ((alt.Line.Bottom + distanceInchY) > anchor.Line.Top && (alt.Line.Left - distanceInchX) < anchor.Line.Right)
                                            {
                                                if (!countedAnchors.Contains(anchor.Anchor))
                                                {

                                                    countedAnchors.Add(anchor.Anchor);
                                                    if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (SW)");
                                                    }
                                                    else
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (SW)");
                                                    }
                                                    alt.Confidence += anchor.Anchor.Weight;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.SE:
                                    {
                                        // SE needs the candidate left of and above the anchor, and
                                        // both gaps between facing edges must be under their
                                        // distances.
                                        if (alt.Line.Right <= anchor.Line.Left && alt.Line.Bottom <= anchor.Line.Top)
                                        {
                                            if ((alt.Line.Bottom + distanceInchY) > anchor.Line.Top && (alt.Line.Right + distanceInchX) > anchor.Line.Left)
                                            {
                                                if (!countedAnchors.Contains(anchor.Anchor))
                                                {

                                                    countedAnchors.Add(anchor.Anchor);
                                                    if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (SE)");
                                                    }
                                                    else
                                                    {
                                                        matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (SE)");
                                                    }
                                                    alt.Confidence += anchor.Anchor.Weight;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case AnchorPositions.C:
                                    {
                                        // C counts only when top, bottom and left are exactly
                                        // equal as doubles, with no tolerance; the right edge is
                                        // not compared.
                                        if (alt.Line.Top == anchor.Line.Top && alt.Line.Bottom == anchor.Line.Bottom && alt.Line.Left == anchor.Line.Left)
                                        {
                                            if (!countedAnchors.Contains(anchor.Anchor))
                                            {
                                                countedAnchors.Add(anchor.Anchor);
                                                if (anchor.Anchor.SearchPattern.Equals("§§"))
                                                {
                                                    matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + "§" + anchor.Anchor.Dictionary.Name + "§" + anchor.MatchedAnchorsString + " (C)");
                                                }
                                                else
                                                {
                                                    matchedAnchorsString.Append((matchedAnchorsString.Length > 0 ? " | " : "") + anchor.Anchor.SearchPattern + " (C)");
                                                }
                                                alt.Confidence += anchor.Anchor.Weight;
                                            }
                                        }
                                        break;
                                    }
                                // An unknown position throws and ends the whole search, not only
                                // this candidate.
                                default: throw new Exception("Unhandled anchor position: " + location.ToString());
                            }
                        }
                    }
                }
                // The string is empty when no anchor matched this candidate.
                alt.MatchedAnchorsString = matchedAnchorsString.ToString();
            }

            // A candidate is dropped when ProcessRegex on its value, with no line or region,
            // returns a non-null result for the exclude patterns. This runs after scoring, so
            // exclusion does not depend on confidence.
            alternatives.RemoveAll(p => ProcessRegex(excludePatterns, p.Value, ignoreEmptyAlternatives, null, null, false) != null);
            // Returns null rather than an empty list when nothing remains, as it does for a null
            // ocrResult.
            if (alternatives.Any())
                return alternatives;
            else return null;
        }



        /// <summary>
        /// Searches the records ocr result.
        /// </summary>
        /// <param name="ocrResult">The ocr result.</param>
        /// <param name="locator">The locator.</param>
        /// <param name="region">The region.</param>
        /// <exception cref="System.Exception">Recognition result file contains no pages</exception>
        public void SearchRecordsOcrResult(OcrResult ocrResult, ExtractionTypes.DatabaseLocator locator, Region region)
        {
            // A null result returns without calling ProcessRecords, while a result with no pages
            // throws.
            if (ocrResult == null)
            {
                return;
            }

            if (!ocrResult.Pages.Any())
            {
                throw new Exception("Recognition result file contains no pages");
            }

            // Uses the same 1-based page selection as SearchRegex.
            List<int> searchablePages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, ocrResult.Pages.Max(p => p.PageIndex) + 1, region.Step);


            Rect regionZone = new Rect(region.LocX / 100.0,
                                       region.LocY / 100.0,
                                       region.Width / 100.0,
                                       region.Height / 100.0);
            // All four region values at zero mean no zone, so every line on a searchable page is
            // taken.
            bool hasRegionZone = region.LocX != 0 || region.LocY != 0 || region.Width != 0 || region.Height != 0;
            StringBuilder sb = new StringBuilder();
            foreach (OcrPage page in ocrResult.Pages)
            {
                if (searchablePages.Contains(page.PageIndex + 1))
                {
                    foreach (OcrLine line in page.Lines)
                    {
                        // A line is taken when there is no zone, when it lacks a positive width
                        // and height (so lines without geometry are kept), or when it overlaps the
                        // zone with inclusive edges. No word-level clipping is done here.
                        if (!hasRegionZone || !(line.Width > 0 && line.Height > 0) || (line.Left + line.Width >= regionZone.X && line.Left <= regionZone.X + regionZone.Width && line.Top + line.Height >= regionZone.Y && line.Top <= regionZone.Y + regionZone.Height))
                        {
                            // Each line is followed by a space, so the joined text ends with one:
                            // "A" and "B" give "A B ".
                            sb.Append(line.Text + " ");
                        }
                    }
                }
            }
            // The joined text of all pages goes to ProcessRecords in one call, and nothing is
            // returned to the caller.
            ProcessRecords(locator, sb.ToString());
        }

        /// <summary>
        /// Searches the records text.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="locator">The locator.</param>
        public void SearchRecordsText(List<string> lines, ExtractionTypes.DatabaseLocator locator)
        {
            // Joins the lines the same way as SearchRecordsOcrResult, trailing space included, so
            // ProcessRecords gets the same shape of text from both. A null list throws when
            // enumerated.
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                sb.Append(line + " ");
            }
            ProcessRecords(locator, sb.ToString());
        }

        /// <summary>
        /// Searches the function files ocr result.
        /// </summary>
        /// <param name="ocrResult">The ocr result.</param>
        /// <param name="locator">The locator.</param>
        /// <param name="region">The region.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">Recognition result file contains no pages</exception>
        public List<IFunctionFileLocatorResult> SearchFunctionFilesOcrResult(OcrResult ocrResult, ExtractionTypes.FunctionFileLocator locator, Region region)
        {
            // A null result returns null, while a result with no pages throws.
            if (ocrResult == null)
            {
                return null;
            }

            if (!ocrResult.Pages.Any())
            {
                throw new Exception("Recognition result file contains no pages");
            }

            List<int> searchablePages = ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, ocrResult.Pages.Max(p => p.PageIndex) + 1, region.Step);

            // There is no all-zero check here as in SearchRecordsOcrResult, so the zone always
            // filters lines that have a size.
            Rect regionZone = new Rect(region.LocX / 100.0,
                                       region.LocY / 100.0,
                                       region.Width / 100.0,
                                       region.Height / 100.0);
            StringBuilder sb = new StringBuilder();
            foreach (OcrPage page in ocrResult.Pages)
            {
                if (searchablePages.Contains(page.PageIndex + 1))
                {
                    foreach (OcrLine line in page.Lines)
                    {
                        // Lines without a positive size are kept; lines with a size must overlap
                        // the zone, edges included.
                        if (!(line.Width > 0 && line.Height > 0) || (line.Left + line.Width >= regionZone.X && line.Left <= regionZone.X + regionZone.Width && line.Top + line.Height >= regionZone.Y && line.Top <= regionZone.Y + regionZone.Height))
                        {
                            // A space goes only between lines, so "A" and "B" give "A B" with no
                            // trailing space, unlike the records methods.
                            sb.Append((sb.Length == 0 ? "" : " ") + line.Text);
                        }
                    }
                }
            }
            // The locator gets itself as the first argument along with the joined text, and its
            // result list is returned unchanged.
            return locator.ProcessFunctionFiles(locator, sb.ToString());
        }

        /// <summary>
        /// Searches the function files text.
        /// </summary>
        /// <param name="lines">The lines.</param>
        /// <param name="locator">The locator.</param>
        /// <returns></returns>
        public List<IFunctionFileLocatorResult> SearchFunctionFilesText(List<string> lines, ExtractionTypes.FunctionFileLocator locator)
        {
            // Joined the same way as in the OCR variant, without any zone filtering.
            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                sb.Append((sb.Length == 0 ? "" : " ") + line);
            }
            return locator.ProcessFunctionFiles(locator, sb.ToString());
        }

        /// <summary>
        /// Searches the regex.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="patterns">The patterns.</param>
        /// <param name="ignoreEmptyAlternatives">if set to <c>true</c> [ignore empty alternatives].</param>
        /// <param name="stopOnFirst">if set to <c>true</c> [stop on first].</param>
        /// <returns></returns>
        public override List<IAlternative> SearchRegex(string text, List<IExtractionPattern> patterns, bool ignoreEmptyAlternatives, bool stopOnFirst)
        {
            List<IAlternative> alternatives = new List<IAlternative>();
            // Null or empty text returns null before any pattern runs.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // No line or region is given here, and stopOnFirst is passed on to ProcessRegex.
            List<OcrLine> foundRegex = ProcessRegex(patterns, text, ignoreEmptyAlternatives, null, null, stopOnFirst);
            if (foundRegex != null)
            {
                // FileNameFull is set to "TEXT", and Confidence to BaseWeight + 100, the same flat
                // bonus OCR candidates get when no anchor is enabled. Value is not trimmed here.
                foundRegex.ForEach(p => alternatives.Add(new Alternative()
                {
                    FileNameFull = "TEXT",
                    Value = p.Text,
                    Confidence = p.BaseWeight + 100
                }));
            }
            // Returns null instead of an empty list when nothing matched.
            if (alternatives.Count > 0)
            {
                return alternatives;
            }
            else
            {
                return null;
            }
        }
    }
}
