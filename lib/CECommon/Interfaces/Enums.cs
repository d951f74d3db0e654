namespace CECommon.Interfaces
{
    /// <summary>Locator kinds.</summary>
    public enum LocatorTypes
    {
        Undefined,
        OcrField,
        Format,
        Barcode,
        Table,
        MailHeader,
        Zone,
        Database,
        Script,
        Combo,
        Trainable,
        Invoice,
        FunctionFile,
        Classification,
        Nlp,
        Person,
        Signature,
        SelectionList,
        SelectionListModel,
        OnnxClassifier,
        Address,
    }

    /// <summary>Stored as int. Negative values are the types that need no locator.</summary>
    public enum SearchTypes
    {
        ClassificationProperties = -3,
        ImportedField = -2,
        FixedValue = -1,
        Locator = 0,
        Table, Zone, Database, FunctionFile, Classification, OnnxClassifier, SelectionList,
        SelectionListModel, Nlp, Invoice, Trainable, MailHeader,
    }

    public enum FieldTypes { DocField = 0, BatchField = 1 }

    /// <summary>
    /// Stored as int. <c>Media</c> is what every field with a table locator or none gets, as a
    /// table locator runs on the documents.
    /// </summary>
    public enum TargetTypes
    {
        Media, Body, Bodyhtml, Subject, FileName, BodyAndSubject, FileNameAndBodyAndSubject, FileNameAndMedia,
    }

    public enum FieldDataTypes { }

    public enum TrainingStates { None, Validation }

    public enum OriginTypes { }

    public enum SrcApplications { CETypeExtraction }

    /// <summary>Position of the anchor relative to the candidate. Stored as int.</summary>
    public enum AnchorPositions
    {
        Both, N, S, E, W, NW, NE, SW, SE, C,
    }

    /// <summary>Stored as int; 0 is the logic of a new anchor.</summary>
    public enum AnchorDistanceLogic { Soft, Or, GreaterThan, Equal, LessThan }

    /// <summary>Stored as int; 0 keeps the order.</summary>
    public enum AlternativeSortTypes
    {
        None, HighestFirst, LowestFirst,
    }

    /// <summary>
    /// Stored as int. 0: text in the file first, OCR otherwise; OcrAll: OCR only; OcrExisting:
    /// existing text only, never OCR.
    /// </summary>
    public enum LocatorOcrTypes
    {
        Ocr = 0,
        OcrAll = 1,
        OcrExisting = 2,
    }

    /// <summary>Stored as int.</summary>
    public enum ZoneLocatorFieldTypes
    {
        ZoneField, TextField, Omr, Barcode, Group, Registration, Table,
    }
}
