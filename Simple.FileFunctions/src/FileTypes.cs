using System;
using System.IO;

namespace Simple.FileFunctions
{
	/// <summary>
	/// File type helpers shared by the Simple.* parts.
	/// </summary>
	public static class FileTypes
	{
		/// <summary>
		/// The document types the editors tell apart; TIF and TIFF are the same type.
		/// </summary>
		public enum DocFileTypes
		{
			OtherFile,
			TIF,
			TIFF = TIF,
			Tiff = TIF,
			PDF,
			pdf = PDF,
			PDFA,
			Jpeg,
			Jpeg2000,
			Gif,
			Bmp,
			Png
		}

		/// <summary>
		/// The extension of a file name without its dot, e.g. "txt" for <c>C:\log\run.txt</c>;
		/// empty when the name has none.
		/// </summary>
		public static string GetFileExtension(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return string.Empty;
			}

			return Path.GetExtension(fileName).TrimStart('.');
		}

		/// <summary>
		/// True when the file's extension is in one of the comma- or semicolon-separated lists, e.g.
		/// <c>IsInType("a.TIF", new[] { "jpg,tif", "pdf" })</c> or <c>IsInType("a.pdf", "*.tif;*.pdf")</c>.
		/// "tif" also matches ".tiff" and "jpg" also matches ".jpeg".
		/// </summary>
		public static bool IsInType(this string fileName, string[] types)
		{
			string ext = GetFileExtension(fileName).ToLowerInvariant();

			if (ext.Length == 0 || types == null)
			{
				return false;
			}

			if (ext == "tiff") ext = "tif";
			if (ext == "jpeg") ext = "jpg";

			foreach (string list in types)
			{
				foreach (string type in (list ?? string.Empty).Split(',', ';'))
				{
					if (type.Trim().TrimStart('*', '.').ToLowerInvariant() == ext)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// True when the file's extension is in the comma-separated list, e.g. "jpg,png".
		/// </summary>
		public static bool IsInType(this string fileName, string types)
		{
			return IsInType(fileName, new string[] { types });
		}

		/// <summary>True for a .pdf file.</summary>
		public static bool IsPDF(string fileName)
		{
			return IsInType(fileName, "pdf");
		}

		/// <summary>True for a .tif or .tiff file.</summary>
		public static bool IsTIFF(string fileName)
		{
			return IsInType(fileName, "tif");
		}

		/// <summary>
		/// The document type of a file, from its extension.
		/// </summary>
		public static DocFileTypes GetFileType(string fileName)
		{
			if (IsTIFF(fileName)) return DocFileTypes.TIF;
			if (IsPDF(fileName)) return DocFileTypes.PDF;
			if (IsInType(fileName, "jpg,jpe")) return DocFileTypes.Jpeg;
			if (IsInType(fileName, "jp2,j2k")) return DocFileTypes.Jpeg2000;
			if (IsInType(fileName, "gif")) return DocFileTypes.Gif;
			if (IsInType(fileName, "bmp")) return DocFileTypes.Bmp;
			if (IsInType(fileName, "png")) return DocFileTypes.Png;
			return DocFileTypes.OtherFile;
		}

		/// <summary>
		/// True for the types that hold several pages in one file (TIFF and PDF).
		/// </summary>
		public static bool IsMultiPage(DocFileTypes type)
		{
			return type == DocFileTypes.TIF || type == DocFileTypes.PDF || type == DocFileTypes.PDFA;
		}

		/// <summary>
		/// True for a file whose type holds several pages (TIFF and PDF).
		/// </summary>
		public static bool IsMultiPage(string fileName)
		{
			return IsMultiPage(GetFileType(fileName));
		}

		/// <summary>
		/// True when a search hit is left out of the list: a file whose type is not in the
		/// extension filter ("*.pdf;*.tif"); folders and an empty or "*.*" filter keep everything.
		/// </summary>
		public static bool SearchExclude(string fileName, string extensionFilter)
		{
			if (string.IsNullOrEmpty(extensionFilter) || extensionFilter.Contains("*.*") || Directory.Exists(fileName))
			{
				return false;
			}

			return !IsInType(fileName, extensionFilter);
		}

		/// <summary>
		/// The file name with its extension changed to <paramref name="type"/>, e.g. "a.tif" to "a.pdf".
		/// </summary>
		public static string SetType(this string fileName, string type)
		{
			return Path.ChangeExtension(fileName, type.TrimStart('.'));
		}
	}
}
