/*
 * Matches a workflow document by where it came from: IsMatch compares the document's origin type
 * with the configured one. That setting is saved and loaded as a single integer XML child.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;

namespace CEActExtraction.Settings.Patterns.PatternTypes
{
    [Serializable]
    public class PatternTypeOrigin : PatternTypeSimple
    {

        /// <summary>
        /// Expects info to be a WorkflowDocument; any other origin value gives false.
        /// </summary>
        public override bool IsMatch(IImportInfo info, bool bReturn, string patternTypeString, MatchObjectTypes matchObjectType,
            MatchComparators matchComparator, string matchObject, Dictionary dict, IProgress<ProgressMessage> progress, 
            CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false)
        {
            return (info as CECommon.Structures.WorkflowDocument).OriginType == this.OriginType;
        }

        public OriginTypes OriginType { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xePatternType = base.SaveToXml(xml);

            XmlElement xmlChild = xml.CreateElement("OriginType");
            xmlChild.InnerText = ((int)this.OriginType).ToString();
            xePatternType.AppendChild(xmlChild);

            return xePatternType;
        }

        public override PatternTypeSimple LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            // The cast accepts any stored integer without checking it against OriginTypes.
            this.OriginType = (OriginTypes)SettingsLoader.LoadInteger(xnMain, "OriginType", optional);
            return this;
        }
    }
}
