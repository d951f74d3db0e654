using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CECommon.Settings;

namespace CEActExtraction.Settings
{
    /// <summary>
    /// Zone locator group field. Derived from the zone locator item class.
    /// Zone locator item expresses the field, which is being searched within main zone in the matching. 
    /// Group field expresses several items, so that the output is concatenated or the system selects the best one of the items.
    /// </summary>
    /// <since>4.7.1</since>
    [Serializable]
    public class ZoneLocatorGroupField : ZoneLocatorItem, IZoneLocatorGroupField
    {
        /// <summary>
        /// Zone locator field constructor
        /// </summary>
        /// <since>4.7.1</since>
        public ZoneLocatorGroupField()
        {
            // Comma is the default separator for concatenation.
            this.Type = ZoneLocatorFieldTypes.Group;
            this.ConcatSeparator = ",";
            this.FieldIds = new List<Guid>();
        }

        /// <summary>
        /// Concatenation separator
        /// </summary>
        /// <remarks>
        /// When exporting in concat mode, items are joined using the separator
        /// </remarks>
        /// <since>4.7.1</since>
        public string ConcatSeparator { get; set; }
        /// <summary>
        /// Field Identifiers of the items belonging to the item
        /// </summary>
        /// <since>4.7.1</since>
        public List<Guid> FieldIds { get; set; }
        /// <summary>
        /// Save locator field contents to xml
        /// </summary>
        /// <since>4.7.1</since>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xn;

            XmlElement xnField = base.SaveToXml(xml);

            xn = xml.CreateElement("ConcatSeparator");
            xn.InnerText = ConcatSeparator;
            xnField.AppendChild(xn);
            xn = xml.CreateElement("FieldIds");
            // Identifiers are joined with "; "; loading splits on ';' and the leading space is
            // accepted by the Guid parser.
            xn.InnerText = string.Join("; ", this.FieldIds);
            xnField.AppendChild(xn);

            return xnField;
        }
        /// <summary>
        /// Load locator field contents from xml
        /// </summary>
        /// <since>4.7.1</since>
        public override IZoneLocatorItem LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            ConcatSeparator = SettingsLoader.LoadString(xnMain, "ConcatSeparator", optional);
            // Splitting drops empty pieces, so an empty element gives an empty list; any piece
            // that is not a Guid throws FormatException.
            this.FieldIds = SettingsLoader.LoadString(xnMain, "FieldIds", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => new Guid(p)).ToList();
            return this;
        }
        /// <summary>
        /// Validate zone locator group field
        /// </summary>
        /// <since>4.7.1</since>
        public override List<ValidateResult> Validate(List<Guid> ParentIds)
        {
            List<ValidateResult> res = new List<ValidateResult>();
            // An empty group is reported as information only.
            if (!this.FieldIds.Any())
            {
                res.Add(new ValidateResult("Locator group field '" + Name + "' has no fields", ValidateResult.Weights.Information));
            }

            return res;
        }
        /// <summary>
        /// Stores items in collections before copy-pasting
        /// </summary>
        /// <since>5.1.5</since>
        public override void StoreItems()
        {
            //nothing to copytere
        }
        /// <summary>
        /// Updated from items stored to collections. 
        /// Updates profile item to proper global collection based on the logic used in copy-paste
        /// </summary>
        /// <param name="logic">Logic used in copy-paste</param>
        /// <since>5.1.5</since>
        public override void UpdateFromStored(RulePasteLogic logic)
        {
            //nothing to copytere
        }

        /// <summary>
        /// Types for zone locator group field
        /// </summary>
        /// <since>4.7.1</since>
        public enum ZoneLocatorGroupTypes
        {
            /// <summary>
            /// Select best of fields
            /// </summary>
            BestOf = 0,
            /// <summary>
            /// Concat fields together
            /// </summary>
            Concat = 1
        }

    }
}
