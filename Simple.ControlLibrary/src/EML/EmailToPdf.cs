using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Simple.ControlLibrary.EML
{
    /// <summary>
    /// Turns a saved e-mail (.eml, MIME) into a PDF: the message's headers and body are written as
    /// an HTML page, which the printer handed in prints to the PDF file.
    /// </summary>
    public class EmailToPdf
    {
        private readonly Action<string, string> _printToPdf;

        /// <param name="printToPdf">Prints an HTML file (first argument) to a PDF file (second).</param>
        public EmailToPdf(Action<string, string> printToPdf)
        {
            _printToPdf = printToPdf;
        }

        public void ConvertEmailToPDF(string emailFile, string pdfFile)
        {
            if (!string.Equals(Path.GetExtension(emailFile), ".eml", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only MIME (.eml) messages can be converted here: " + emailFile);

            string html = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".htm");
            try
            {
                File.WriteAllText(html, ToHtml(File.ReadAllText(emailFile, Encoding.UTF8)), Encoding.UTF8);
                _printToPdf(html, pdfFile);
            }
            finally
            {
                File.Delete(html);
            }
        }

        private static string ToHtml(string message)
        {
            Dictionary<string, string> headers;
            string body = Part(message, out headers);
            StringBuilder page = new StringBuilder("<html><body><table>");
            foreach (string name in new[] { "From", "To", "Cc", "Date", "Subject" })
                if (headers.ContainsKey(name))
                    page.AppendFormat("<tr><td><b>{0}:</b></td><td>{1}</td></tr>", name, WebUtility.HtmlEncode(headers[name]));
            page.Append("</table><hr/>").Append(body).Append("</body></html>");
            return page.ToString();
        }

        /// <summary>
        /// The body of a MIME part as HTML (the HTML alternative when there is one, else the plain
        /// text), and the part's headers.
        /// </summary>
        private static string Part(string part, out Dictionary<string, string> headers)
        {
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] split = Regex.Split(part.Replace("\r\n", "\n"), @"\n\n");
            foreach (Match h in Regex.Matches(split[0], @"^([\w-]+):[ \t]*(.*(?:\n[ \t].*)*)", RegexOptions.Multiline))
                headers[h.Groups[1].Value] = Regex.Replace(h.Groups[2].Value, @"\n[ \t]+", " ").Trim();
            string body = string.Join("\n\n", split, 1, split.Length - 1);
            string type;
            headers.TryGetValue("Content-Type", out type);
            type = type ?? "text/plain";

            Match boundary = Regex.Match(type, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && boundary.Success)
            {
                string text = null;
                foreach (string child in body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
                {
                    Dictionary<string, string> childHeaders;
                    if (child.TrimStart().StartsWith("--") || child.Trim().Length == 0)
                        continue;
                    string childBody = Part(child.TrimStart('\n'), out childHeaders);
                    string childType;
                    childHeaders.TryGetValue("Content-Type", out childType);
                    if (childType != null && childType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                        return childBody;
                    if (text == null && (childType == null || childType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || childType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)))
                        text = childBody;
                }
                return text ?? string.Empty;
            }

            string encoding;
            headers.TryGetValue("Content-Transfer-Encoding", out encoding);
            Match charset = Regex.Match(type, "charset=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            Encoding enc = charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value) : Encoding.UTF8;
            if (string.Equals(encoding, "base64", StringComparison.OrdinalIgnoreCase))
                body = enc.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")));
            else if (string.Equals(encoding, "quoted-printable", StringComparison.OrdinalIgnoreCase))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(Regex.Replace(body, "=\n", ""));
                List<byte> decoded = new List<byte>();
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] == '=' && i + 2 < bytes.Length)
                    {
                        decoded.Add(Convert.ToByte(Encoding.ASCII.GetString(bytes, i + 1, 2), 16));
                        i += 2;
                    }
                    else
                        decoded.Add(bytes[i]);
                }
                body = enc.GetString(decoded.ToArray());
            }
            return type.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) ? body : "<pre>" + WebUtility.HtmlEncode(body) + "</pre>";
        }
    }
}
