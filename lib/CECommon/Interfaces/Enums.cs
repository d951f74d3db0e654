namespace CECommon.Interfaces
{
    /// <summary>
    /// Locator kinds. Files spell one kind differently (the locator class, the collection's
    /// switch, the extractor's run-once list); those spellings share one value.
    /// </summary>
    public enum LocatorTypes
    {
        Undefined,
        OcrField,
        Standard, format = Standard,
        BarcodeLocator, barcode = BarcodeLocator,
        Table, table = Table,
        MailHeader, mailHeader = MailHeader,
        ZONE, zone = ZONE, Zone = ZONE,
        Database, database = Database,
        Script, script = Script,
        Combo, combo = Combo,
        Trainable, trainable = Trainable,
        Invoice, invoice = Invoice,
        FunctionFile, functionFile = FunctionFile,
        Classify, classLocator = Classify, Classification = Classify,
        NlpLocator, nlpString = NlpLocator, Nlp = NlpLocator,
        PERSON, personLocator = PERSON,
        Signature, signature = Signature,
        SelectionList, selectionList = SelectionList,
        SelectionListModel, selectionListModel = SelectionListModel,
        OnnxClassifierLocator, onnxClassifier = OnnxClassifierLocator, OnnxClassifier = OnnxClassifierLocator,
        AddressLocator,
    }

    /// <summary>Stored as int. Negative values are the types that need no locator.</summary>
    public enum SearchTypes
    {
        ClassificationProperties = -3,
        ImportField = -2, ImportedField = ImportField,
        FixedValue = -1, Literal = FixedValue,
        Locator = 0,
        Table, Zone, Database, FunctionFile, Classifier, Classification = Classifier, OnnxClassifier, SelectionList,
        SelectionListModel, Nlp, Invoice, Trainable, MailHeader,
    }

    public enum FieldTypes { DocField = 0, BatchField = 1, Batch = BatchField }

    /// <summary>
    /// Stored as int. <c>Value</c> is what every field with a table locator or none gets; a table
    /// locator runs on the documents, so it shares the value of <c>Media</c>.
    /// </summary>
    public enum TargetTypes
    {
        Media, Value = Media, Body, Bodyhtml, Subject, FileName, BodyAndSubject, FileNameAndBodyAndSubject, FileNameAndMedia,
    }

    public enum FieldDataTypes { }

    public enum TrainingStates { None, Validation }

    public enum OriginTypes { }

    public enum SrcApplications { CETypeExtraction, extraction = CETypeExtraction }

    /// <summary>Position of the anchor relative to the candidate. Stored as int.</summary>
    public enum AnchorPositions
    {
        Both, N, S, E, W, NW, NE, SW, SE, C,
        Top = N, Bottom = S, Below = S, Right = E, Left = W, TopLeft = NW, Inline,
    }

    /// <summary>Stored as int; 0 is the logic of a new anchor.</summary>
    public enum AnchorDistanceLogic { Soft, Or, PixelWin = Or, GreaterThan, Equal, LessThan }

    /// <summary>Stored as int; 0 keeps the order.</summary>
    public enum AlternativeSortTypes
    {
        None, HighestFirst, Confidence = HighestFirst, LowestFirst, Confidence_Reversed = LowestFirst,
    }

    /// <summary>
    /// Stored as int. 0: text in the file first, OCR otherwise; OcrAll and its spellings: OCR
    /// only; OcrExisting and its spellings: existing text only, never OCR.
    /// </summary>
    public enum LocatorOcrTypes
    {
        Ocr = 0,
        OcrAll = 1, RecognitionOnly = OcrAll, OcrOnly = OcrAll, ForceOcr = OcrAll, OCR = OcrAll, OnlyOcr = OcrAll,
        OcrExisting = 2, ExtractionOnly = OcrExisting, PdfTextOnly = OcrExisting, ExtractExistingText = OcrExisting,
        NONE = OcrExisting, NoOcr = OcrExisting, OnlyText = OcrExisting,
    }

    /// <summary>Stored as int: the zone field classes and ZoneLocator spell each kind differently.</summary>
    public enum ZoneLocatorFieldTypes
    {
        ZoneField, ZONE = ZoneField, TextField, TEXT = TextField, Omr, OMR = Omr, Barcode, BARCODE = Barcode,
        Group, GROUP = Group, Registration, TABLE,
    }
}
