/*
 * Declares the settings enumerations and one parameterless delegate. Most enums take implicit
 * values counting up from 0 in declaration order, so inserting or reordering a member changes the
 * number of every member after it. FieldType, LicenseType and SimpleProgram set explicit numbers
 * instead, which keeps their values fixed whatever the order of the lines.
 */
using System.Collections.Generic;

/// <summary>
/// Declared outside the namespace, so it belongs to the global namespace; it takes no arguments, so
/// a handler learns only that output changed, not what changed.
/// </summary>
public delegate void OutputChangedEventHandler();

namespace Simple.Settings
{
    /// <summary>
    /// Implicit values run from SimpleOCR = 0 to PaddleOCR = 12, so a member added mid-list would
    /// renumber every engine after it.
    /// </summary>
    public enum OCREngine
    {
        SimpleOCR,
        TextBridge,
        FineReader,
        OmniPage,
        Tesseract,
        AWSText,
        AWSForms,
        AWSInvoice,
        AWSFormsTables,
        AWSTables,
        LLM,
        CloudOCR,
        PaddleOCR
    }

    public enum CloudOcrCredentialKind
    {
        AwsProfileFiles,
        EndpointAndKey,
        ServiceAccountJson
    }

    public enum CloudOcrFeature
    {
        Text,
        TextAndTables,
        Forms,
        FormsAndTables,
        Invoice,
        Queries
    }

    public enum AutonumberType
    {
        intAutoPage,
        intAutoBlank,
        intAutoBCode,
        intAutoBatch,
        intAutoMax,
        intAutoOMR,
        intAutoOCR
    }

    public enum CompressionType
    {
        ctNone,
        ctGroup4,
        ctLZW,
        ctJPEG
    }

    public enum UploadMode
    {
        upNone,
        upHTTP,
        upFTP,
        upWebService,
        upSharePoint,
    }

    public enum PDFType
    {
        PDFNone,
        PDFExtract,
        PDFTIFFBW,
        PDFTIFFColor,
        PDFAuto
    }

    /// <summary>
    /// This enum is separate from BarcodeIntervals below: BAREvery, BARFirst and BARBarcode are 0,
    /// 1 and 2 in both, but value 3 is BARMax here and BAROdd there, so converting by number is
    /// only meaningful for the first three.
    /// </summary>
    public enum BarcodeInterval
    {
        BAREvery,
        BARFirst,
        BARBarcode,
        BARMax
    }

    public enum BarcodeIntervals
    {
        BAREvery,
        BARFirst,
        BARBarcode,
        BAROdd,
        BAREven
    }

    public enum BarcodeMisread
    {
        BARValue,
        BARClear,
        BARBadRead,
        BARZero
    }

    public enum BarcodeEngines
    {
        BARPegasus,
        BARDTK,
        BARVoting,
        BARAtalasoft,
        BARClearImage,
        BARLeadTools,
        BARDynamsoft
    }

    public enum ExportTypes
    {
        expSingle,
        expAppend,
        expAppendStart,
        expReplace
    }

    public enum LogInterval
    {
        intlNone,
        intlYear,
        intlMonth,
        intlDay,
        intlHour,
        intlTime
    }

    public enum ImportTypes
    {
        TIF,
        PDF,
        JPEG,
        Images,
        Office,
        Audio,
        Video
    }

    public enum DatasourceType
    {
        SQLCompatibleDatabase,
        MicrosoftAccess,
        ODBCDataSource,
        Default
    }

    public enum MatchingType
    {
        None,
        Template,
        Dictionary,
        Both
    }

    public enum DBModes
    {
        DBDisabled,
        DBInsert,
        DBUpdate,
        dbRetrieve,
        DBMatch
    }

    /// <summary>
    /// Each member carries an explicit number, so values stay 0 to 24 whatever the declaration
    /// order.
    /// </summary>
    public enum FieldType
    {
        Text = 0,
        Fixed = 1,
        Autofill = 2,
        Autonumber = 3,
        Template = 4,
        OCR = 5,
        Barcode = 6,
        Date = 7,
        List = 8,
        Numbers = 9,
        OMR = 10,
        Filename = 11,
        Table = 12,
        Unused = 13,
        // Kinds the Index Field Wizard offers.
        AutoZone = 14,
        Email = 15,
        EventLogic = 16,
        FolderBarcode = 17,
        Image = 18,
        LinkedReturn = 19,
        MessageBox = 20,
        /// <summary>
        /// Last is 21, but NoPrompt, Barcode2d and Calculated follow it at 22 to 24, so Last is not
        /// the highest value.
        /// </summary>
        Last = 21,
        NoPrompt = 22,
        Barcode2d = 23,
        Calculated = 24,
    }

    /// <summary>
    /// The values are explicit and not sequential. licTransferred, licInvalid and licExpired are
    /// negative, and licTrial is 0, so default(LicenseType) is licTrial.
    /// </summary>
    public enum LicenseType
    {
        licBasic = 9,
        licBarcode = 8,
        licOCR = 7,
        licFull = 6,

        licQC = 22,
        licSend = 21,
        licCS = 20,
        licDG = 23,
        licQB = 24,

        licRetrieval = 14,
        licTransferred = -1,
        licInvalid = -2,
        licExpired = -3,
        licTrial = 0,
        licLongDemo = 13,
        licUpgBarcode = 2,
        licUpgOCR = 3,
        licUpgBasic = 15,
        licReset = 5,
        licRecover = 4,
        licISIS = 16,
        licBasicTrans = 19,
        licServer = 17,
        licAdvBC = 18,
        licCloudOCR=36,
        licEmail = 39,
        licCDDrive = 99,
    }

    /// <summary>
    /// Only simIndex is numbered, so the rest count on as simCS = 2 through simQB = 6. Since no
    /// member is 0, default(SimpleProgram) matches no named member.
    /// </summary>
    public enum SimpleProgram
    {
        simIndex = 1,
        simCS,
        simQC,
        simSend,
        simDG,
        simQB
    }

    public enum LogType
    {
        BatchId,
        IndexLog,
        BatchLog,
        AuditLog,
    }

    public enum WizardType
    {
        Scanner,
        Folder,
        Email,
        Multi,
    }

    public enum AdvancedSettingsType
    {
        BatchIndexing,
        FileNaming,
        PdfEncription,
        CustomExport,
        ScreenShotOcr,
        SharePoint,
        DatabaseCompatibility
    }
}
