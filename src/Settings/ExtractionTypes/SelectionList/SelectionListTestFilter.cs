using CEActExtraction.Settings.ExtractionTypes.SelectionList;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CEActExtraction.Settings.ExtractionTypes.SelectionList
{
    // Scopes the run to goldens whose expected processkey matches a regex.
    public sealed class SelectionListTestFilter
    {
        private readonly SelectionListGoldenSet _goldenSet;
        private readonly Regex _regex;

        public SelectionListTestFilter(SelectionListGoldenSet goldenSet, string pattern)
        {
            // A blank or whitespace pattern leaves the filter disabled, and no golden set is
            // required in that case.
            if (string.IsNullOrWhiteSpace(pattern)) { return; }

            if (goldenSet == null) throw new InvalidDataException("Select a Golden set CSV before using the Golden set type regex.");

            _goldenSet = goldenSet;

            try
            {
                // The 250 ms match timeout bounds each IsMatch call, so a pathological pattern
                // fails fast instead of stalling the run.
                _regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
            }
            catch (ArgumentException ex) { throw new InvalidDataException("Invalid Golden set type regex: " + ex.Message, ex); }
        }

        public bool IsEnabled => _regex != null;

        // True when the filter is off or the file's golden expected processkey matches the pattern. Keyed by
        // filename; anything the run cannot be checked against (unmapped, ignored) is filtered out.
        public bool Includes(string fileName, string relativePath = null)
        {
            // A disabled filter has no golden set or regex, so it must return before either is
            // touched.
            if (!IsEnabled) return true;

            var gold = _goldenSet.Find(fileName, relativePath);
            // Unmapped, ignored or keyless goldens are excluded rather than matched against an
            // empty key.
            if (gold == null || gold.Ignore || string.IsNullOrWhiteSpace(gold.ExpectedProcessKey)) return false;

            try
            {
                return _regex.IsMatch(gold.ExpectedProcessKey);
            }
            catch (RegexMatchTimeoutException ex)
            {
                // The timeout is rethrown as InvalidDataException, so callers see one exception
                // type for bad patterns.
                throw new InvalidDataException("Golden set type regex took too long. Simplify the expression before testing.", ex);
            }
        }
    }
}
