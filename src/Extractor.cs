/*
 * Fills extraction results for a document process from its configured extraction fields: batch
 * fields go into the process-level results, and document fields go into each export document's
 * results. Execute drives a full run: it copies document fields into matching assignable document
 * types, fires the script's batch-loaded hook, extracts batch fields and resets each document's
 * field results. It then runs zone fields over all documents together, extracts the remaining
 * document fields one document at a time and fires the batch-closed hook. Locator output becomes
 * alternatives through the Generate methods, most of which funnel into GenerateFieldAlternatives
 * for the distinct, index, limit and merge rules. A zone or media-based locator whose type is in
 * processedLocatorTypes runs only once per extraction call, and later fields that share it read
 * the results it left behind.
 */
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings;
using CEActExtraction.Settings.ExtractionTypes;
using System.IO;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CEActExtraction
{
    /// <summary>
    /// Holds one run's progress sink, process id and cancellation token, all fixed at construction.
    /// The script helper in script is replaced each time InitializeScript runs, so one instance
    /// carries state between calls to its public methods.
    /// </summary>
    public class Extractor : CECommon.Interfaces.IActivity
    {

        /// <summary>
        /// Receives every status line; each locator Execute call also gets it so the locator can
        /// report its own progress.
        /// </summary>
        private IProgress<ProgressMessage> progress;
        /// <summary>
        /// Passed unchanged to every locator Execute call; this class itself does not check it
        /// between documents or fields.
        /// </summary>
        private CancellationToken ct;
        /// <summary>
        /// Stamped on progress messages and passed to every locator run.
        /// </summary>
        private int processId;

        /// <summary>
        /// Null until InitializeScript runs. Execute always initializes it first;
        /// ExtractFieldsDocument and ExtractFieldsBatch check for null before calling hooks, so
        /// they also work on a fresh instance, for example through ExecuteClassExtraction.
        /// </summary>
        private ScriptEventHelper script;


        /// <summary>
        /// Locator types whose single run can serve several fields. A locator of one of these types
        /// is recorded after it has run in ExtractZoneFieldsDocuments, or for a Media or
        /// FileNameAndMedia target in the document and batch methods. Later fields in the same call
        /// skip it and read the results left on the locator or its fields. Locators of other types
        /// run again for each field that shares them.
        /// </summary>
        private List<LocatorTypes> processedLocatorTypes = new List<LocatorTypes>() { LocatorTypes.OcrField,
                                                                                       LocatorTypes.Table,
                                                                                       LocatorTypes.Zone,
                                                                                       LocatorTypes.Trainable,
                                                                                       LocatorTypes.Invoice,
                                                                                       LocatorTypes.FunctionFile,
                                                                                       LocatorTypes.Classification,
                                                                                       LocatorTypes.OnnxClassifier,
                                                                                       LocatorTypes.SelectionListModel,
                                                                                       LocatorTypes.SelectionList,
                                                                                       LocatorTypes.Nlp};

        /// <summary>
        /// Only stores its arguments; the script helper is set up later by InitializeScript.
        /// </summary>
        public Extractor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
          
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }


        /// <summary>
        /// When true, InitializeScript still creates a ScriptEventHelper but does not call
        /// Initialize on it; Execute still calls the hooks on that helper.
        /// </summary>
        public bool IgnoreScripts { get; set; }

        /// <summary>
        /// Creates a new helper on every call and discards any earlier one. scriptName, docProcess
        /// and projectId are used only by Initialize, so they have no effect when IgnoreScripts is
        /// set.
        /// </summary>
        public void InitializeScript(string scriptName, IDocumentProcess docProcess, Guid projectId)
        {
            
            script = new ScriptEventHelper();
            if (!IgnoreScripts)
             {
               script.Initialize(scriptName, progress, processId, docProcess, projectId);
            }
           
        }


        /// <summary>
        /// Full extraction run. The steps must stay in this order: the document-field passes rely
        /// on the empty results created by the reset loop, and each hook sees the state left by the
        /// step before it. Per-document failures are absorbed only under IgnoreErrorDocuments;
        /// every other failure surfaces as an exception.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, CECommon.Settings.SettingsProfile baseSettings, IFieldPopulator pop)
        {
          
            // baseSettings must be an ExtractionSettings. Otherwise the as-cast gives null, and
            // reading ProjectId on the next line throws a NullReferenceException.
            var settings = baseSettings as ExtractionSettings;

            // Uses the settings profile name as the script name.
            InitializeScript(baseSettings.Name, docProcess, settings.ProjectId);

            // Runs before any hook or extraction, so the assignable document types already carry
            // every document field when scripts and later steps look at them.
            PopulateAssignableDocTypes(docProcess, settings);

            script.ProcessBatchLoaded(docProcess);

            // Batch fields are extracted before any document field, and before the per-document
            // results are reset below.
            ExtractFieldsBatch(docProcess, settings, pop);


            // First pass over the documents: prepares fresh results and fires the before-extract
            // hook for each one, before any document field is extracted. SelectedDocument points
            // at the document during the hook and is cleared afterwards.
            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                docProcess.SelectedDocument = doc;

                // This check is outside any try block, so a multi-media document aborts the whole
                // run even when IgnoreErrorDocuments is set.
                if(doc.Media.Count > 1) {
                    throw new Exception("Extraction is not supported for documents with multiple media. Please merge media first.");
                }

                if (doc.ExtractionResults==null)
                {
                    doc.ExtractionResults = new ExtractionResults();
                }
                
                var results = doc.ExtractionResults.Results;

                //clear all doc results
                foreach (var fld in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.DocField))
                {
                    // Each document field name gets one new empty result here. Any result with the
                    // same name, ignoring case, is dropped first, so values from an earlier run do
                    // not survive. ExtractZoneFieldsDocuments and ExtractFieldsDocument look these
                    // results up with First, which throws if one is missing.
                    results.RemoveAll(p => p.ExtractionField.Name.Equals(fld.Name, StringComparison.InvariantCultureIgnoreCase));
                    results.Add(new ExtractionResult() { ExtractionField = fld});
                }

                // Scripts see the reset, empty results. A value a script sets here is kept by
                // FixedValue fields, which only fill a blank result.
                script.ProcessDocument_BeforeExtract(doc);
                
                docProcess.SelectedDocument = null;
           }

            // Zone fields run here for all documents at once, between the reset pass and the
            // per-document pass; ExtractFieldsDocument leaves out fields with zone locators.
            ExtractZoneFieldsDocuments(docProcess, settings, pop);


            // One-based position for the progress text; for example, the second of five documents
            // reports "(2 of 5)".
            int index = 1;
            int count = docProcess.CurrentExportDocuments.Count;

            foreach (var doc in docProcess.CurrentExportDocuments)
            {
                docProcess.SelectedDocument = doc;

                progress.Report(new ProgressMessage("-- Extracting document (" + index + " of " + count + ") : "  + Path.GetFileName(doc.Media.FirstOrDefault().FileName)  , processId, ProgressTypes.Normal));


                // A failure in one document's extraction is absorbed only when the workflow sets
                // IgnoreErrorDocuments and AllExportDocuments holds some other document. The
                // document is then marked error with the exception message as its note, a warning
                // is reported and the loop moves on. A batch whose only document fails therefore
                // still ends the run, and the bare throw keeps the original stack trace.
                try
                {
                    ExtractFieldsDocument(docProcess, doc, settings, pop);
                }
                catch(Exception ex)
                {
                  if(docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                  {
                    bool hasMoreFilesThanThisFile = docProcess.AllExportDocuments.Any(p => p != doc);

                     if (hasMoreFilesThanThisFile)
                     {
                        doc.DocumentState.State = DocumentState.DocumentStates.error;
                        doc.DocumentState.Note = ex.Message;
                  
                        progress.Report(new ProgressMessage("Error processing file: "+ doc.Media[0].FileName +". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Warning));

                     }
                     else {
                        throw;
                     }
                  }
                  else {
                    throw;
                  }            
                }
                        
                // Reached both after success and after an absorbed error, so no document stays
                // selected.
                docProcess.SelectedDocument = null;

                ///clear executed locators to free up memory
                if (settings.IsRetainExecutedLocators == false)
                {
                    // Cleared only after this document's fields are done, because
                    // ExtractFieldsDocument adds to and checks this list while it runs.
                    doc.ExecutedLocators.Clear();
                }

                index++;
            }

            // Fires after every document has been processed, including those marked error above.
            script.ProcessBatchClosed(docProcess);

            if(settings.IsRetainExecutedLocators == false)
            {
                // Second sweep over documents at every level plus those in
                // AllExportDocumentsError, which reaches documents the per-document loop did not
                // clear.
                foreach (var doc in docProcess.AllDocumentsAllLevels.Union(docProcess.AllExportDocumentsError))
                {
                  doc.ExecutedLocators.Clear();
                }
            }     

            // Every completed path returns true; problems are reported by throwing.
            return true;
        }




        /// <summary>
        /// Extracts document fields for a single document outside Execute: it resets that
        /// document's field results and runs ExtractFieldsDocument with the same error handling as
        /// Execute. It does not call InitializeScript, extract batch or zone fields, or fire the
        /// batch hooks. iDocIndex is used only in the progress text.
        /// </summary>
        public bool ExecuteClassExtraction(WorkflowDocument doc, IDocumentProcess docProcess, CECommon.Settings.SettingsProfile baseSettings, IFieldPopulator pop, int iDocIndex) {
            var settings = baseSettings as ExtractionSettings;
                
            docProcess.SelectedDocument = doc;
            // Thrown before the try block, so IgnoreErrorDocuments never absorbs it.
            if(doc.Media.Count > 1) {
              throw new Exception("Extraction is not supported for documents with multiple media. Please merge media first.");
            }
            if (doc.ExtractionResults==null)
            {
                doc.ExtractionResults = new ExtractionResults();
            }
            
            var results = doc.ExtractionResults.Results;

            //clear all doc results
            foreach (var fld in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.DocField))
            {
                results.RemoveAll(p => p.ExtractionField.Name.Equals(fld.Name, StringComparison.InvariantCultureIgnoreCase));
                results.Add(new ExtractionResult() { ExtractionField = fld});
            }

            docProcess.SelectedDocument = null;
            // The total is read while no document is selected, and doc is selected again before
            // the progress message and the extraction.
            int count = docProcess.CurrentExportDocuments.Count;  
            docProcess.SelectedDocument = doc;

            progress.Report(new ProgressMessage("-- Extracting document (" + iDocIndex + " of " + count + ") : "  + Path.GetFileName(doc.Media.FirstOrDefault().FileName)  , processId, ProgressTypes.Normal));

            // Same handling as in Execute: the failure is absorbed only under IgnoreErrorDocuments
            // when AllExportDocuments holds another document; otherwise it is rethrown.
            try
            {
              ExtractFieldsDocument(docProcess, doc, settings, pop);
            }
            catch(Exception ex)
            {
              if(docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
              {
                bool hasMoreFilesThanThisFile = docProcess.AllExportDocuments.Any(p => p != doc);

                 if (hasMoreFilesThanThisFile)
                 {
                    doc.DocumentState.State = DocumentState.DocumentStates.error;
                    doc.DocumentState.Note = ex.Message;

                    progress.Report(new ProgressMessage("Error processing file: "+ doc.Media[0].FileName +". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Warning));

                 }
                 else {
                    throw;
                 }
              }
              else {
                throw;
              }        
            } 

            docProcess.SelectedDocument = null;  

            // Also returns true when the document was marked error and its exception absorbed.
            return true;
        }



        /// <summary>
        /// For each assigned document type, finds the first assignable type with the same Id or the
        /// same name ignoring case. It then adds every document field whose name, ignoring case,
        /// that type does not already carry. Assigned types without a match are left alone, and
        /// repeated calls add nothing new because of the name check.
        /// </summary>
        private void PopulateAssignableDocTypes(IDocumentProcess docProcess, ExtractionSettings settings) {

            foreach (var docType in docProcess.CurrentAssignedDocumentTypes)
            {
                //find equal document types by name  
                var matchingDocType =  docProcess.AssignableDocumentTypes.FirstOrDefault(p => p.Id.Equals(docType.Id) || p.Name.Equals(docType.Name, StringComparison.InvariantCultureIgnoreCase) );

                if(matchingDocType != null) {

                    //copy the fields that do not exist from the assigned document types
                    foreach (var fld in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.DocField))
                    {
                        if(!matchingDocType.AssignedFields.Any(p => p.Name.Equals(fld.Name, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            matchingDocType.AssignedFields.Add(fld);
                        }
                    }
                }
            
            }

        }


       /// <summary>
       /// Runs each zone locator once over all documents that still need it, then copies the
       /// per-document results into each document field. Alternatives are taken by position in the
       /// list of documents the locator ran on.
       /// </summary>
       public void ExtractZoneFieldsDocuments(IDocumentProcess docProcess, ExtractionSettings settings, IFieldPopulator fieldPop)
        {
            // Tracks the locators that already ran in this call. Only locators whose type is in
            // processedLocatorTypes are added, so a locator of another type runs again for each
            // field that shares it.
            var processedLocators = new List<ILocator>(); 
            var docs = docProcess.CurrentExportDocuments;

            // Only document fields whose locator is a zone locator. Each field's result must
            // already exist in every document, created by Execute's reset pass.
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.DocField && p.Locator is IZoneLocator))
            {
                progress.Report(new ProgressMessage("Extracting doc field: " + field.Name, processId, ProgressTypes.Normal));

                // Documents that already hold an OCR result produced under this locator's Id, on
                // any of their media; the locator is not run on them.
                var zoneDocs = docs.Where(p => p.Media.Any(q => q.OcrResults.Any(x => x.ProfileId == field.Locator.Id))).ToList();

                //execute all remaining zones
                var remainingDocs = docs.Except(zoneDocs).Where(p => !p.ExecutedLocators.Any(q => q.Id == field.Locator.Id)).ToList();

                if (!processedLocators.Contains(field.Locator))
                {
                    // The returned list is discarded; per-document values are read afterwards from
                    // the locator field.
                    if(remainingDocs.Any()) {
                        field.Locator.Execute(null, remainingDocs, processId, progress, ct, false, ".*", docProcess, false);
                    }
            
                    // Recorded even when remainingDocs was empty and nothing ran.
                    if (processedLocatorTypes.Contains(field.Locator.LocatorType))
                    {
                        processedLocators.Add(field.Locator);
                    }
                }


                for (int i = 0; i < docs.Count; i++)
                {        
                    docProcess.SelectedDocument = docs[i];

                    // Matches the result by the field object itself, not by name. First throws
                    // when the document has no result for this field, and a document whose
                    // ExtractionResults is null also throws here.
                    var res = docs[i].ExtractionResults.Results.First(p => p.ExtractionField == field) as ExtractionResult;
              
                    // Results line up with remainingDocs when the locator ran on them above, else
                    // with docs, as a run that put it in ExecutedLocators left them. A document
                    // that carries an OCR result of the profile takes its value from that.
                    var resultIndex = remainingDocs.Any() ? remainingDocs.IndexOf(docs[i]) : zoneDocs.Contains(docs[i]) ? -1 : i;

                    //add alternatives
                    if(resultIndex >= 0 && (field.LocatorField as IZoneLocatorItem).Results.Count > resultIndex) {
                        // Example: docs [A, B, C], where B already holds an OCR result and none
                        // has executed the locator, gives remainingDocs [A, C]. A then takes
                        // Results[0], B gets -1 and falls back, and C takes Results[1]. If all
                        // three had already executed it, remainingDocs is empty, so A and C take
                        // Results[0] and Results[2]. An index past the end of Results also falls
                        // back. The assignment replaces the result's previous alternatives.
                        res.Alternatives = (field.LocatorField as IZoneLocatorItem).Results[resultIndex];
                    }
                    else
                    {
                        // Fallback when the locator has no result for this document: the value is
                        // read back from stored OCR results of this profile. The line whose first
                        // word's Type equals the locator field name is used; without one the field
                        // stays empty.
                        var ocr = docs[i].Media[0].OcrResults.FirstOrDefault(q => q.ProfileId == field.LocatorId);

                        // When there is no OCR result for this profile, the result's alternatives
                        // stay as they were.
                        if(ocr != null) 
                        {
                         // A line without words gives a null Type, which never equals the field
                         // name.
                         var line = ocr.Lines.FirstOrDefault(p => field.LocatorField.Name.Equals(p.Words.FirstOrDefault()?.Type));

                         // Cleared even when no matching line exists, which leaves the document
                         // with no alternative for this field.
                         res.Alternatives.Clear();
                         if(line != null) res.Alternatives.Add(new Alternative() { Value = line.Text, Line = line });
                       }
                       
                    }

                    //no value found, check if there is a default
                    if (string.IsNullOrWhiteSpace(res.Value) && !string.IsNullOrWhiteSpace(field.DefaultValue))
                    {
                        // The default applies only when the value is still blank and a non-blank
                        // default is configured; fieldPop, when given, converts it first.
                        res.Value = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
                    }


                    docProcess.SelectedDocument = null;
                }
          
            }

        }


        /// <summary>
        /// Extracts every non-zone document field for one document; callers select the document
        /// before calling. Each field is filled from a fixed value, an import field or a locator,
        /// then passed to the field hook and checked for a required value. The first required
        /// failure throws and leaves later fields unextracted.
        /// </summary>
        public void ExtractFieldsDocument(IDocumentProcess docProcess, WorkflowDocument doc, ExtractionSettings settings, IFieldPopulator fieldPop)
        {

            // Scoped to this document. A listed locator with a Media or FileNameAndMedia target
            // runs once, and a later field that shares it gets no returned alternatives.
            // Specialised search types still read the stored results, but a plain locator field
            // then finds nothing and takes its default.
            var processedLocators = new List<ILocator>();
   
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.DocField && !(p.Locator is IZoneLocator)))
            {
                List<IAlternative> alternatives = null;

                //find the result container for this field
                var res = doc.ExtractionResults.Results.First(p => p.ExtractionField.Name.Equals(field.Name)) as ExtractionResult;

                // The lookup above matches names case-sensitively, unlike the reset pass, and
                // throws if no result exists.
                switch(field.SearchType)
                {

              // A document fixed value only fills a blank result, so a value set earlier, such as
              // by the before-extract hook, is kept. Example: fixed "" with default "n/a" gives
              // "n/a", and fixed "X" gives "X"; both are converted first when fieldPop is given.
              case SearchTypes.FixedValue:

                string fixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                string defValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;

                if (string.IsNullOrWhiteSpace(res.Value)) {
                  res.Value = !string.IsNullOrWhiteSpace(fixedValue) ? fixedValue : defValue;
                }
              
                break;

                 // Here FixedValue names an import field. The document's own import fields are
                 // searched first, then the batch import fields, both ignoring case. The value is
                 // overwritten every time, with the default when no field matches or the match is
                 // blank.
                 case SearchTypes.ClassificationProperties:
                 case SearchTypes.ImportedField:

                 fixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                 defValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;

                 ImportField impField = null;
                 // Always true in this loop, which only yields document fields.
                 if (field.FieldType == FieldTypes.DocField) {
                   if(doc.ImportFields != null)
                  {
                    impField = doc.ImportFields.FirstOrDefault(p => p.Name.Equals(fixedValue, StringComparison.InvariantCultureIgnoreCase) );
                  }

                  if(impField == null && docProcess.ImportBatchFields != null)
                  {
                    impField = docProcess.ImportBatchFields.FirstOrDefault(p => p.Name.Equals(fixedValue, StringComparison.InvariantCultureIgnoreCase) );
                  }

                 }

                res.Value = impField != null && !string.IsNullOrWhiteSpace(impField.Value) ? impField.Value : defValue;

                break;


              // Locator-based search types: the target type chooses what the locator reads, which
              // is text lines, this document, or both.
              default:

                progress.Report(new ProgressMessage("Extracting doc field: " + field.Name, processId, ProgressTypes.Normal));

                switch(field.TargetType) {

                  // Body lines are split on Environment.NewLine with empty entries dropped. Unlike
                  // the combined targets and the batch Body target, they are not trimmed.
                  case TargetTypes.Body :
                   if(docProcess != null) {
                      alternatives = field.Locator.Execute(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).ToList(), null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                  break;

                  case TargetTypes.Bodyhtml:
                    if(docProcess != null) {
                      alternatives = field.Locator.Execute(new List<string>() { docProcess.Info.BodyHtml }, null, processId, progress, ct, false, ".*", docProcess, false);
                    }
                  break;

                  case TargetTypes.Subject:
                  if(docProcess != null) {
                      alternatives = field.Locator.Execute(new List<string>() { docProcess.Info.Subject }, null, processId, progress, ct, false, ".*", docProcess, false);
                  }
                  break;
                  
                  // Uses the file names, without directories, of the originally imported files, or
                  // of the process's children when there are none.
                  case TargetTypes.FileName:
                   if(docProcess != null) {
                    var names = new List<string>();
                    if(docProcess.OriginalImportedFiles != null && docProcess.OriginalImportedFiles.Any())  {
                      names.AddRange(docProcess.OriginalImportedFiles.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                    }
                    else 
                    {
                      names.AddRange(docProcess.Info.Children.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                    }
             
                    alternatives = field.Locator.Execute(names, null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                  break;

                  // Runs on this document only.
                  case TargetTypes.Media:
                   if(!processedLocators.Contains(field.Locator)) {
                    alternatives = field.Locator.Execute(null, new List<WorkflowDocument>() { doc }, processId, progress, ct, false, ".*", docProcess, false);
                       if (processedLocatorTypes.Contains(field.Locator.LocatorType))
                       {
                          processedLocators.Add(field.Locator);
                       }
                   }
                  break;

                  // The subject comes first, followed by the trimmed non-empty body lines.
                  case TargetTypes.BodyAndSubject:
                   if(docProcess != null) {
                      var body = new List<string>() { docProcess.Info.Subject };
                      body.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                      alternatives = field.Locator.Execute(body, null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                  break;

                  // Subject, body lines and file names, in that order, as one list of lines.
                  case TargetTypes.FileNameAndBodyAndSubject:
                   if(docProcess != null) {
                      var names = new List<string>() { docProcess.Info.Subject };
                      names.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                      if(docProcess.OriginalImportedFiles != null && docProcess.OriginalImportedFiles.Any())
                      {
                        names.AddRange(docProcess.OriginalImportedFiles.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      else 
                      {
                        names.AddRange(docProcess.Info.Children.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      alternatives = field.Locator.Execute(names, null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                  break;
                  
                  // Runs on both the combined text lines and this document. As with Media, it is
                  // skipped once the locator has run in this call.
                  case TargetTypes.FileNameAndMedia:

                   if(!processedLocators.Contains(field.Locator)) {
                    var docs = new List<WorkflowDocument>() { doc };
                    var names = new List<string>() { docProcess.Info.Subject };
                      names.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                      if(docProcess.OriginalImportedFiles != null && docProcess.OriginalImportedFiles.Any())
                      {
                        names.AddRange(docProcess.OriginalImportedFiles.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      else
                      {
                        names.AddRange(docProcess.Info.Children.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                    alternatives = field.Locator.Execute(docProcess != null ? names : null, docs, processId, progress, ct, false, ".*", docProcess, false);
                       if (processedLocatorTypes.Contains(field.Locator.LocatorType))
                       {
                          processedLocators.Add(field.Locator);
                       }
                    }

                     break;

                  // An unknown target aborts this document; Execute may absorb the exception under
                  // IgnoreErrorDocuments.
                  default :
                   throw new Exception("Invalid extractionfield target type");
               }


            // Specialised search types ignore the list returned above and build alternatives from
            // results stored on the locator or its field; only the default branch uses the
            // returned list. The loop filter keeps zone locators out, so a Zone search type with a
            // non-zone locator throws here.
            switch(field.SearchType) {
               case SearchTypes.Table:
                 GenerateTableFieldAlternatives(field, res);
                 break;
               case SearchTypes.Zone:
                 throw new Exception("Zone locator cannot be processed here");
               case SearchTypes.Database:
                 GenerateDatabaseFieldAlternatives(field, res);
                 break;
               case SearchTypes.Invoice:
                 GenerateInvoiceFieldAlternatives(field, res);
                 break;
               case SearchTypes.Trainable:
                 GenerateTrainableFieldAlternatives(field, res);
                 break;
               case SearchTypes.FunctionFile:
                 GenerateFunctionFileFieldAlternatives(field, res);
                 break;
               case SearchTypes.Classification:
                 GenerateClassificationFieldAlternatives(field, res);
                 break;
               case SearchTypes.SelectionListModel:
                 GenerateSelectionListModelFieldAlternatives(field, res);
                 break;
               case SearchTypes.OnnxClassifier:
                 GenerateOnnxClassifierFieldAlternatives(field, res);
                 break;
               case SearchTypes.SelectionList:
                 GenerateSelectionListFieldAlternatives(field, res);
                 break;
               case SearchTypes.Nlp:
                 GenerateNlpFieldAlternatives(field, res);
                 break;
               case SearchTypes.MailHeader:
                 GenerateMailHeaderFieldAlternatives(field, res);
                 break;
               default :

                // With no alternatives nothing is added, and the result stays blank for the
                // default below.
                if(alternatives != null && alternatives.Any()) {
                   GenerateFieldAlternatives(field, alternatives, res);
                }

                break;
            }

            //no value found, check if there is a default
            if (string.IsNullOrWhiteSpace(res.Value))
            {
                // Unlike the zone path, the default is applied even when it is blank. This happens
                // only for locator-based fields; fixed and imported fields set their value above.
                res.Value = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
            }

            //add as a executed locator
            if(!doc.ExecutedLocators.Any(p => p.Id.Equals(field.LocatorId)))
            {
                // Each locator is recorded at most once per document, by LocatorId, as a
                // CECommon.ObjectCopier clone. Execute clears the list after the document unless
                // IsRetainExecutedLocators is set.
                doc.ExecutedLocators.Add(CECommon.ObjectCopier.Clone(field.Locator as BaseLocator));
            }

            // Reports the final value, including a default.
            progress.Report(new ProgressMessage("Result: " + res.Value, processId, ProgressTypes.Normal));

              break;

          }

            // Runs for every field, fixed and imported ones included, and before the required
            // check, so a script can still supply a missing value.
            if(script != null)
            {
                script.ProcessField_AfterExtract(doc, res);
            }

            // The exception skips this document's remaining fields, their hooks and
            // ProcessDocument_AfterExtract.
            if(res.IsExtractionError)
            {
                throw new Exception("Field '" + res.ExtractionField.Name + "' is set as Required, but does not contain a valid value"); 
            }

        }

            // Called once, after all fields of the document have been extracted without a required
            // failure.
            if(script != null)
            {
                script.ProcessDocument_AfterExtract(doc);
            }

        }

        /// <summary>
        /// Turns a locator's alternatives into the result's alternatives, appending to
        /// res.Alternatives without clearing it. Null values become empty strings first, and a
        /// prevent-extraction marker anywhere replaces the list with one empty alternative and sets
        /// training to None. With DistinctValues set, duplicates under AlternativeEqualityComparer
        /// are dropped and first occurrences kept. AlternativeIndex is one-based, MaxAlternatives
        /// counts from the start of the list, and 0 means no limit.
        /// </summary>
        void GenerateFieldAlternatives(IExtractionField field, List<IAlternative> alternatives, ExtractionResult res)
        {

            // Needed before the marker check, which calls Equals on each value.
            alternatives.Where(p => p.Value == null).ToList().ForEach(p => p.Value = "");

            if(alternatives.Any(p => p.Value.Equals(ExtractionResult.PreventExtractionString))) {
                alternatives.Clear();
                alternatives.Add(new Alternative() { Value = ""});
                res.TrainingState = TrainingStates.None;
            }
              

            //select only the distinct values
            if (field.DistinctValues)
            {
                //alternatives can contain duplicates. Select only the distinct values
                alternatives = alternatives.Distinct(new AlternativeEqualityComparer()).ToList();
            }



            //if no alternatives pick the index and set the value of the result object
            if (field.MaxAlternatives == 1 && field.AlternativeIndex == 1 && alternatives.Any())
            {
                // With a limit of 1, only index 1 selects anything; any other index adds nothing,
                // and the result falls through to the empty alternative at the end.
                res.Alternatives.Add(alternatives[0]);
            }
            else if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
            {
                if (alternatives.Any())
                {
                    if (field.MergeAlternatives)
                    {

                        // Merge example: values [a, b, c, d] with AlternativeIndex 2 and
                        // MaxAlternatives 3 give a bound of min(3, 4) = 3. The loop runs only for
                        // i = 2, so alternative 2 becomes "b c". The merged alternative object is
                        // changed in place.
                        for (int i = field.AlternativeIndex; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                        {
                            alternatives[field.AlternativeIndex - 1].Value = alternatives[field.AlternativeIndex - 1].Value + " " + alternatives[i].Value;
                        }


                        //only copy the first alternative
                        if(alternatives.Count > field.AlternativeIndex - 1) {
                          // Only the merged alternative is added; an AlternativeIndex past the end
                          // of the list adds nothing.
                          res.Alternatives.Add(alternatives[field.AlternativeIndex - 1]);
                        }

                    }
                    else
                    {
                        //copy only all alternatives between the min and max alternative
                        for (int i = field.AlternativeIndex - 1; i < (field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count)); i++)
                        {
                            // The same example without merging adds b and c, with i running from 1
                            // to 2.
                            res.Alternatives.Add(alternatives[i]);
                        }
                    }
                }
            }

            //make sure to at least one result
            if(res.Alternatives.Any() == false) {
                // Makes sure callers that read the first alternative always find one.
                res.Alternatives.Add(new Alternative());
            }

        }

        /// <summary>
        /// Reads the table locator field's stored Results, not the list returned by Execute.
        /// </summary>
        void GenerateTableFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            GenerateFieldAlternatives(field, (field.LocatorField as TableLocatorField).Results, res);
        }

        /// <summary>
        /// Picks one part of each mail header result by this field's position in the locator's
        /// Fields: 0 is the address and 1 to 5 are the name parts. Null parts are skipped. A
        /// position outside 0 to 5 throws, but only when there are results; without results,
        /// GenerateFieldAlternatives gets an empty list.
        /// </summary>
        void GenerateMailHeaderFieldAlternatives(IExtractionField field, ExtractionResult res)
        {

            var locator = field.Locator as MailHeaderLocator;

            var fieldIndex = locator.Fields.IndexOf(field.LocatorField);

            if(locator.Results.Any()) {

                var alternatives = new List<IAlternative>();

                foreach(var locatorResult in locator.Results) {

                    switch(fieldIndex) {
                        case 0 :
                          if(locatorResult.MailAddress != null) {
                            alternatives.Add(locatorResult.MailAddress);
                          }
                          break;
                        case 1 :
                          if(locatorResult.NamePart1 != null) {
                            alternatives.Add(locatorResult.NamePart1);
                          }
                          break;
                        case 2 :
                          if(locatorResult.NamePart2 != null) {
                            alternatives.Add(locatorResult.NamePart2);
                          }
                          break;
                        case 3 :
                          if(locatorResult.NamePart3 != null) {
                            alternatives.Add(locatorResult.NamePart3);
                          }
                          break;
                        case 4 :
                          if(locatorResult.NamePart4 != null) {
                            alternatives.Add(locatorResult.NamePart4);
                          }
                          break;
                        case 5 :
                          if(locatorResult.NamePart5 != null) {
                            alternatives.Add(locatorResult.NamePart5);
                          }
                          break;
                        default :
                          throw new Exception("Unhandled MailHeaderLocator field index: " + fieldIndex);
                    }

                  

                }

                GenerateFieldAlternatives(field, alternatives, res);

            } else {
              GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// Only the first invoice result is used; without one the field gets an empty alternative.
        /// </summary>
        void GenerateInvoiceFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            // Bypasses GenerateFieldAlternatives, so DistinctValues, AlternativeIndex and
            // MaxAlternatives do not apply, and the result ends with exactly one alternative.
            var locator = field.Locator as InvoiceLocator;

            //only use the first row
            var invoiceResult = locator.Results.FirstOrDefault();
            res.Alternatives.Clear();

            // Reads, by reflection, the property of the first result whose name equals the locator
            // field name; a value that is not an IAlternative is treated as missing.
            var alt = invoiceResult?.GetType().GetProperty(field.LocatorField.Name).GetValue(invoiceResult, null) as IAlternative;

            if(alt != null) {

             //do we need to train this field?
             if(alt.TrainingInitialTemplate == null && alt?.Line != null)
             {

               // A found value with a Line but no initial training template is marked for
               // validation when the locator's auto-train flag for that field is set. Names not
               // listed here leave the training state unchanged; the four net amounts share one
               // flag and the three tax amounts share another.
               switch(field.LocatorField.Name)
               {
                 case "InvoiceNumber":
                   if(locator.AutoTrainInvoiceNumber) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                 case "InvoiceDate":
                   if(locator.AutoTrainInvoiceDate) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                 case "Currency":
                   if(locator.AutoTrainCurrency) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                 case "Total":
                   if(locator.AutoTrainTotal) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                 case "SubTotal":
                   if(locator.AutoTrainSubTotal) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                 case "TaxTotal":
                   if(locator.AutoTrainTaxTotal) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                 case "NetAmount0":
                 case "NetAmount1":
                  case "NetAmount2":
                  case "NetAmount3":
                   if(locator.AutoTrainNetAmounts) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                   break;
                  case "TaxAmount1" :
                  case "TaxAmount2" :
                  case "TaxAmount3" :
                   if(locator.AutoTrainTaxAmounts) {
                          res.TrainingState = TrainingStates.Validation;
                   }
                 break;
               }
             }

             // The marker is blanked and training switched off after the auto-train check, so it
             // overrides a Validation state set above.
             if(alt.Value != null && alt.Value.Equals(ExtractionResult.PreventExtractionString)) {
               alt.Value = "";
               res.TrainingState = TrainingStates.None;
             }

             res.Alternatives.Add(alt);
           }
            else
            {
              res.Alternatives.Add(new Alternative());
            }

        }

        /// <summary>
        /// Also bypasses GenerateFieldAlternatives: the trainable field's Results list itself
        /// becomes the result's alternatives, with no index, limit or distinct rules. An empty
        /// Results list leaves the result with no alternative at all.
        /// </summary>
        void GenerateTrainableFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var alternatives = (field.LocatorField as TrainableLocatorField).Results;

            // A prevent marker in any alternative blanks the value of every alternative, not just
            // the marked one.
            if(alternatives.Any(p => p.Value != null && p.Value.Equals(ExtractionResult.PreventExtractionString))) {
              alternatives.ForEach(p => p.Value = "");
              res.TrainingState = TrainingStates.None;
            }

            res.Alternatives = alternatives;
        }

        /// <summary>
        /// Each database result row gives one alternative: the Key of the row's field at this
        /// locator field's position, the row confidence cast to int, and the Line of that field's
        /// first alternative if there is one. The alternatives are cleared first, so earlier ones
        /// are replaced.
        /// </summary>
        void GenerateDatabaseFieldAlternatives(IExtractionField field, ExtractionResult res)
        {

            var locator = field.Locator as DatabaseLocator;
            res.Alternatives.Clear();


            var fieldIndex = locator.Fields.IndexOf(field.LocatorField as IDatabaseLocatorField);

            if(locator.Results.Any()) {

                var alternatives = new List<IAlternative>();

                foreach(var locatorResult in locator.Results) {

                    alternatives.Add(new Alternative() {Confidence = (int)locatorResult.Confidence, 
                                                        Value = locatorResult.Fields[fieldIndex].Key, 
                                                        Line = locatorResult.Fields[fieldIndex].Alternatives?.FirstOrDefault()?.Line});
                }

                GenerateFieldAlternatives(field, alternatives, res);

            } else {
              GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// The field's position in the locator's Fields picks Type, SubType, ConditionString or
        /// ActionSet from each result, with confidence 100. Any other position throws when there
        /// are results.
        /// </summary>
        void GenerateFunctionFileFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = field.Locator as FunctionFileLocator;

            var fieldIndex = locator.Fields.IndexOf(field.LocatorField);

            if(locator.Results.Any()) {

                var alternatives = new List<IAlternative>();

                foreach(var locatorResult in locator.Results) {

                    var alt = new Alternative() { Confidence = 100};

                    switch(fieldIndex) {
                        case 0 :
                          alt.Value = locatorResult.Type;
                          break;
                        case 1 :
                          alt.Value = locatorResult.SubType;
                          break;
                        case 2 :
                          alt.Value = locatorResult.ConditionString;
                          break;
                        case 3 :
                          alt.Value = locatorResult.ActionSet;
                          break;
                        default :
                          throw new Exception("Unhandled FunctionFileLocator field index: " + fieldIndex);
                    }

                    alternatives.Add(alt);

                }

                GenerateFieldAlternatives(field, alternatives, res);

            } else {
              GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// Position 0 gives each result's type and position 1 its confidence as text; the
        /// alternative's own confidence is always 100.
        /// </summary>
        void GenerateClassificationFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            var locator = field.Locator as ClassLocator;

            var fieldIndex = locator.Fields.IndexOf(field.LocatorField);

            if(locator.Results.Any()) {

                var alternatives = new List<IAlternative>();

                foreach(var locatorResult in locator.Results) {

                    var alt = new Alternative() { Confidence = 100};

                    switch(fieldIndex) {
                        case 0 :
                          alt.Value = locatorResult.Type;
                          break;
                        case 1 :
                          alt.Value = locatorResult.Confidence.ToString();
                          break;
                        default :
                          throw new Exception("Unhandled ClassLocator field index: " + fieldIndex);
                    }

                    alternatives.Add(alt);

                }

                GenerateFieldAlternatives(field, alternatives, res);

            } else {
              GenerateFieldAlternatives(field, new List<IAlternative>(), res);
            }
        }

        /// <summary>
        /// A locator of another type or a missing locator field yields the empty outcome of
        /// GenerateFieldAlternatives. Otherwise each result's value for the field name becomes an
        /// alternative with confidence 100, and blank values are dropped before the rules run.
        /// </summary>
        void GenerateSelectionListModelFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            if (!(field.Locator is SelectionListModelLocator locator) || field.LocatorField == null)
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
                return;
            }

            var alternatives = (from result in locator.Results.OfType<SelectionListModelLocatorResult>()
                                select new Alternative
                                {
                                    Confidence = 100,
                                    Value = result.GetValue(field.LocatorField.Name),
                                }).Where(a => !string.IsNullOrWhiteSpace(a.Value)).ToList<IAlternative>();

            GenerateFieldAlternatives(field, alternatives, res);
        }

        /// <summary>
        /// Same shape as the selection list model case, over OnnxClassifierResult values.
        /// </summary>
        void GenerateOnnxClassifierFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            if (!(field.Locator is OnnxClassifierLocator locator) || field.LocatorField == null)
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
                return;
            }

            var alternatives = (from result in locator.Results.OfType<OnnxClassifierResult>()
                                select new Alternative
                                {
                                    Confidence = 100,
                                    Value = result.GetValue(field.LocatorField.Name),
                                }).Where(a => !string.IsNullOrWhiteSpace(a.Value)).ToList<IAlternative>();

            GenerateFieldAlternatives(field, alternatives, res);
        }

        /// <summary>
        /// Same shape again, except that each alternative keeps its result's own confidence.
        /// </summary>
        void GenerateSelectionListFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            if (!(field.Locator is SelectionListLocator locator) || field.LocatorField == null)
            {
                GenerateFieldAlternatives(field, new List<IAlternative>(), res);
                return;
            }

            var alternatives = (from result in locator.Results.OfType<SelectionListLocatorResult>()
                                select new Alternative
                                {
                                    Confidence = result.Confidence,
                                    Value = result.GetValue(field.LocatorField.Name),
                                }).Where(alternative => !string.IsNullOrWhiteSpace(alternative.Value)).ToList<IAlternative>();

            GenerateFieldAlternatives(field, alternatives, res);
        }

        /// <summary>
        /// Reads the NLP locator field's stored Results.
        /// </summary>
        void GenerateNlpFieldAlternatives(IExtractionField field, ExtractionResult res)
        {
            GenerateFieldAlternatives(field, (field.LocatorField as NlpLocatorField).Results, res);
        }

        /// <summary>
        /// Extracts batch fields into the process-level results. Unlike document results, existing
        /// batch results are kept, so FixedValue and plain locator fields may leave an earlier
        /// value in place. At the end of each field, position data is removed from its
        /// alternatives, the field hook is called with no document, and the required check runs.
        /// </summary>
        public void ExtractFieldsBatch(IDocumentProcess docProcess, ExtractionSettings settings, IFieldPopulator fieldPop)
        {

            // Per call: a listed Media or FileNameAndMedia locator runs once, over all current
            // export documents.
            var processedLocators = new List<ILocator>();

            if (docProcess.ExtractionResults == null)
            {
                docProcess.ExtractionResults = new ExtractionResults();
            }

            var results = docProcess.ExtractionResults.Results;

            //part 1. create result fields that corrosponde with the extraction fields
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.BatchField))
            {
                // Only missing results are created, matched by name ignoring case; existing ones
                // keep their value and alternatives.
                if (!results.Any(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)))
                {
                    results.Add(new ExtractionResult() { ExtractionField = field });
                }
            }


            //part 2. start extraction
            foreach (var field in settings.ExtractionFieldsAll.Where(p => p.FieldType == FieldTypes.BatchField))
            {

                //find the result for this field
                var res = results.First(p => p.ExtractionField.Name.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)) as ExtractionResult;

                switch(field.SearchType)
                {

              // A non-blank fixed value always wins. Otherwise a value already present is kept if
              // the result has more than one alternative, a non-blank value, or a first
              // alternative with a Line; only when none of these holds does the default apply.
              // Example: a blank fixed value and a kept value "X" leave "X".
              case SearchTypes.FixedValue:

                string fixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                string defValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;

                if (!string.IsNullOrWhiteSpace(fixedValue))
                {
                  res.Value = fixedValue;
                }
                else if (res.Alternatives.Count > 1 || !string.IsNullOrWhiteSpace(res.Value) || res.Alternatives?.FirstOrDefault()?.Line != null)
                {
                  // The literal has a fallback from OCR/other locator source, keep that value.
                }
                else
                {
                  res.Value = defValue;
                }
              
                break;
            
                 // Same as for documents, but only the batch import fields are searched.
                 case SearchTypes.ClassificationProperties:
                 case SearchTypes.ImportedField:

                 fixedValue = fieldPop != null ? fieldPop.ConvertText(field.FixedValue, docProcess) : field.FixedValue;
                 defValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;

                 ImportField impField = null;

                  if(docProcess.ImportBatchFields != null)
                  {
                    impField = docProcess.ImportBatchFields.FirstOrDefault(p => p.Name.Equals(fixedValue, StringComparison.InvariantCultureIgnoreCase));
                  }

                res.Value = impField != null && !string.IsNullOrWhiteSpace(impField.Value) ? impField.Value : defValue;

                break;


              default:

                progress.Report(new ProgressMessage("Extracting batch field: " + field.Name, processId, ProgressTypes.Normal));

                List<IAlternative> alternatives = null;

                switch(field.TargetType)
                {
                  case TargetTypes.Body :
                   if(docProcess != null) {
                      // Here body lines are also trimmed, unlike the document Body target.
                      alternatives = field.Locator.Execute(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() , null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                     break;
                  case TargetTypes.Bodyhtml:
                   if(docProcess != null) {
                     alternatives = field.Locator.Execute(new List<string>() { docProcess.Info.BodyHtml }, null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                     break;
                  case TargetTypes.Subject:
                   if(docProcess != null) {
                     alternatives = field.Locator.Execute(new List<string>() { docProcess.Info.Subject }, null, processId, progress, ct, false, ".*", docProcess, false);
                  }
                     break;
                case TargetTypes.FileName:
                   if(docProcess != null) {
                    var names = new List<string>();
                    if(docProcess.OriginalImportedFiles != null && docProcess.OriginalImportedFiles.Any())  {
                      names.AddRange(docProcess.OriginalImportedFiles.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                    }
                    else 
                    {
                      names.AddRange(docProcess.Info.Children.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                    }
                    alternatives = field.Locator.Execute(names, null, processId, progress, ct, false, ".*", docProcess, false);
                  }
                     break;
                  case TargetTypes.Media:
                    if(!processedLocators.Contains(field.Locator)) {
                       // Runs once over all current export documents, not per document.
                       alternatives = field.Locator.Execute(null, docProcess.CurrentExportDocuments, processId, progress, ct, false, ".*", docProcess, false);
                       if (processedLocatorTypes.Contains(field.Locator.LocatorType))
                       {
                          processedLocators.Add(field.Locator);
                       }
                    }
                     break;

                  case TargetTypes.BodyAndSubject:
                   if(docProcess != null) {
                      var body = new List<string>() { docProcess.Info.Subject };
                      body.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                      alternatives = field.Locator.Execute(body, null, processId, progress, ct, false, ".*", docProcess, false);
                   }
                  break;

                  case TargetTypes.FileNameAndBodyAndSubject:
                   if(docProcess != null) {
                      var names = new List<string>() { docProcess.Info.Subject };
                      names.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                      if(docProcess.OriginalImportedFiles != null && docProcess.OriginalImportedFiles.Any())
                      {
                        names.AddRange(docProcess.OriginalImportedFiles.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      else
                      {
                        names.AddRange(docProcess.Info.Children.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      alternatives = field.Locator.Execute(names, null, processId, progress, ct, false, ".*", docProcess, false);
                  }
                     break;

                  case TargetTypes.FileNameAndMedia:
                    if(!processedLocators.Contains(field.Locator)) {
                      var names = new List<string>() { docProcess.Info.Subject };
                      names.AddRange(docProcess.Info.Body.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                      if(docProcess.OriginalImportedFiles != null && docProcess.OriginalImportedFiles.Any())
                      {
                        names.AddRange(docProcess.OriginalImportedFiles.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      else
                      {
                        names.AddRange(docProcess.Info.Children.Select(p=> Path.GetFileName(p.OriginalFileName)).ToList());
                      }
                      alternatives = field.Locator.Execute(docProcess != null ? names : null, docProcess.CurrentExportDocuments, processId, progress, ct, false, ".*", docProcess, false);
                       if (processedLocatorTypes.Contains(field.Locator.LocatorType))
                       {
                          processedLocators.Add(field.Locator);
                       }
                     }

                     break;

                  default :
                   throw new Exception("Invalid extractionfield target type");
                }

                // A result kept from an earlier step is replaced, not added to. The format branch
                // (default below) resets it itself, and only when its locator found something.
                if(field.SearchType != SearchTypes.Locator) res.Alternatives = new List<IAlternative>();

                // Each specialised branch builds alternatives, then either sets the default when
                // the first alternative's value is blank, or re-adds and reports the result. The
                // SelectionListModel and OnnxClassifier branches only build alternatives.
                switch(field.SearchType) {
               case SearchTypes.Table:

                 GenerateTableFieldAlternatives(field, res);

                 // A blank first value counts as nothing found, even when later alternatives carry
                 // values.
                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    // A found result is removed by name, ignoring case through ToUpper, and added
                    // again, which moves it to the end of the list.
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }

                 break;
               case SearchTypes.Zone:
                 throw new Exception("Zonelocator is not allow here");
               case SearchTypes.Database:
                 GenerateDatabaseFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }

                 break;
                case SearchTypes.Invoice:
                 GenerateInvoiceFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }


                 break;
              case SearchTypes.Trainable:
                 GenerateTrainableFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }


                 break;
              case SearchTypes.FunctionFile:
                 GenerateFunctionFileFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }


                 break;
               case SearchTypes.MailHeader:
                 GenerateMailHeaderFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }

                 break;
               case SearchTypes.Classification:
                 GenerateClassificationFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }
                 break;
               case SearchTypes.SelectionListModel:
                 GenerateSelectionListModelFieldAlternatives(field, res);
                 break;
               case SearchTypes.OnnxClassifier:
                 GenerateOnnxClassifierFieldAlternatives(field, res);
                 break;
               case SearchTypes.SelectionList:
                 GenerateSelectionListFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }

                 break;
                case SearchTypes.Nlp:
                 GenerateNlpFieldAlternatives(field, res);

                 if(!res.Alternatives.Any() || string.IsNullOrWhiteSpace(res.Alternatives.First().Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                 } else {
                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 }


                 break;
               // Plain locator fields: found alternatives replace the old ones. When none are
               // found, the alternatives already on the result stay, and only a blank value brings
               // in the default.
               default :
                 if(alternatives != null && alternatives.Any()) {
                    res.Alternatives = new List<IAlternative>();
                    GenerateFieldAlternatives(field, alternatives, res);

                    results.RemoveAll(p => p.ExtractionField.Name.ToUpper().Equals(field.Name.ToUpper()));
                    results.Add(res);
                    progress.Report(new ProgressMessage("Result: " + res?.Value, processId, ProgressTypes.Normal));
                 } 

                  if(string.IsNullOrWhiteSpace(res.Value)) {
                    SetDefaultValue(docProcess, fieldPop, results, field, res);
                  }

                 break;
              }

              break;

            }

              // Runs for every batch field, fixed and imported ones included, and removes line,
              // page and media positions so that no batch alternative points into a document.
              foreach(var alternative in res.Alternatives) {
                 alternative.Line = null;
                 alternative.PageIndex = 0; 
                 alternative.MediaIndex = 0;
              }

              // The hook gets null as its document for batch fields, and the required check runs
              // after it. A failure ends the remaining batch fields and Execute, because nothing
              // here absorbs it.
              if(script != null)
              {
                script.ProcessField_AfterExtract(null, res);
              }

              if(res.IsExtractionError)
              {
                throw new Exception("Field '" + res.ExtractionField.Name + "' is set as Required, but does not contain a value"); 
              }

         }
        }

        /// <summary>
        /// Converts the default through fieldPop when given, overwrites the value and reports it;
        /// alternatives are left untouched.
        /// </summary>
        void SetDefaultValue(IDocumentProcess docProcess, IFieldPopulator fieldPop, List<IExtractionResult> results, IExtractionField field, IExtractionResult res) {

            //no value found, use the default

            string defValue = fieldPop != null ? fieldPop.ConvertText(field.DefaultValue, docProcess) : field.DefaultValue;
                        res.Value = defValue;

                        progress.Report(new ProgressMessage("Result: Default: " + defValue, processId, ProgressTypes.Normal));
        }
    }

}
