// Stand-in for the document-management server behind the native client library: its data kept in
// memory (folder tree, document types with index fields, documents with comments and references,
// principals, ACLs, saved searches). The public members let a test or a host seed it.
using System.Collections.Generic;
using System.Linq;

public static unsafe class VWServer
{
	internal static readonly Dictionary<int, Rec> Nodes = new Dictionary<int, Rec>();
	internal static readonly Dictionary<int, Rec> DocTypes = new Dictionary<int, Rec>();
	internal static readonly Dictionary<int, Rec> Docs = new Dictionary<int, Rec>();
	internal static readonly Dictionary<int, Rec> Comments = new Dictionary<int, Rec>();
	internal static readonly Dictionary<int, Rec> Principals = new Dictionary<int, Rec>();
	internal static readonly Dictionary<int, Rec> Acls = new Dictionary<int, Rec>();
	internal static readonly Dictionary<int, Rec> Searches = new Dictionary<int, Rec>();
	internal static readonly List<int[]> Refs = new List<int[]>();
	static int lastId;

	internal static int NewId() { return ++lastId; }

	/// <summary>Stores a copy under its id, giving it a new id when it has none.</summary>
	internal static int Save(Dictionary<int, Rec> table, Rec r)
	{
		int id = r.I("Id");
		if (id == 0)
			r["Id"] = id = NewId();
		table[id] = r.Clone();
		return id;
	}

	/// <summary>Path of a node: the names from the top of the tree down, joined by '/'.</summary>
	internal static string PathOf(int nodeId)
	{
		Rec node;
		if (!Nodes.TryGetValue(nodeId, out node))
			return "";
		string parent = PathOf(node.I("ParentId"));
		return parent.Length == 0 ? (string)node["Name"] : parent + "/" + node["Name"];
	}

	/// <summary>A document as a session fetches it: a copy with its current comment and reference counts.</summary>
	internal static Rec Fetch(Rec doc, int sid)
	{
		Rec copy = doc.Clone();
		int id = doc.I("Id");
		copy["SessionId"] = sid;
		copy["CommentCount"] = Comments.Values.Count(c => c.I("DocId") == id);
		copy["RefCount"] = Refs.Count(r => r[0] == id);
		return copy;
	}

	public static int AddNode(int parentId, string name)
	{
		return Save(Nodes, new Rec { { "ParentId", parentId }, { "Name", name } });
	}
	/// <summary>A document type whose index fields get the given names; the first one is its key.</summary>
	public static int AddDocType(string name, params string[] indexNames)
	{
		Rec type = new Rec { { "Name", name } };
		for (int i = 0; i < indexNames.Length; i++)
			type.L("Indices").Add(new Rec { { "Id", NewId() }, { "Order", i }, { "Name", indexNames[i] }, { "Key", i == 0 } });
		return Save(DocTypes, type);
	}
	/// <summary>A document in a node, holding its type with the given index values in field order.</summary>
	public static int AddDocument(int nodeId, int docTypeId, string name, int pages, string version, params string[] indexValues)
	{
		Rec type = DocTypes[docTypeId].Clone();
		for (int i = 0; i < indexValues.Length; i++)
			type.L("Indices")[i]["Value"] = indexValues[i];
		return Save(Docs, new Rec { { "ParentId", nodeId }, { "DocType", type }, { "Name", name }, { "PageCount", pages }, { "Version", version } });
	}
	public static void AddRef(int docId, int refDocId)
	{
		Refs.Add(new[] { docId, refDocId });
	}
	public static int AddPrincipal(string name, int type)
	{
		return Save(Principals, new Rec { { "Name", name }, { "Type", type } });
	}
	/// <summary>Native copies, which the caller owns, of a node, a document type and all principals.</summary>
	public static jVWNode* Node(int id) { return (jVWNode*)Native.Handle(Nodes[id].Clone()); }
	public static jVWDocType* DocType(int id) { return (jVWDocType*)Native.Handle(DocTypes[id].Clone()); }
	public static jVWPrincipal** ListPrincipals() { return (jVWPrincipal**)Native.Array(Principals.Values.Select(p => p.Clone()).ToList()); }
}
