// Stand-in for Atalasoft DotImage's PDF page model (Atalasoft.PdfDoc): open, combine, split and save
// PDF documents with PDFsharp; the examiner reports what a PDFsharp read of the file shows; repair
// re-reads the file with PDFsharp and writes it out again with a fresh cross-reference table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using Atalasoft.Imaging.Codec;
using Atalasoft.PdfDoc.Repair;
using Atalasoft.Shared.Validation;
using PdfSharp.Pdf.IO;
using PS = PdfSharp.Pdf;

namespace Atalasoft.PdfDoc
{
	public delegate void PdfDocumentLoadedProgress(object sender, EventArgs e);

	public enum PdfPageDisplayMode { None, Outline, Thumbnails, FullScreen }

	public enum PdfPageRotation { None = 0, Normal = 0, Rotate90 = 90, Rotate180 = 180, Rotate270 = 270 }

	public class PdfSaveOptions { }

	public class PdfException : Exception
	{
		public PdfException(string message, Exception inner) : base(message, inner) { }
	}

	public class IncorrectPasswordException : PdfException
	{
		public IncorrectPasswordException(string message, Exception inner) : base(message, inner) { }
	}

	internal static class PdfOpen
	{
		internal static PS.PdfDocument Open(byte[] bytes, string password, PdfDocumentOpenMode mode)
		{
			try
			{
				return string.IsNullOrEmpty(password) ? PdfReader.Open(new MemoryStream(bytes), mode) : PdfReader.Open(new MemoryStream(bytes), password, mode);
			}
			catch (Exception ex) when (!(ex is PdfException))
			{
				if (ex.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0) throw new IncorrectPasswordException(ex.Message, ex);
				throw new PdfException("The PDF document can't be read: " + ex.Message, ex);
			}
		}

		internal static byte[] Bytes(PS.PdfDocument doc)
		{
			MemoryStream ms = new MemoryStream();
			doc.Save(ms, false);
			return ms.ToArray();
		}
	}

	public class PdfPage
	{
		internal PdfPage(PdfDocument owner, int index) { Owner = owner; Index = index; }
		internal PdfDocument Owner { get; }
		internal int Index { get; }
	}

	public class PdfPageCollection : IEnumerable<PdfPage>
	{
		private readonly PdfDocument _owner;
		internal PdfPageCollection(PdfDocument owner) { _owner = owner; }

		public int Count { get { return _owner.Current.PageCount; } }
		public PdfPage this[int index]
		{
			get
			{
				if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
				return new PdfPage(_owner, index);
			}
		}

		/// <summary>Adds a copy of a page of any document to the end of this one.</summary>
		public void Add(PdfPage page) { _owner.Doc.AddPage(page.Owner.ImportSource.Pages[page.Index]); }

		public IEnumerator<PdfPage> GetEnumerator() { for (int i = 0; i < Count; i++) yield return new PdfPage(_owner, i); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class PdfDocument
	{
		private byte[] _source;
		private readonly string _password;
		private PS.PdfDocument _doc, _import;

		public PdfDocument() { _doc = new PS.PdfDocument(); Pages = new PdfPageCollection(this); }
		/// <summary>
		/// The repair options are ignored here, so the file is read as it stands; in DotImage they
		/// govern the repairs made while the document loads. The other constructors below also
		/// ignore them, and they ignore the progress callback.
		/// </summary>
		public PdfDocument(Stream stream, RepairOptions repairOptions) : this(ImageDecoder.AllBytes(stream), null) { }
		public PdfDocument(Stream stream, SecureString userPassword, SecureString ownerPassword, PdfDocumentLoadedProgress progress, RepairOptions repairOptions)
			: this(ImageDecoder.AllBytes(stream), PdfSupport.Text(ownerPassword) ?? PdfSupport.Text(userPassword)) { }
		public PdfDocument(string file, SecureString userPassword, SecureString ownerPassword, RepairOptions repairOptions)
			: this(PdfSupport.Read(file), PdfSupport.Text(ownerPassword) ?? PdfSupport.Text(userPassword)) { }

		private PdfDocument(byte[] source, string password)
		{
			_source = source;
			_password = password;
			Pages = new PdfPageCollection(this);
			_ = Current;
		}

		/// <summary>The document for changes, read from the source when first needed.</summary>
		internal PS.PdfDocument Doc { get { return _doc ?? (_doc = PdfOpen.Open(_source, _password, PdfDocumentOpenMode.Modify)); } }

		/// <summary>The document as it stands, read for copying pages out of it.</summary>
		internal PS.PdfDocument ImportSource
		{
			get
			{
				if (_doc != null && _source == null) { _source = PdfOpen.Bytes(_doc); _import = null; }
				return _import ?? (_import = PdfOpen.Open(_source, _password, PdfDocumentOpenMode.Import));
			}
		}

		internal PS.PdfDocument Current { get { return _doc ?? ImportSource; } }

		public PdfPageCollection Pages { get; }
		/// <summary>
		/// This stub never reads the flag, and Save writes a signed document either way; DotImage
		/// refuses to save a previously signed document unless the flag is set.
		/// </summary>
		public bool AllowSavingOfPreviouslySignedDocuments { get; set; }

		public PdfPageDisplayMode DisplayMode
		{
			set { Doc.PageMode = value == PdfPageDisplayMode.Outline ? PS.PdfPageMode.UseOutlines : value == PdfPageDisplayMode.Thumbnails ? PS.PdfPageMode.UseThumbs : value == PdfPageDisplayMode.FullScreen ? PS.PdfPageMode.FullScreen : PS.PdfPageMode.UseNone; }
		}

		public void Save(Stream stream) { Doc.Save(stream, false); }
		/// <summary>
		/// The options are dropped here, and the document is saved exactly as by Save(stream); in
		/// DotImage they shape how the file is written.
		/// </summary>
		public void Save(Stream stream, PdfSaveOptions options) { Save(stream); }
		public void Save(string file) { using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write)) Save(fs); }

		public void Close()
		{
			if (_doc != null) _doc.Dispose();
			if (_import != null) _import.Dispose();
			_doc = _import = null;
		}

		/// <summary>All pages of the input files, in order, as one PDF.</summary>
		public static void Combine(string outFile, string[] inFiles)
		{
			PdfDocument combined = new PdfDocument();
			foreach (string file in inFiles)
			{
				PdfDocument part = new PdfDocument(PdfSupport.Read(file), null);
				foreach (PdfPage page in part.Pages) combined.Pages.Add(page);
			}
			combined.Save(outFile);
		}

		public static void Repair(string inFile, string outFile, RepairOptions options)
		{
			byte[] repaired = Repaired(PdfSupport.Read(inFile), options);
			File.WriteAllBytes(outFile, repaired);
		}

		public static void Repair(Stream input, Stream output, RepairOptions options)
		{
			byte[] repaired = Repaired(ImageDecoder.AllBytes(input), options);
			output.Write(repaired, 0, repaired.Length);
		}

		private static byte[] Repaired(byte[] source, RepairOptions options)
		{
			if (Examiner.ExaminerResults.Examine(source, null).IsIncorrectVersionForXrefStream)
				options.Report("Incorrect version", "The header names a version older than 1.5 while the file uses cross-reference streams.", "The version is raised to 1.5.", Severity.Warning);
			try
			{
				using (PS.PdfDocument doc = PdfOpen.Open(source, null, PdfDocumentOpenMode.Modify))
				{
					if (doc.Version < 15) doc.Version = 15;
					return PdfOpen.Bytes(doc);
				}
			}
			catch (PdfException ex)
			{
				options.Report("Unreadable structure", ex.Message, "The document can't be rebuilt.", Severity.Error);
				throw;
			}
		}
	}
}

namespace Atalasoft.PdfDoc.Examiner
{
	public class ExaminerResults
	{
		public bool IsPdf { get; private set; }
		public string DocumentVersion { get; private set; } = string.Empty;
		public bool IsBadlyDamaged { get; private set; }
		public List<string> ErrorsEncountered { get; } = new List<string>();
		public bool IsIncorrectVersionForXrefStream { get; private set; }
		public bool HasForm { get; private set; }
		public bool HasSignatures { get; private set; }
		public bool IsEncrypted { get; private set; }
		public bool IsPdfA { get; private set; }
		public bool IsPdfPortfolio { get; private set; }

		public static ExaminerResults FromStream(Stream stream) { return Examine(ImageDecoder.AllBytes(stream), null); }

		public static ExaminerResults FromStream(Stream stream, SecureString userPassword, SecureString ownerPassword)
		{
			return Examine(ImageDecoder.AllBytes(stream), PdfSupport.Text(ownerPassword) ?? PdfSupport.Text(userPassword));
		}

		internal static ExaminerResults Examine(byte[] bytes, string password)
		{
			ExaminerResults results = new ExaminerResults();
			string text = Encoding.GetEncoding(28591).GetString(bytes);
			int header = text.IndexOf("%PDF-", 0, Math.Min(text.Length, 1024), StringComparison.Ordinal);
			results.IsPdf = header >= 0;
			if (!results.IsPdf) return results;
			results.DocumentVersion = text.Substring(header + 5, Math.Min(3, text.Length - header - 5));
			double version;
			results.IsIncorrectVersionForXrefStream = double.TryParse(results.DocumentVersion, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out version)
				&& version < 1.5 && text.Contains("/XRef");
			results.IsEncrypted = text.Contains("/Encrypt");
			try
			{
				using (PS.PdfDocument doc = PdfOpen.Open(bytes, password, PdfDocumentOpenMode.Import))
				{
					PS.PdfDictionary catalog = doc.Internals.Catalog;
					PS.PdfDictionary form = catalog.Elements.GetDictionary("/AcroForm");
					PS.PdfArray fields = form == null ? null : form.Elements.GetArray("/Fields");
					results.HasForm = fields != null && fields.Elements.Count > 0;
					results.HasSignatures = results.HasForm && (form.Elements.GetInteger("/SigFlags") & 1) != 0;
					results.IsPdfPortfolio = catalog.Elements.ContainsKey("/Collection");
					PS.PdfDictionary metadata = catalog.Elements.GetDictionary("/Metadata");
					results.IsPdfA = metadata != null && metadata.Stream != null && Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue).Contains("pdfaid:part");
				}
			}
			catch (IncorrectPasswordException) { throw; }
			catch (PdfException ex)
			{
				results.IsBadlyDamaged = true;
				results.ErrorsEncountered.Add(ex.Message);
			}
			return results;
		}
	}
}

namespace Atalasoft.PdfDoc.Repair
{
	public class ProblemConsequences
	{
		internal ProblemConsequences(string description) { Description = description; }
		public string Description { get; }
	}

	public class Problem
	{
		internal Problem(string name, string description, string consequences, Severity severity)
		{
			Name = name; Description = description; Consequences = new ProblemConsequences(consequences);
		}
		public string Name { get; }
		public string Description { get; }
		public ProblemConsequences Consequences { get; }
	}

	public class ProblemEventArgs : EventArgs
	{
		internal ProblemEventArgs(Problem problem) { Problem = problem; }
		public Problem Problem { get; }
	}

	public class StructureOptions
	{
		public bool RebuildCrossReferenceTable { get; set; }
		public bool ForceRebuildCrossReferenceTable { get; set; }
		public bool RestoreOrphanedPages { get; set; }
	}

	public class RepairOptions
	{
		public event EventHandler<ProblemEventArgs> ProblemEncountered;
		public Severity MaximumAllowableSeverity { get; set; }
		public StructureOptions StructureOptions { get; } = new StructureOptions();

		internal void Report(string name, string description, string consequences, Severity severity)
		{
			EventHandler<ProblemEventArgs> handler = ProblemEncountered;
			if (handler != null) handler(this, new ProblemEventArgs(new Problem(name, description, consequences, severity)));
		}
	}
}

namespace Atalasoft.Shared.Validation
{
	public enum Severity { Information, Warning, Error }
}
