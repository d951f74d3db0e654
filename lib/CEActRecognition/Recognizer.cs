using CEActImageCleanup.Settings;
using CEActRecognition.Settings;
using CECommon.Interfaces;
using CECommon.Structures;

namespace CEActRecognition
{
    /// <summary>Numbers handed to the recognition child process.</summary>
    public enum Actions { Ocr, Barcode }

    /// <summary>OCR, barcode and zone recognition. The engines are not joined yet (see README).</summary>
    public class Recognizer
    {
        public Recognizer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) { }

        public List<OcrResult> PerformOcr(string file, OcrSettings settings, object arg3, IDocumentProcess docProcess, WorkflowDocument doc, bool arg6) =>
            throw new NotImplementedException("OCR is not joined yet");

        public List<OcrResult> PerformBarcode(string file, BarcodeSettings settings, object arg3, IDocumentProcess docProcess, WorkflowDocument doc) =>
            throw new NotImplementedException("Barcode recognition is not joined yet");

        public void PerformZoneRecog(List<WorkflowDocument> docs, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, IDocumentProcess docProcess, CleanupAdvancedSettings cleanup, Region region, ValidationExportQualities quality) =>
            throw new NotImplementedException("Zone recognition is not joined yet");
    }
}
