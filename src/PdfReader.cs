using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;

using Path = System.IO.Path;


namespace CEActExtraction
{
    public class PdfReader : BaseTextReader
    {
        /// <summary>
        ///This is an approach to determining whether PDF DOCUMENT contains both text and image?
        ///Once we identify that PDF DOCUMENT contains only images then activate OCR, otherwise continue normal process.
        ///The pdf doc passed is not included in this check, as it needs to remain open for further processing.
        /// </summary>
        /// <returns>True  = Pdf has both image and text
        ///          False = Pdf has only image or only text.</returns>
        public bool IsPdfImageAndText(Aspose.Pdf.Document doc)
        {
            foreach (Aspose.Pdf.Page page in doc.Pages)
            {
                Aspose.Pdf.Text.TextAbsorber textAbsorber = new Aspose.Pdf.Text.TextAbsorber(new Aspose.Pdf.Text.TextExtractionOptions(Aspose.Pdf.Text.TextExtractionOptions.TextFormattingMode.MemorySaving));
                page.Accept(textAbsorber);
                if (!string.IsNullOrEmpty(textAbsorber.Text))
                {
                    // Each checked page is disposed; the document itself stays open for the
                    // caller.
                    page.Dispose();
                    return true;
                }
                else
                {
                    page.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// Detecting if a PDF has both text and iumages (indicating it should be recognised)
        /// </summary>
        /// <param name="sPdf"></param>
        /// <returns></returns>
        public bool IsPdfImageAndText(string sPdf)
        {
            // Only files with a .pdf extension, in any case, are opened; others return false.
            if (System.IO.Path.GetExtension(sPdf.ToLower()).Equals(".pdf"))
            {
                using (Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document(sPdf))
                {
                    return IsPdfImageAndText(pdfDocument);
                }
            }
            return false;
        }





        /// <summary>
        /// Has to be implemented due to the abstract keyword. Will throw an Exception if its used.
        /// </summary>
        /// <param name="fileName">Filename with full path.</param>
        /// <param name="patterns">The extraction patterns</param>
        /// <param name="region">The region</param>
        /// <param name="ignoreEmptyAlternatives">if set to <c>true</c> ignore empty alternatives.</param>
        /// <param name="stopOnFirst">if set to <c>true</c> [stop on first]</param>
        /// <returns></returns>
        public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
        {
            throw new Exception("Should not be used");
        }

        public OcrResult ExtractWords(string fileName, bool adjustZones)
        {
            OcrResult ocrResult = new OcrResult();
            ocrResult.MediaFileName = fileName;
            CEActRecognition.PdfReader pdfReader = new CEActRecognition.PdfReader();
            using (Aspose.Pdf.Document doc = new Aspose.Pdf.Document(fileName))
            {
                Aspose.Pdf.Document newDoc = new Aspose.Pdf.Document();
                int pageindex = 0;

                // Larger files are split into five-page documents before text extraction to keep
                // each pass short.
                if (doc.Pages.Count > 5)  //reading pdf page from range when page > 5. To avoid timeout exception.
                {

                    for (int i = 1; i <= doc.Pages.Count; i++)
                    {
                        using (Aspose.Pdf.Page page = doc.Pages[i])
                        {
                            newDoc.Pages.Add(page);

                            // After every fifth page the batch is saved to memory, reloaded and
                            // read, then a new batch is started.
                            if (i % 5 == 0)  //Reading 5 pages at a time here.
                            {
                                using (var ms = new System.IO.MemoryStream())
                                {
                                    newDoc.Save(ms);
                                    newDoc.Dispose();

                                    using (Aspose.Pdf.Document newdocwithselectedpages = new Aspose.Pdf.Document(ms))
                                    {
                                        // The offset passed is the batch start minus one; for
                                        // pages 6 to 10 it is 10 - 5 - 1 = 4.
                                        pdfReader.GetTextFromPdfDoc(newdocwithselectedpages, ocrResult, i - 5 - 1, adjustZones);
                                    }
                                }

                                // Records where the last full batch ended, so the leftover pages
                                // get the right offset.
                                pageindex = i;
                                newDoc = new Aspose.Pdf.Document();
                            }
                        }
                    }

                    // Pages left after the last full batch are read from the in-memory document
                    // without saving.
                    if (newDoc.Pages.Count > 0)
                    {
                        pdfReader.GetTextFromPdfDoc(newDoc, ocrResult, pageindex - 1, adjustZones);
                    }
                }
                else
                {
                    // Small files are read in one pass with an offset of -1.
                    pdfReader.GetTextFromPdfDoc(doc, ocrResult, -1, adjustZones);
                }
                newDoc.Dispose();
            }

            return ocrResult;
        }
    }
}
