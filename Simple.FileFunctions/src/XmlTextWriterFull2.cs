using System.Xml;

namespace Simple.FileFunctions
{
	/// <summary>
	/// Writes through another XmlWriter, closing every element with a full end tag
	/// (<c>&lt;NAME&gt;&lt;/NAME&gt;</c>, never <c>&lt;NAME /&gt;</c>), the form settings files keep.
	/// </summary>
	public class XmlTextWriterFull2 : XmlWriter
	{
		private readonly XmlWriter writer;

		public XmlTextWriterFull2(XmlWriter writer)
		{
			this.writer = writer;
		}

		public override WriteState WriteState { get { return writer.WriteState; } }
		public override void WriteEndElement() { writer.WriteFullEndElement(); }
		public override void WriteFullEndElement() { writer.WriteFullEndElement(); }
		public override void Flush() { writer.Flush(); }
		public override string LookupPrefix(string ns) { return writer.LookupPrefix(ns); }
		public override void WriteBase64(byte[] buffer, int index, int count) { writer.WriteBase64(buffer, index, count); }
		public override void WriteCData(string text) { writer.WriteCData(text); }
		public override void WriteCharEntity(char ch) { writer.WriteCharEntity(ch); }
		public override void WriteChars(char[] buffer, int index, int count) { writer.WriteChars(buffer, index, count); }
		public override void WriteComment(string text) { writer.WriteComment(text); }
		public override void WriteDocType(string name, string pubid, string sysid, string subset) { writer.WriteDocType(name, pubid, sysid, subset); }
		public override void WriteEndAttribute() { writer.WriteEndAttribute(); }
		public override void WriteEndDocument() { writer.WriteEndDocument(); }
		public override void WriteEntityRef(string name) { writer.WriteEntityRef(name); }
		public override void WriteProcessingInstruction(string name, string text) { writer.WriteProcessingInstruction(name, text); }
		public override void WriteRaw(char[] buffer, int index, int count) { writer.WriteRaw(buffer, index, count); }
		public override void WriteRaw(string data) { writer.WriteRaw(data); }
		public override void WriteStartAttribute(string prefix, string localName, string ns) { writer.WriteStartAttribute(prefix, localName, ns); }
		public override void WriteStartDocument() { writer.WriteStartDocument(); }
		public override void WriteStartDocument(bool standalone) { writer.WriteStartDocument(standalone); }
		public override void WriteStartElement(string prefix, string localName, string ns) { writer.WriteStartElement(prefix, localName, ns); }
		public override void WriteString(string text) { writer.WriteString(text); }
		public override void WriteSurrogateCharEntity(char lowChar, char highChar) { writer.WriteSurrogateCharEntity(lowChar, highChar); }
		public override void WriteWhitespace(string ws) { writer.WriteWhitespace(ws); }

		protected override void Dispose(bool disposing)
		{
			if (disposing) writer.Flush();
			base.Dispose(disposing);
		}
	}
}
