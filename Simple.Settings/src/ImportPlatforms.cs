/*
 * Maps each supported import target, identified by its display string, to changes on a job's
 * SimpleConfig. IsPlatform checks a choice against Names, Describe lists in words what Apply will
 * change, Warn returns the first problem it finds in the current job for that choice, and Apply
 * writes the log, batch and index field settings. Apply takes one of three paths: QuickBooks only
 * sets TransformLog; Docubase, PaperVision and Contentverse go through ApplySimpleExportLog; the
 * rest get shared answer-file settings and then a per-platform switch. Index fields are only ever
 * appended, through EnsureField, which leaves existing names alone.
 */
using Simple.FileFunctions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace Simple.Settings;

public static class ImportPlatforms
{
    /// <summary>
    /// Each constant is both the text shown and the value saved in settings, so editing one stops
    /// earlier saved choices from matching it.
    /// </summary>
    public const string None = "(None)";

    public const string OnBase = "OnBase (DIP)";

    public const string Laserfiche = "Laserfiche (Import Agent)";

    public const string DocuWare = "DocuWare (Import)";

    public const string Concordance = "Concordance (DAT/OPT)";

    public const string QuickBooks = "QuickBooks (SDK/API)";

    public const string QuickBooksExport = "QuickBooks (SDK/API)";

    public const string Contentverse = "Contentverse (BIF)";

    public const string Docubase = "Docubase (Import)";

    public const string PaperVision = "PaperVision (XML Datagroup)";

    // The displayed name as well as the value kept in the settings file
    public static List<string> Names
    {
        // A new list is built on every read, so a caller that changes the result does not affect
        // later readers; None is always first.
        get
        {
            var list = new List<string>
            {
                None,
                Concordance,
                Contentverse,
                Docubase,
                DocuWare,
                Laserfiche,
                OnBase,
                PaperVision,
                QuickBooks
            };

            return list;
        }
    }

    // Index fields added for Contentverse
    public static readonly string[] ContentverseColumns = { "CVFOLDER", "DOCTYPE" };

    // Index fields added for Concordance
    public static readonly string[] ConcordanceColumns = { "BEGDOC", "ENDDOC", "PAGES", "PREFIX", "VOLUME", "TEXTFILE" };

    // Included Export Templates
    public static string TemplateFile(string platform)
    {
        // Only Docubase and PaperVision have a shipped template; null, unknown names and every
        // other platform give an empty string, which Warn and Apply read as no template.
        switch (platform)
        {
            case Docubase:
                return "Docubase.set";

            case PaperVision:
                return "PaperVision.set";

            default:
                return string.Empty;
        }
    }

    public static string TemplateFolder()
    {
        return Folders.GetTemplateFolder();
    }

    public static bool IsPlatform(string platform)
    {
        // Null, empty and None count as no platform, so Apply rejects them. Other text must equal
        // an entry in Names exactly, including case: "onbase (dip)" returns false.
        if (string.IsNullOrEmpty(platform) || platform == None)
        {
            return false;
        }

        return Names.Contains(platform);
    }

    // What applying the platform will change
    public static string Describe(string platform)
    {
        // Each case describes the assignments Apply makes for the same platform, so the two
        // switches need to change together. A null, None or unknown name leaves the builder empty,
        // and an empty string is returned.
        var builder = new StringBuilder();

        switch (platform)
        {
            case OnBase:
                builder.AppendLine("- Index log enabled, one .TXT log per job (no date in the name)");
                builder.AppendLine("- Pipe delimited, no header row, no quotes");
                builder.AppendLine("- Full path to the document in the first column");
                builder.AppendLine("- Page count and batch ID columns removed");
                builder.AppendLine("- UTF-8 encoding");

                break;

            case Laserfiche:
                builder.AppendLine("- Index log enabled, one .CSV log per job (no date in the name)");
                builder.AppendLine("- Comma delimited, field names on the first line, values quoted");
                builder.AppendLine("- Full path to the document in the first column");
                builder.AppendLine("- Page count and batch ID columns removed");
                builder.AppendLine("- UTF-8 encoding");

                break;

            case DocuWare:
                builder.AppendLine("- Index log enabled, one .CSV log per job (no date in the name)");
                builder.AppendLine("- Semicolon delimited, field names on the first line, values quoted");
                builder.AppendLine("- Document file name only in the first column, no folder path");
                builder.AppendLine("- Page count and batch ID columns removed");
                builder.AppendLine("- UTF-8 encoding");

                break;

            case Concordance:
                builder.AppendLine("- Index log enabled, written as a .DAT load file with a matching .OPT");
                builder.AppendLine("- Concordance delimiters, field names on the first line");
                builder.AppendLine("- Output set to numbered single page TIF files");
                builder.AppendLine("- Pages moved into an Images subfolder, OCR text into Text");
                builder.AppendLine("- Load file columns added as index fields (" + string.Join(", ", ConcordanceColumns) + ")");
                builder.AppendLine("- Job saved after each batch so the image keys keep counting up");

                break;

            // No log and no files, so there is nothing on the other pages to point at
            case QuickBooks:
                builder.AppendLine("- A " + Reg32.GetOEMName("SimpleQB") + " procedure runs at the end of each batch");
                builder.AppendLine("- Each document's index values are sent to it directly, with no index file");
                builder.AppendLine("- Table field rows are sent as line items, related to their document");
                builder.AppendLine("- Log and output settings are left exactly as they are");

                // This early return, like those of the next two cases, skips the closing
                // template-cleared line, which only OnBase, Laserfiche, DocuWare and Concordance
                // get.
                return builder.ToString();

            case Contentverse:
                builder.AppendLine("- Index log enabled, written as a .BIF file");
                builder.AppendLine("- Converted by the built-in Contentverse transform, no template to set up");
                builder.AppendLine("- Quoted values, document path after the index values, no header row");
                builder.AppendLine("- Fields added for the folder and document type (" + string.Join(", ", ContentverseColumns) + ")");
                builder.AppendLine("- ANSI encoding");

                return builder.ToString();

            case Docubase:
            case PaperVision:
                builder.AppendLine("- Index log enabled, written as a .CSV for " + Reg32.GetOEMName("SimpleExport") + " to read");
                builder.AppendLine("- Quoted values, document path after the index values, no header row");
                builder.AppendLine("- ANSI encoding");
                builder.AppendLine("- Custom Export set to " + TemplateFile(platform));
                builder.AppendLine("- " + Reg32.GetOEMName("SimpleExport") + " opens so you can configure the conversion job");

                return builder.ToString();
        }

        // Reached after the OnBase, Laserfiche, DocuWare or Concordance break, or with an empty
        // builder when no case matched, in which case nothing is added.
        if (builder.Length > 0)
        {
            builder.AppendLine("- Custom Export template cleared");
        }

        return builder.ToString();
    }

    //########################################################
    // Problems setting the export, empty when there is nothing to warn about
    //########################################################
    public static string Warn(SimpleConfig config, string platform)
    {
        // Checks stop at the first message: missing template file, then the Contentverse
        // first-field rule, then the Concordance Autonumber rules. A null config returns empty
        // before any check.
        if (config == null)
        {
            return string.Empty;
        }

        string file = TemplateFile(platform);

        if (!string.IsNullOrEmpty(file))
        {
            // Example: for PaperVision this looks for PaperVision.set in the template folder.
            // Apply stores the name whether or not the file exists.
            if (!File.Exists(Path.Combine(TemplateFolder(), file)))
            {
                return "The " + file + " export template is not installed.  It is normally copied to" + Environment.NewLine
                    + TemplateFolder() + Environment.NewLine
                    + "when " + Reg32.GetOEMName("SimpleExport") + " is installed.  Install or repair "
                    + Reg32.GetOEMName("SimpleExport") + ", then select " + platform + " again.";
            }

            return string.Empty;
        }

        if (platform == Contentverse)
        {
            // Fields typed Unused are skipped, so the first used field decides, and its name is
            // matched ignoring case. AddContentverseFields appends CVFOLDER at the end, so a job
            // with no other used field ends up with CVFOLDER first and gets this warning.
            var first = config.Job.Index.FieldList.FirstOrDefault(f => f.Type != FieldType.Unused.ToString());

            if (first != null && ContentverseColumns.Contains(first.Name, StringComparer.OrdinalIgnoreCase))
            {
                return first.Name + " is the first index field, and the Contentverse transform only recognises it after " +
                    "the first field.  Move another field above it on the index field page.";
            }

            return string.Empty;
        }

        if (platform != Concordance)
        {
            return string.Empty;
        }

        // Types are stored as strings, so the enum is compared through ToString; when several
        // Autonumber fields exist only the first is checked.
        var autonumber = config.Job.Index.FieldList.FirstOrDefault(f => f.Type == FieldType.Autonumber.ToString());

        if (autonumber == null)
        {
            return "This job has no Autonumber index field.  Concordance load files use the Autonumber value as the image key, " +
                "so add one on the index field page before running the job.";
        }

        // An empty Template passes. Otherwise it must parse as a long: 000001 passes, while
        // ABC0001 fails and gives the message. TryParse's default style also accepts surrounding
        // spaces and a sign, so "-5" passes.
        if (!string.IsNullOrEmpty(autonumber.Template) && !long.TryParse(autonumber.Template, out _))
        {
            return "The " + autonumber.Name + " field starts at " + autonumber.Template + ", which is not a number.  Concordance " +
                "load files need a numeric image key, so put the leading characters in the PREFIX field and start this field at 000001 " +
                "instead.";
        }

        return string.Empty;
    }

    //########################################################
    // Set the log and export up
    //########################################################
    public static bool Apply(SimpleConfig config, string platform)
    {
        // Returns false, changing nothing, for a null config or a name IsPlatform rejects; every
        // other path returns true. The method edits Job.Log and Job.Batch in place and saves
        // nothing.
        if (config == null || !IsPlatform(platform))
        {
            return false;
        }

        Log log = config.Job.Log;
        Batch batch = config.Job.Batch;

        // QuickBooks is fed by SimpleQB rather than by an answer file, so there is no log or export format to set
        if (platform == QuickBooks)
        {
            // The log, delimiter and output settings keep their current values; only TransformLog
            // is set, to the QuickBooks display string.
            log.TransformLog = QuickBooks;

            return true;
        }

        string export = TemplateFile(platform);

        // Docubase and PaperVision qualify by having a template file; Contentverse is named here
        // because TemplateFile returns empty for it.
        if (!string.IsNullOrEmpty(export) || platform == Contentverse)
        {
            ApplySimpleExportLog(log);

            if (platform == Contentverse)
            {
                log.IndexExtension = "BIF";
                log.TransformLog = string.Empty;
                AddContentverseFields(config);
            }
            else
            {
                log.IndexExtension = "CSV";
                log.TransformLog = export;
            }

            return true;
        }

        //################################
        // One log per job, no date inserted into the file name, and full paths
        //################################
        log.EnableIndexLog = true;
        log.IndexInterval = "0";

        // Clears any template left set in the Transform Log
        log.TransformLog = string.Empty;

        // Include batch info in the log is cleared.  Every answer file drops the page count and batch ID columns
        log.LogBatchInfo = false;
        // DocuWare later sets LogFullPath false, so with LogFilePathFirst on, its first column
        // holds only the file name.
        log.LogEnableFilePath = true;

        log.LogFilePathFirst = true;
        log.LogStripSlash = false;

        log.ExpandTable = false;

        // Anything a case does not assign keeps the value set above or already in the job;
        // Concordance, for one, sets neither ColumnDelimiter nor LogQuotes.
        switch (platform)
        {
            case OnBase:
                // Pipe delimited with no header row and no quotes around the values
                log.IndexExtension = "TXT";
                log.ColumnDelimiter = "|";
                log.LogFieldNames = false;
                log.LogQuotes = false;
                log.LogFullPath = true;
                log.LogEncodingInt = 2;

                break;

            case Laserfiche:
                // Comma delimited with the field names on the first line and the values quoted
                log.IndexExtension = "CSV";
                log.ColumnDelimiter = ",";
                log.LogFieldNames = true;
                log.LogQuotes = true;
                log.LogFullPath = true;
                log.LogEncodingInt = 2;

                break;

            case DocuWare:
                // Semicolon delimited, but only the document file name in the first column
                log.IndexExtension = "CSV";
                log.ColumnDelimiter = ";";
                log.LogFieldNames = true;
                log.LogQuotes = true;
                log.LogFullPath = false;
                log.LogEncodingInt = 2;

                break;

            case Concordance:
                log.IndexExtension = "DAT";
                log.LogFieldNames = true;
                log.LogEncodingInt = 2;

                batch.OutputType = "TIF";
                batch.ExportType = 0;

                // Keeps the BATES numbering going across batches until the autonumber is reset
                batch.AutoSave = true;
                batch.AutoReset = false;

                AddConcordanceFields(config);

                break;
        }

        return true;
    }

    /// <summary>
    /// Shared by the template platforms and Contentverse: no header row, quoted values, and the
    /// file path after the index values. The caller sets IndexExtension and TransformLog
    /// afterwards; ColumnDelimiter, LogFullPath and IndexInterval keep their current values.
    /// </summary>
    private static void ApplySimpleExportLog(Log log)
    {
        log.EnableIndexLog = true;
        log.ExpandTable = false;
        log.LogEnableFilePath = true;
        log.LogFilePathFirst = false;
        log.LogFieldNames = false;
        log.LogQuotes = true;
        log.LogEncodingInt = 0;
    }

    /// <summary>
    /// Both fields are added after the existing ones as visible, disabled Fixed fields with no
    /// template.
    /// </summary>
    private static void AddContentverseFields(SimpleConfig config)
    {
        EnsureField(config, "CVFOLDER", FieldType.Fixed, false, string.Empty);
        EnsureField(config, "DOCTYPE", FieldType.Fixed, false, string.Empty);
    }

    // The extra Concordance columns are added to the job's index fields.  An Autonumber field is added on its own if the job has none
    private static void AddConcordanceFields(SimpleConfig config)
    {
        // The check is by type, not name: a job with an Autonumber field called DOCID keeps it as
        // the key and gets no BEGDOC. If a non-Autonumber field named BEGDOC already exists,
        // EnsureField keeps it, no Autonumber is added, and Warn reports that.
        if (!config.Job.Index.FieldList.Any(f => f.Type == FieldType.Autonumber.ToString()))
        {
            EnsureField(config, "BEGDOC", FieldType.Autonumber, false, "000001");
        }

        // Appended in this order. ENDDOC, PAGES and TEXTFILE are hidden, and an existing field
        // with the same name is kept as it is.
        EnsureField(config, "PREFIX", FieldType.Fixed, false, string.Empty);
        EnsureField(config, "VOLUME", FieldType.Fixed, false, string.Empty);
        EnsureField(config, "ENDDOC", FieldType.Fixed, true, string.Empty);
        EnsureField(config, "PAGES", FieldType.Fixed, true, string.Empty);
        EnsureField(config, "TEXTFILE", FieldType.Fixed, true, string.Empty);
    }

    // Returns false when a field with the name is already there, so settings already stored are left exactly as they are
    private static bool EnsureField(SimpleConfig config, string name, FieldType type, bool hidden, string template)
    {
        // Names match ignoring case, so an existing "Prefix" stops PREFIX from being added.
        bool exists = config.Job.Index.FieldList.Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        if (exists)
        {
            return false;
        }

        var field = new IndexField
        {
            Type = type.ToString(),

            Name = name,
            Template = template,

            FieldEnabled = false,
            FieldHidden = hidden,
            Required = false
        };

        config.Job.Index.FieldList.Add(field);

        return true;
    }
}
