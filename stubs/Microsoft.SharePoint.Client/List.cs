// Stand-in for the CSOM lists, fields and list items (see ClientContext.cs). A list's columns are read from
// <list>/Forms/schema.xml, e.g. <List ForceCheckout="TRUE"><Field DisplayName="Due Date" Name="Due_x0020_Date"/></List>;
// every list has Title. CAML queries evaluate Eq and And over the items' stored fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
	public class CamlQuery
	{
		public string ViewXml { get; set; }
	}

	public class Field
	{
		internal Field(string title, string internalName, string staticName)
		{
			Title = title;
			InternalName = internalName;
			StaticName = staticName;
		}

		public string Title { get; }
		public string InternalName { get; }
		public string StaticName { get; }
	}

	public class FieldCollection : ClientObject
	{
		private readonly List _list;
		private List<Field> _fields = new List<Field>();

		internal FieldCollection(List list) : base(list.Context)
		{
			_list = list;
		}

		public int Count
		{
			get { return _fields.Count; }
		}

		public Field this[int index]
		{
			get { return _fields[index]; }
		}

		internal override void Retrieve()
		{
			_fields = _list.ReadFields();
		}
	}

	public class ListCollection
	{
		private readonly ClientContext _context;

		internal ListCollection(ClientContext context)
		{
			_context = context;
		}

		public List GetByTitle(string title)
		{
			// Here the title is taken as the list's folder name under the site; CSOM looks the
			// list up by its title, which can differ from the name in its URL.
			return new List(_context, ClientContext.ServerRelative(_context.Url).TrimEnd('/') + "/" + title);
		}
	}

	public class List : ClientObject
	{
		internal readonly string Url;

		internal List(ClientContext context, string serverRelativeUrl) : base(context)
		{
			Url = serverRelativeUrl;
			Fields = new FieldCollection(this);
			// A list's id: the same for every object of one library, taken from its address.
			using (var md5 = System.Security.Cryptography.MD5.Create())
				Id = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(serverRelativeUrl.ToLowerInvariant())));
		}

		public FieldCollection Fields { get; }
		public Guid Id { get; }

		internal string LocalPath
		{
			get { return Context.PathOf(Url); }
		}

		private XElement Schema
		{
			get
			{
				if (!Directory.Exists(LocalPath))
					throw new ServerException("List '" + Url + "' does not exist.");
				var file = Path.Combine(LocalPath, "Forms", "schema.xml");
				return System.IO.File.Exists(file) ? XElement.Load(file) : new XElement("List");
			}
		}

		internal bool ForceCheckout
		{
			get { return string.Equals((string)Schema.Attribute("ForceCheckout"), "TRUE", StringComparison.OrdinalIgnoreCase); }
		}

		internal List<Field> ReadFields()
		{
			var fields = new List<Field> { new Field("Title", "Title", "Title") };
			foreach (var f in Schema.Elements("Field"))
				fields.Add(new Field((string)f.Attribute("DisplayName"), (string)f.Attribute("Name"), (string)f.Attribute("StaticName") ?? (string)f.Attribute("Name")));
			return fields;
		}

		public ListItemCollection GetItems(CamlQuery query)
		{
			return new ListItemCollection(this, query);
		}
	}

	public class ListItemCollection : ClientObject, IEnumerable<ListItem>
	{
		private readonly List _list;
		private readonly CamlQuery _query;
		private List<ListItem> _items = new List<ListItem>();

		internal ListItemCollection(List list, CamlQuery query) : base(list.Context)
		{
			_list = list;
			_query = query;
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public ListItem this[int index]
		{
			get { return _items[index]; }
		}

		internal override void Retrieve()
		{
			var root = _list.LocalPath;
			if (!Directory.Exists(root))
				throw new ServerException("List '" + _list.Url + "' does not exist.");
			var where = XElement.Parse(_query.ViewXml).Descendants("Where").Elements().FirstOrDefault();
			var items = new List<ListItem>();
			// Files in every subfolder are returned and folders never are; in SharePoint a CAML
			// query without a recursive Scope returns the items of the list's root folder only,
			// folders included.
			foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
			{
				var rel = path.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
				if (Path.GetFileName(path).StartsWith(".") || rel.StartsWith("/Forms/"))
					continue;
				var item = new ListItem(Context, _list.Url + rel);
				item.Retrieve();
				if (where == null || Matches(where, item))
					items.Add(item);
			}
			_items = items;
		}

		private static bool Matches(XElement condition, ListItem item)
		{
			switch (condition.Name.LocalName)
			{
				case "And":
					return condition.Elements().All(c => Matches(c, item));
				case "Eq":
					var value = item[(string)condition.Element("FieldRef").Attribute("Name")];
					return value != null && string.Equals(value.ToString(), condition.Element("Value").Value, StringComparison.OrdinalIgnoreCase);
				// Or, Neq, Contains and the other CAML operators throw here, though SharePoint
				// evaluates them; ViewFields, OrderBy and RowLimit in the query are ignored, since
				// only Where is read.
				default:
					throw new ServerException("Unsupported CAML element " + condition.Name.LocalName);
			}
		}

		public IEnumerator<ListItem> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ListItem : ClientObject
	{
		private readonly string _fileUrl;
		private readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

		internal ListItem(ClientContext context, string fileServerRelativeUrl) : base(context)
		{
			_fileUrl = fileServerRelativeUrl;
		}

		public Dictionary<string, object> FieldValues { get; private set; } = new Dictionary<string, object>();

		public List ParentList
		{
			get { return new List(Context, ClientContext.ListUrlOf(_fileUrl)); }
		}

		public object this[string fieldName]
		{
			get { return FieldValues.TryGetValue(fieldName, out var value) ? value : null; }
			set
			{
				FieldValues[fieldName] = value;
				_changes[fieldName] = value;
			}
		}

		private string FilePath
		{
			get { return Context.PathOf(_fileUrl); }
		}

		internal override void Retrieve()
		{
			if (!System.IO.File.Exists(FilePath))
				throw new ServerException("File Not Found.");
			var values = new Dictionary<string, object> { ["FileLeafRef"] = Path.GetFileName(FilePath), ["FileRef"] = _fileUrl };
			foreach (var f in Load(FilePath).Elements("Field"))
				values[(string)f.Attribute("Name")] = f.Value;
			FieldValues = values;
		}

		/// <summary>Queues the values set since the last update; a column the list lacks fails the query.</summary>
		public void Update()
		{
			var changes = _changes.ToArray();
			_changes.Clear();
			Context.Enqueue(() =>
			{
				var columns = ParentList.ReadFields().Select(f => f.InternalName).ToList();
				var unknown = changes.FirstOrDefault(c => !columns.Contains(c.Key));
				if (unknown.Key != null)
					throw new ServerException("Column '" + unknown.Key + "' does not exist. It may have been deleted by another user.");
				var item = Load(FilePath);
				foreach (var c in changes)
				{
					item.Elements("Field").Where(f => (string)f.Attribute("Name") == c.Key).Remove();
					item.Add(new XElement("Field", new XAttribute("Name", c.Key), c.Value == null ? "" : c.Value.ToString()));
				}
				item.Save(SidecarOf(FilePath));
			});
		}

		private static string SidecarOf(string path)
		{
			return Path.Combine(Path.GetDirectoryName(path), "." + Path.GetFileName(path) + ".item");
		}

		private static XElement Load(string path)
		{
			var sidecar = SidecarOf(path);
			return System.IO.File.Exists(sidecar) ? XElement.Load(sidecar) : new XElement("Item");
		}

		internal static CheckOutType ReadCheckOut(string path)
		{
			var value = (string)Load(path).Attribute("CheckOutType");
			return value == null ? CheckOutType.None : (CheckOutType)Enum.Parse(typeof(CheckOutType), value);
		}

		internal static void WriteCheckOut(string path, CheckOutType type)
		{
			var item = Load(path);
			item.SetAttributeValue("CheckOutType", type == CheckOutType.None ? null : type.ToString());
			item.Save(SidecarOf(path));
		}
	}
}
