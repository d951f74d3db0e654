/*
 * Holds the outcome of extracting one field: a list of alternative values, each with its own
 * confidence and validation flags, plus the field definition they belong to. Value, DisplayValue
 * and ErrDescription are built by joining all alternatives, while most validation flags are read
 * from the first alternative and written to every alternative at once. Setting Value collapses the
 * list to a single alternative. The ignored flag short-circuits several validation reads, and
 * changing it raises a refresh flag that only outside code clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CECommon.Interfaces;
using CECommon.Structures;
using Newtonsoft.Json;

namespace CEActExtraction.Settings
{
    [Serializable]
    public class ExtractionResult : IExtractionResult
    {
        /// <summary>
        /// Backing store for IsValidationFieldIgnored, kept separate so the setter can tell a real
        /// change from a repeated assignment.
        /// </summary>
        private bool isValidationFieldIgnored;

        public ExtractionResult()
        {
            // An empty list is a valid state: Value joins to an empty string and the Any() checks
            // below take their no-alternative branches.
            Alternatives = new List<IAlternative>();
        }

        public bool IsExtractionError
        {
            get
            {
                // Only a required field whose joined value is blank is an error.
                return ExtractionField.IsRequired && string.IsNullOrWhiteSpace(Value);
            }
        }

        public bool IsConfidenceValid(int conf)
        {
            // True when there are no alternatives or when no alternative's confidence is below
            // conf, so a single low alternative makes it invalid.
            return !Alternatives.Any() || !Alternatives.Any(p => p.Confidence < conf);
        }

        public List<IAlternative> Alternatives { get; set; }
        public IExtractionField ExtractionField { get; set; }
        /// <summary>
        /// Derived entirely from Alternatives, so it is left out of JSON; the list itself carries
        /// the data.
        /// </summary>
        [JsonIgnore] public string Value
        {
            // Pipe-joined and trimmed, e.g. alternatives "12" and "34" give "12|34", and no
            // alternatives give "".
            get { return string.Join("|", Alternatives.Select(p => p.Value)).Trim(); }
            set
            {
                // Reuses the first alternative so its other properties survive, then drops the
                // rest; e.g. setting "X" on ["A","B"] leaves one alternative "X", and on an empty
                // list a new Alternative is created.
                var alternative = Alternatives.FirstOrDefault();
                Alternatives.Clear();
                if (alternative != null)
                {
                    alternative.Value = value;
                }
                else
                {
                    alternative = new Alternative { Value = value };
                }

                Alternatives.Add(alternative);
            }
        }

        public string DisplayValue
        {
            get
            {
                // Falls back to Value when display values are blank. Two alternatives with empty
                // DisplayValue join to "|", which is not whitespace, so the second check removes
                // the pipes before testing again.
                var retStr = string.Join("|", Alternatives.Select(p => p.DisplayValue))?.Trim();
                if (string.IsNullOrWhiteSpace(retStr)) { return Value; }
                if (string.IsNullOrWhiteSpace(retStr.Replace("|", ""))) { return Value; }

                return retStr;
            }
        }

        public static string PreventExtractionString = "<PREVENTEXTRACTION>";

        [JsonIgnore]
        public bool IsValidationValid
        {
            get
            {
                if (IsValidationFieldIgnored) { return true; }
                // Ignored fields always pass; otherwise a single alternative that fails its own
                // validity, or whose rule check is explicitly false, makes the whole result
                // invalid.
                if (Alternatives.Any(p => !p.IsValidationValid || p.IsValidationRuleValid == false))
                {
                    return false;
                }

                return true;
            }
        }

        [JsonIgnore]
        public bool IsValidationModified
        {
            get
            {
                // Reads only the first alternative, relying on the setter keeping all alternatives
                // in step; ignored or empty results report not modified.
                if (IsValidationFieldIgnored) { return false; }
                if (!Alternatives.Any()) { return false; }
                return Alternatives.First().IsValidationModified;
            }
            // Writes to every alternative so first-alternative reads stay representative; with no
            // alternatives the assignment has no effect.
            set { Alternatives.ForEach(p => p.IsValidationModified = value); }
        }

        [JsonIgnore]
        public bool IsValidationForced
        {
            get
            {
                // Unlike the modified flag, this one is not gated by the ignored flag.
                if (!Alternatives.Any()) { return false; }
                return Alternatives.First().IsValidationForced;
            }
            set { Alternatives.ForEach(p => p.IsValidationForced = value); }
        }

        [JsonIgnore]
        public bool IsValidationAlwaysValid
        {
            get
            {
                if (!Alternatives.Any()) { return false; }
                return Alternatives.First().IsValidationAlwaysValid;
            }
            set { Alternatives.ForEach(p => p.IsValidationAlwaysValid = value); }
        }

        public bool IsValidationConfirmUntrained { get; set; }

        public bool IsValidationAssignable { get; set; }

        [JsonIgnore]
        public bool IsValidationConfirmed
        {
            get
            {
                // Ignored or empty results count as confirmed, so they never hold up confirmation.
                if (IsValidationFieldIgnored) { return true; }
                if (!Alternatives.Any()) { return true; }
                return Alternatives.First().IsValidationConfirmed;
            }
            set { Alternatives.ForEach(p => p.IsValidationConfirmed = value); }
        }

        [JsonIgnore]
        public bool IsValidationConfirmedInitial
        {
            get
            {
                if (IsValidationFieldIgnored) { return true; }
                if (!Alternatives.Any()) { return true; }
                return Alternatives.First().IsValidationConfirmedInitial;
            }
            set { Alternatives.ForEach(p => p.IsValidationConfirmedInitial = value); }
        }

        [JsonIgnore]
        public bool IsValidationFieldRequired
        {
            get
            {
                if (!Alternatives.Any()) { return false; }
                return Alternatives.First().IsValidationFieldRequired;
            }
            set { Alternatives.ForEach(p => p.IsValidationFieldRequired = value); }
        }

        public bool IsValidationFieldIgnored
        {
            get { return isValidationFieldIgnored; }
            set
            {
                // Only an actual change sets the refresh flag; this class never sets it back to
                // false.
                if (isValidationFieldIgnored != value)
                {
                    isValidationFieldIgnored = value;
                    IsValidationFieldRefreshRequired = true;
                }
            }
        }

        public bool IsValidationFieldRefreshRequired { get; set; }
        public int ValidationTableIndex { get; set; }
        /// <summary>
        /// Separator includes spaces, and empty texts are still joined, so two alternatives without
        /// errors give " | " rather than "".
        /// </summary>
        public string ErrDescription { get { return string.Join(" | ", Alternatives.Select(p => p.ErrDescription)); } }
        public TrainingStates TrainingState { get; set; }
        public int ValidationMinConfidenceUpper { get; set; }
        public int ValidationMinConfidenceLower { get; set; }
    }
}
