using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace CEActExtraction.Settings.ExtractionTypes
{
    [Serializable]
    public class ClassLocator : FormatLocator, IClassLocator
    {
        public override LocatorTypes LocatorType => LocatorTypes.Classification;

        /// <summary>
        /// Constructor
        /// </summary>
        public ClassLocator()
        {
            Results = new List<IClassLocatorResult>();

            // These are currently hard-coded
            Fields = new List<ILocatorField> {
                new ClassLocatorField { Id = new Guid("936FA57E-2DEC-4E16-81A3-89FB40C71BC0"), Name = "Type" },
                new ClassLocatorField { Id = new Guid("85A177F8-B14E-4133-AAC9-3F67FDA4CF62"), Name = "Confidence" },
            };
        }

        /// <summary>
        /// File name of the ANN model used for classification
        /// </summary>
        public string ModelFileName { get; set; }

        public string ModelTrainingFolder { get; set; }
        public List<ILocatorField> Fields { get; set; }
        public List<IClassLocatorResult> Results { get; set; }

        /// <summary>
        /// Classification is no longer supported by this locator
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown</exception>
        public override List<CECommon.Interfaces.IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
		{
			// Execution always throws; the type remains only so saved configurations still load
			// and save.
			throw new NotSupportedException("ABBYY classification has been removed. Configure a new ONNX classifier locator.");
		}

        /// <summary>
        /// Saves the object to an XML fragment
        /// </summary>
        /// <param name="xml">The active XML document the new element will return to</param>
        /// <returns></returns>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Model settings are appended after the base elements inside the same type-named
            // element.
            XmlElement result = base.SaveToXml(xml);
            XmlElement element = xml.CreateElement("ModelFileName");
            element.InnerText = ModelFileName;
            result.AppendChild(element);
            element = xml.CreateElement("ModelTrainingFolder");
            element.InnerText = ModelTrainingFolder;
            result.AppendChild(element);

            return result;
        }

        /// <summary>
        /// Loads the object from an XML fragment
        /// </summary>
        /// <param name="xnMain">The XML fragment containing our settings to load</param>
        /// <returns>The object with requested settings populated</returns>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            // The base loader runs first and fills all shared settings before the model settings.
            base.LoadFromXml(xnMain, optional);
            ModelFileName = SettingsLoader.LoadString(xnMain, "ModelFileName", optional);
            ModelTrainingFolder = SettingsLoader.LoadString(xnMain, "ModelTrainingFolder", optional);

            return this;
        }

        /// <summary>
        /// Validates the object has no errors that would cause it to crash
        /// </summary>
        /// <returns>List of failures</returns>
        public override List<ValidateResult> Validate()
        {
            List<ValidateResult> result = base.Validate();

            // The retirement message is added unconditionally, so this locator never validates
            // without an error.
            result.Add(new ValidateResult("ABBYY classification has been removed. Configure a new ONNX classifier locator."));

            return result;
        }
    }

    [Serializable]
    public class ClassLocatorResult : IClassLocatorResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ClassLocatorResult() { }

        public string Type { get; set; }
        public int Confidence { get; set; }
        public string FileNameFull { get; set; }
        /// <summary>
        /// Derived from FileNameFull on every read; a null full name gives null.
        /// </summary>
        public string FileName { get => Path.GetFileName(FileNameFull); }
        public WorkflowDocument Document { get; set; }
    }
}
