/*
 * Describes rectangular search zones as percentages of the page and round-trips them through XML.
 * Region adds the searchable page range, a step and a row limit to the rectangle, and checks that
 * the rectangle stays inside the page; RegionF holds only the rectangle. Each class writes its own
 * named element with SaveToXml. LoadFromXml fills the existing instance from that child element
 * and returns the same instance, so calls can chain.
 */
using System.Xml;
using CECommon.Interfaces;

namespace CECommon.Structures
{
    /// <summary>Search zone in percent of the page plus the pages to search; new Region() is the whole page.</summary>
    [Serializable]
    public class Region
    {
        public double LocX { get; set; }
        public double LocY { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public string SearchablePages { get; set; } = "1-N";
        public int Step { get; set; } = 1;
        public int XlsMaxRowCount { get; set; }

        /// <summary>
        /// Writes every property, Step and XlsMaxRowCount included, as a setting under a Region
        /// element, using the names LoadFromXml reads back.
        /// </summary>
        public XmlElement SaveToXml(XmlDocument xml)
        {
            var root = xml.CreateElement("Region");
            root.AppendSetting("LocX", LocX);
            root.AppendSetting("LocY", LocY);
            root.AppendSetting("Width", Width);
            root.AppendSetting("Height", Height);
            root.AppendSetting("SearchablePages", SearchablePages);
            root.AppendSetting("Step", Step);
            root.AppendSetting("XlsMaxRowCount", XlsMaxRowCount);
            return root;
        }

        /// <summary>Fills this instance from the node's Region child; without one the region stays as it is.</summary>
        public Region LoadFromXml(XmlNode node, bool optional)
        {
            var xn = node.SelectSingleNode("Region");
            if (xn == null) return this;
            LocX = xn.LoadDouble("LocX", optional);
            LocY = xn.LoadDouble("LocY", optional);
            Width = xn.LoadDouble("Width", optional);
            Height = xn.LoadDouble("Height", optional);
            SearchablePages = xn.LoadString("SearchablePages", optional);
            // An empty page string is replaced by the same default the property starts with.
            if (SearchablePages.Length == 0) SearchablePages = "1-N";
            Step = xn.LoadInteger("Step", optional);
            XlsMaxRowCount = xn.LoadInteger("XlsMaxRowCount", optional);
            return this;
        }

        public List<ValidateResult> Validate()
        {
            var result = new List<ValidateResult>();
            // For example, LocX 30 with Width 80 reaches 110 and fails, while LocX 0 with Width
            // 100 reaches exactly 100 and passes. A zero Width or Height also fails.
            if (LocX < 0 || LocY < 0 || Width <= 0 || Height <= 0 || LocX + Width > 100 || LocY + Height > 100)
                result.Add(new ValidateResult("Region must lie within the page (0-100%) and have a size"));
            return result;
        }
    }

    /// <summary>Zone rectangle of a zone-template field.</summary>
    [Serializable]
    public class RegionF
    {
        /// <summary>
        /// Unlike Region, all four values default to 0, so a new RegionF has no area until it is
        /// set or loaded.
        /// </summary>
        public double LocX { get; set; }
        public double LocY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public XmlElement SaveToXml(XmlDocument xml)
        {
            var root = xml.CreateElement("RegionF");
            root.AppendSetting("LocX", LocX);
            root.AppendSetting("LocY", LocY);
            root.AppendSetting("Width", Width);
            root.AppendSetting("Height", Height);
            return root;
        }

        public RegionF LoadFromXml(XmlNode node, bool optional)
        {
            var xn = node.SelectSingleNode("RegionF");
            if (xn == null) return this;
            LocX = xn.LoadDouble("LocX", optional);
            LocY = xn.LoadDouble("LocY", optional);
            Width = xn.LoadDouble("Width", optional);
            Height = xn.LoadDouble("Height", optional);
            return this;
        }
    }
}
