using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace Simple.FileFunctions
{
    /// <summary>
    /// Writes a workflow job that hands a batch's documents, fields and line items to QuickBooks.
    /// </summary>
    public static class WorkflowJobWriter
    {
        private const string StepTypeAddRq = "6";
        private const string StepTypeDataFromHost = "10";

        /// <summary>The column that joins a document to its line items.</summary>
        public const string DocumentKeyColumn = "JalnoNixDocumentKey";

        /// <summary>The table a job built by <see cref="CreateQuickBooksJob"/> reads documents from.</summary>
        public const string DocumentsTable = "Documents";

        /// <summary>The table a job built by <see cref="CreateQuickBooksJob"/> reads line items from.</summary>
        public const string LineItemsTable = "LineItems";

        /// <summary>
        /// Creates a job that sends every batch's documents, fields and line items to QuickBooks, so the
        /// only things left to finish are the ones that are different for each install: which QuickBooks
        /// record type to use, and how the fields map onto it.
        ///
        /// Two data steps and one add step:
        /// <list type="number">
        /// <item>a type 10 step whose <c>TableName</c> and <c>KeyColumn</c> are filled in for the documents;</item>
        /// <item>a second, for the document type's line items - skipped when none are named;</item>
        /// <item>a type 6 "Send to QuickBooks" step linked to both, with <c>UseLineItemDatabase</c> set and the
        ///   match fields joined to <see cref="DocumentKeyColumn"/>.</item>
        /// </list>
        ///
        /// The type 6 step's <c>RequestType</c> is left blank; the job's <c>Description</c> asks for the
        /// record type to be chosen and the field mapping finished before the job runs.
        /// </summary>
        /// <param name="path">Where to write the .wfs.</param>
        /// <param name="jobName">The name shown in the Select Procedure dialog.</param>
        /// <param name="fieldNames">The document type's index fields, e.g. those of the Invoice group.</param>
        /// <param name="tableFieldNames">The line items' fields. Empty, or <c>null</c>, means there are none
        /// and the line-item step is left out altogether.</param>
        public static void CreateQuickBooksJob(string path, string jobName,
            IEnumerable<string> fieldNames, IEnumerable<string> tableFieldNames = null)
        {
            // Only the path is checked; a blank job name falls back to "Send to QuickBooks" below,
            // and null field lists count as empty.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("A path is required.", nameof(path));

            // Table fields are gathered first so that the document field list can exclude them.
            List<string> tableFields = new List<string>();
            if (tableFieldNames != null)
                foreach (string f in tableFieldNames)
                    if (!string.IsNullOrWhiteSpace(f)) tableFields.Add(f);

            // A name given both as an index field and as a table field is kept only as a line-item
            // field, compared case-insensitively. For example, fields {Vendor, Amount} and table
            // fields {amount} leave the documents with just Vendor. Order is kept, and blank names
            // are dropped.
            List<string> fields = new List<string>();
            if (fieldNames != null)
                foreach (string f in fieldNames)
                    if (!string.IsNullOrWhiteSpace(f) && !tableFields.Contains(f, StringComparer.OrdinalIgnoreCase))
                        fields.Add(f);

            // This one flag decides both whether the line-item step is written and how the add
            // step is linked.
            bool hasLineItems = tableFields.Count > 0;
            // The host name goes into the step names, and the add step finds its data steps by
            // those names. All three must come from this one value, or the links will not match.
            string host = Reg32.GetOEMName("JalnoNix");
            string documentsStep = "Documents from " + host;
            string lineItemsStep = "Line items from " + host;

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("SimpleQBProcedure");
            doc.AppendChild(root);

            // The order of the child elements follows the order of the Add calls: name,
            // description, source fields, then the steps.
            Add(doc, root, "ProcedureName", string.IsNullOrWhiteSpace(jobName) ? "Send to QuickBooks" : jobName);
            Add(doc, root, "Description", Describe(host, fields, tableFields, "Send to QuickBooks"));

            foreach (string f in fields)
                Add(doc, root, "SourceField", f);

            // The documents step is always written, even when there are no document fields,
            // because the add step always reads from it.
            WriteHostStep(doc, root, documentsStep, DocumentsTable,
                "Receives one row per document captured by " + host + ", with a column for each index field.");
            if (hasLineItems)
                WriteHostStep(doc, root, lineItemsStep, LineItemsTable,
                    "Receives the line items captured by " + host + ", each carrying the "
                    + "\"" + DocumentKeyColumn + "\" of the document it belongs to.");

            // An empty line-items name is what makes WriteAddStep set UseLineItemDatabase to False
            // and leave both match fields blank.
            WriteAddStep(doc, root, "Send to QuickBooks", documentsStep, hasLineItems ? lineItemsStep : string.Empty, fields,
                "Sends each document to QuickBooks. Choose the QuickBooks record type here and finish the "
                + "field mapping before running the job.");

            // The file is written as UTF-8, tab-indented, and any existing file at the path is
            // overwritten.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", Encoding = Encoding.UTF8 };
            using (XmlWriter w = XmlWriter.Create(path, settings))
                doc.Save(w);
        }

        /// <summary>Writes a type 10 step that reads <paramref name="tableName"/> from the host, keyed
        /// on <see cref="DocumentKeyColumn"/>.</summary>
        private static void WriteHostStep(XmlDocument doc, XmlElement root, string stepName,
            string tableName, string description)
        {
            // A null value makes an empty container element, with no text node, that later
            // children are appended to.
            XmlElement step = Add(doc, root, "Step", null);
            Add(doc, step, "StepName", stepName);
            Add(doc, step, "Description", description);
            Add(doc, step, "StepType", StepTypeDataFromHost);
            XmlElement td = Add(doc, step, "TypeData", null);
            Add(doc, td, "TableName", tableName);
            // Every host step is keyed on the same column, which is what lets the add step join
            // documents to their line items.
            Add(doc, td, "KeyColumn", DocumentKeyColumn);
        }

        /// <summary>Writes the type 6 add step, reading the documents step and, when one is named, the
        /// line items step joined to it by the shared key.</summary>
        private static void WriteAddStep(XmlDocument doc, XmlElement root, string stepName,
            string documentsStep, string lineItemsStep, List<string> documentFields, string description)
        {
            // An empty or null line-items name means a job with documents only.
            bool useTable = !string.IsNullOrEmpty(lineItemsStep);

            XmlElement step = Add(doc, root, "Step", null);
            Add(doc, step, "StepName", stepName);
            Add(doc, step, "Description", description);
            Add(doc, step, "StepType", StepTypeAddRq);

            XmlElement td = Add(doc, step, "TypeData", null);
            Add(doc, td, "DataSource", documentsStep);
            // RequestType is left empty on purpose; the job's Description asks the operator to
            // choose the record type before running.
            Add(doc, td, "RequestType", string.Empty);
            Add(doc, td, "UseLineItemDatabase", useTable ? "True" : "False");
            Add(doc, td, "LineItemDataSource", lineItemsStep);
            // Both match fields name the same column, so the join is document key to document key.
            Add(doc, td, "MainMatchField", useTable ? DocumentKeyColumn : string.Empty);
            Add(doc, td, "LineItemMatchField", useTable ? DocumentKeyColumn : string.Empty);
            Add(doc, td, "ProcessType", "0");

            // One mapping per document field, with its XPath left for the operator to fill in.
            foreach (string field in documentFields)
            {
                XmlElement m = Add(doc, td, "Mapping", null);
                Add(doc, m, "XPath", string.Empty);
                // Each field is written wrapped in percent signs, e.g. "Vendor" becomes
                // "%Vendor%".
                Add(doc, m, "Field", "%" + field + "%");
            }

        }

        /// <summary>
        /// addStep is only quoted in the text, so it should match the add step's StepName for the
        /// directions to make sense.
        /// </summary>
        private static string Describe(string host, List<string> documentFields, List<string> tableFields,
            string addStep)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Created by ").Append(host).Append(". Receives each batch's documents ")
              .Append("directly from ").Append(host).Append(" and sends them to QuickBooks. Open the \"")
              .Append(addStep).Append("\" step to choose the QuickBooks record type and finish the ")
              .Append("field mapping.");
            // An empty document field list reads "(none)". The line-item sentence appears only
            // when there are table fields.
            sb.AppendLine().AppendLine().Append("Document fields: ")
              .Append(documentFields.Count == 0 ? "(none)" : string.Join(", ", documentFields.ToArray()));
            if (tableFields.Count > 0)
                sb.AppendLine().Append("Line items come from the table field(s): ")
                  .Append(string.Join(", ", tableFields.ToArray()));
            return sb.ToString();
        }

        /// <summary>
        /// The element is always appended to parent and returned, so callers can nest further
        /// children under it.
        /// </summary>
        private static XmlElement Add(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement e = doc.CreateElement(name);
            if (value != null) e.InnerText = value;
            parent.AppendChild(e);
            return e;
        }
    }
}
