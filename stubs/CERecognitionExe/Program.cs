// Stand-in for the product's recognition child program, which cannot be had here. ProcessInitializer
// starts it as "CERecognitionExe.exe <file> <profile xml> <processId> <action>": it reads the profile
// the parent serialised, runs CEActRecognition.Recognizer on the file and prints progress, then
// "RESULT:" with the values split by '|': the text of each page for OCR, the codes for barcodes.
using System.Xml.Serialization;
using CEActRecognition;
using CEActRecognition.Settings;
using CECommon.Structures;

var action = (Actions)int.Parse(args[3]);
var recognizer = new Recognizer(new ProgressMessage.ConsoleProgress<ProgressMessage>(m => Console.WriteLine(m.Message)), int.Parse(args[2]), CancellationToken.None);
object settings;
using (var profile = File.OpenRead(args[1]))
    settings = new XmlSerializer(action == Actions.Ocr ? typeof(OcrSettings) : typeof(BarcodeSettings)).Deserialize(profile);
var values = action == Actions.Ocr
    ? recognizer.PerformOcr(args[0], (OcrSettings)settings, null, null, null, false)[0].Pages.Select(p => string.Join(" ", p.Lines.Select(l => l.Text)))
    : recognizer.PerformBarcode(args[0], (BarcodeSettings)settings, null, null, null)[0].Lines.Select(l => l.Text);
Console.WriteLine("RESULT:" + string.Join("|", values));
