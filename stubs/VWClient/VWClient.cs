// Stand-in for the native client library's classes that ManagedJClient calls through pointers:
// HelperClass (string conversion and the allocator), VWClient (the session calls to the server),
// NativeAcl, jVWAclEntry, jVWPrincipal, jVWSearch and jVWSearchCond. Only the members 008 calls.
// The server's data lives in VWServer; fetched objects are copies that update_and_free_* writes back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public unsafe struct HelperClass
{
	public static void* @new(uint size) { return Native.Alloc(size); }
	public static void delete(void* p) { Native.Delete(p); }
	/// <summary>A NUL-terminated UTF-16 copy that the caller frees with delete.</summary>
	public char* _String(string s) { return (char*)Marshal.StringToHGlobalUni(s); }
	public char* fromCliString(string s) { return _String(s); }
}

public unsafe struct VWClient
{
	public const int DocumentNotFound = -1, CommentNotFound = -2;
	static readonly Dictionary<int, string> errors = new Dictionary<int, string>
	{
		{ 0, "No error" }, { DocumentNotFound, "Document not found" }, { CommentNotFound, "Comment not found" }
	};
	static readonly Rec errorTexts = new Rec();

	public char* get_error_text(int error)
	{
		string text;
		if (!errors.TryGetValue(error, out text))
			text = "Unknown error " + error;
		return (char*)Native.Keep(errorTexts, error.ToString(), Marshal.StringToHGlobalUni(text));
	}

	// The arrays hold the objects the caller wraps and frees on its own; these free only the array.
	public void free_jnode_array(jVWNode** a) { Native.Delete(a); }
	public void free_jdoc_array(jVWDocument** a) { Native.Delete(a); }
	public void free_jdoctype_array(jVWDocType** a) { Native.Delete(a); }
	public void free_jsearch_array(jVWSearch** a) { Native.Delete(a); }
	public void free_jcreator_array(jVWCreator** a) { Native.Delete(a); }
	public void free_jdshits_array(jVWDocQueryHit** a) { Native.Delete(a); }

	/// <summary>Adds the comment (new id written into it) or, when it has an id, replaces it.</summary>
	public int set_doc_comment(int sid, jVWDocComment* comment)
	{
		Rec c = Native.R(comment);
		if (!VWServer.Docs.ContainsKey(c.I("DocId")))
			return DocumentNotFound;
		if (c.I("Id") != 0 && !VWServer.Comments.ContainsKey(c.I("Id")))
			return CommentNotFound;
		VWServer.Save(VWServer.Comments, c);
		return 0;
	}
	public int delete_doc_comment(int sid, jVWDocComment* comment)
	{
		return VWServer.Comments.Remove(Native.I(comment, "Id")) ? 0 : CommentNotFound;
	}
	public jVWDocComment** get_all_doc_comments(int sid, jVWDocument* doc)
	{
		int id = Native.I(doc, "Id");
		return (jVWDocComment**)Native.Array(VWServer.Comments.Values.Where(c => c.I("DocId") == id).Select(c => c.Clone()).ToList());
	}
	/// <summary>
	/// Documents in nodePath (node names joined by '/'; empty for all) or below, of type docTypeName,
	/// whose index field indexName holds indexValue. The key flag is not used by this stand-in.
	/// </summary>
	public jVWDocument** get_doc_by_index(int sid, char* nodePath, char* docTypeName, char* indexName, char* indexValue, bool key)
	{
		string path = new string(nodePath).Replace('\\', '/').Trim('/'), type = new string(docTypeName);
		string name = new string(indexName), value = new string(indexValue);
		return (jVWDocument**)Native.Array(VWServer.Docs.Values.Where(d =>
			(path.Length == 0 || (VWServer.PathOf(d.I("ParentId")) + "/").StartsWith(path + "/", StringComparison.Ordinal)) && (string)((Rec)d["DocType"])["Name"] == type
			&& ((Rec)d["DocType"]).L("Indices").Any(i => (string)i["Name"] == name && i.ContainsKey("Value") && (string)i["Value"] == value))
			.Select(d => VWServer.Fetch(d, sid)).ToList());
	}
	public jVWDocument** get_doc_refs(int sid, jVWDocument* doc)
	{
		int id = Native.I(doc, "Id");
		return (jVWDocument**)Native.Array(VWServer.Refs.Where(r => r[0] == id).Select(r => VWServer.Fetch(VWServer.Docs[r[1]], sid)).ToList());
	}
}

/// <summary>A copy of the ACL of a node (for a document: of the node holding it).</summary>
public unsafe struct NativeAcl
{
	void* Me { get { fixed (NativeAcl* p = &this) return p; } }
	List<Rec> Entries { get { return Native.R(Me).L("Entries"); } }

	static NativeAcl* Load(int nodeId)
	{
		Rec acl;
		if (!VWServer.Acls.TryGetValue(VWServer.Nodes[nodeId].I("AclId"), out acl))
			acl = new Rec { { "NodeId", nodeId } };
		return (NativeAcl*)Native.Handle(acl.Clone());
	}
	public static NativeAcl* @new(jVWDocument* doc) { return Load(Native.I(doc, "ParentId")); }
	public static NativeAcl* @new(jVWNode* node) { return Load(Native.I(node, "Id")); }

	/// <summary>Writes the ACL back to the server (a new one is tied to its node) and frees it.</summary>
	public void update_and_free_jacl()
	{
		Rec acl = Native.R(Me);
		foreach (Rec e in Entries)
			if (e.I("Id") == 0)
				e["Id"] = VWServer.NewId();
		VWServer.Nodes[acl.I("NodeId")]["AclId"] = VWServer.Save(VWServer.Acls, acl);
		Native.Free(Me);
	}
	public jVWAclEntry* getEntry(jVWPrincipal* principal)
	{
		int id = Native.I(principal, "Id");
		return (jVWAclEntry*)Native.Handle(Entries.Find(e => ((Rec)e["Principal"]).I("Id") == id));
	}
	/// <summary>A new entry with no rights for the principal.</summary>
	public jVWAclEntry* newEntry(jVWPrincipal* principal)
	{
		Rec e = new Rec { { "AclId", getId() }, { "Type", 0 }, { "Principal", Native.R(principal).Clone() } };
		Entries.Add(e);
		return (jVWAclEntry*)Native.Handle(e);
	}
	public jVWAclEntry** getEntries() { return (jVWAclEntry**)Native.Array(Me, "Entries"); }
	public int getId() { return Native.I(Me, "Id"); }
	public jVWNode* getNode() { return (jVWNode*)Native.Handle(VWServer.Nodes[getNodeId()].Clone()); }
	public int getNodeId() { return Native.I(Me, "NodeId"); }
	public void removeEntry(jVWAclEntry* entry) { Entries.Remove(Native.R(entry)); }
	/// <summary>Takes copies of the other ACL's entries.</summary>
	public void set(NativeAcl* acl)
	{
		int id = getId();
		Native.Set(Me, "Entries", acl->Entries.ConvertAll(e => { Rec c = e.Clone(); c["AclId"] = id; c["Id"] = 0; return c; }));
	}
}

/// <summary>A principal's rights on an ACL; the type holds them as bits (see the can* members).</summary>
public unsafe struct jVWAclEntry
{
	void* Me { get { fixed (jVWAclEntry* p = &this) return p; } }
	int Right(int bit) { return (getType() & bit) != 0 ? 1 : 0; }

	public static jVWAclEntry* @new(NativeAcl* acl, jVWPrincipal* principal) { return acl->newEntry(principal); }
	/// <summary>Writes the entry into its ACL on the server, when that ACL is stored there, and frees it.</summary>
	public void update_and_free_jacl_entry()
	{
		Rec e = Native.R(Me), acl;
		int principal = ((Rec)e["Principal"]).I("Id");
		if (VWServer.Acls.TryGetValue(e.I("AclId"), out acl))
		{
			acl.L("Entries").RemoveAll(x => ((Rec)x["Principal"]).I("Id") == principal);
			acl.L("Entries").Add(e.Clone());
		}
		Native.Free(Me);
	}
	public int getAclId() { return Native.I(Me, "AclId"); }
	public int getId() { return Native.I(Me, "Id"); }
	public int getType() { return Native.I(Me, "Type"); }
	public void setAclId(int id) { Native.Set(Me, "AclId", id); }
	public void setId(int id) { Native.Set(Me, "Id", id); }
	public void setType(int type) { Native.Set(Me, "Type", type); }
	public void setPrincipal(jVWPrincipal* principal) { Native.Set(Me, "Principal", Native.R(principal).Clone()); }
	public int canView() { return Right(1); }
	public int canNavigate() { return Right(2); }
	public int canModify() { return Right(4); }
	public int canCreate() { return Right(8); }
	public int canDelete() { return Right(16); }
	public int canShare() { return Right(32); }
	public int canAssign() { return Right(64); }
}

/// <summary>A user or group.</summary>
public unsafe struct jVWPrincipal
{
	void* Me { get { fixed (jVWPrincipal* p = &this) return p; } }

	public static jVWPrincipal* @new() { return (jVWPrincipal*)Native.Handle(new Rec()); }
	/// <summary>Stores the principal on the server (a new one gets an id) and frees it.</summary>
	public void update_and_free_jprincipal()
	{
		VWServer.Save(VWServer.Principals, Native.R(Me));
		Native.Free(Me);
	}
	public int getId() { return Native.I(Me, "Id"); }
	public int getType() { return Native.I(Me, "Type"); }
	public char* getName() { return Native.S(Me, "Name"); }
	public void set(jVWPrincipal* principal)
	{
		foreach (KeyValuePair<string, object> f in Native.R(principal).Clone())
			Native.Set(Me, f.Key, f.Value);
	}
	public void setId(int id) { Native.Set(Me, "Id", id); }
	public void setType(int type) { Native.Set(Me, "Type", type); }
	public void setName(char* name) { Native.Set(Me, "Name", new string(name)); }
}

/// <summary>A search condition; these readers are a second set of names for the Module1 ones.</summary>
public unsafe struct jVWSearchCond
{
	void* Me { get { fixed (jVWSearchCond* p = &this) return p; } }
	public int GetCond() { return Native.I(Me, "Condition"); }
	public int GetDocTypeId() { return Native.I(Me, "DocTypeId"); }
	public int GetIndexId() { return Native.I(Me, "IndexId"); }
	public int GetSerial() { return Native.I(Me, "Serial"); }
	public char* GetValue1() { return Native.S(Me, "Value1"); }
	public char* GetValue2() { return Native.S(Me, "Value2"); }
}

/// <summary>A search definition; the arrays it hands out are its own, those handed in are copied and freed.</summary>
public unsafe struct jVWSearch
{
	void* Me { get { fixed (jVWSearch* p = &this) return p; } }
	void Set(string key, char* s) { Native.Set(Me, key, new string(s)); }

	public static jVWSearch* @new() { return (jVWSearch*)Native.Handle(new Rec()); }
	/// <summary>Saves the search on the server (a new one gets an id) and frees it.</summary>
	public void update_and_free_jsearch()
	{
		VWServer.Save(VWServer.Searches, Native.R(Me));
		Native.Free(Me);
	}
	public jVWSearchCond** getConds() { return (jVWSearchCond**)Native.Array(Me, "Conds"); }
	public jVWCreator** getCreators() { return (jVWCreator**)Native.Array(Me, "Creators"); }
	public jVWDocType** getDocTypes() { return (jVWDocType**)Native.Array(Me, "DocTypes"); }
	public void setConds(jVWSearchCond** a) { Native.Set(Me, "Conds", Native.Copies((void**)a)); }
	public void setCreators(jVWCreator** a) { Native.Set(Me, "Creators", Native.Copies((void**)a)); }
	public void setDocTypes(jVWDocType** a) { Native.Set(Me, "DocTypes", Native.Copies((void**)a)); }
	public char* getContents() { return Native.S(Me, "Contents"); }
	public char* getCreationDate1() { return Native.S(Me, "CreationDate1"); }
	public char* getCreationDate2() { return Native.S(Me, "CreationDate2"); }
	public char* getIndex() { return Native.S(Me, "Index"); }
	public char* getModifiedDate1() { return Native.S(Me, "ModifiedDate1"); }
	public char* getModifiedDate2() { return Native.S(Me, "ModifiedDate2"); }
	public char* getName() { return Native.S(Me, "Name"); }
	public char* getTreePath() { return Native.S(Me, "TreePath"); }
	public void setContents(char* s) { Set("Contents", s); }
	public void setCreationDate1(char* s) { Set("CreationDate1", s); }
	public void setCreationDate2(char* s) { Set("CreationDate2", s); }
	public void setIndex(char* s) { Set("Index", s); }
	public void setModifiedDate1(char* s) { Set("ModifiedDate1", s); }
	public void setModifiedDate2(char* s) { Set("ModifiedDate2", s); }
	public void setName(char* s) { Set("Name", s); }
	public void setTreePath(char* s) { Set("TreePath", s); }
	public int getHitListId() { return Native.I(Me, "HitListId"); }
	public int getId() { return Native.I(Me, "Id"); }
	public int getNodeId() { return Native.I(Me, "NodeId"); }
	public int getRowNo() { return Native.I(Me, "RowNo"); }
	public int getSearchAuthorCount() { return Native.I(Me, "SearchAuthorCount"); }
	public int getSearchDTCondCount() { return Native.I(Me, "SearchDTCondCount"); }
	public int getSearchDTCount() { return Native.I(Me, "SearchDTCount"); }
	public int getLastDocId() { return Native.I(Me, "LastDocId"); }
	public void setHitListId(int v) { Native.Set(Me, "HitListId", v); }
	public void setId(int v) { Native.Set(Me, "Id", v); }
	public void setNodeId(int v) { Native.Set(Me, "NodeId", v); }
	public void setRowNo(int v) { Native.Set(Me, "RowNo", v); }
	public void setSearchAuthorCount(int v) { Native.Set(Me, "SearchAuthorCount", v); }
	public void setSearchDTCondCount(int v) { Native.Set(Me, "SearchDTCondCount", v); }
	public void setSearchDTCount(int v) { Native.Set(Me, "SearchDTCount", v); }
	public void setLastDocId(int v) { Native.Set(Me, "LastDocId", v); }
	public void setFindResultWith(int v) { Native.Set(Me, "FindResultWith", v); }
	public bool isPreviousVersions() { return Native.B(Me, "PreviousVersions"); }
	public bool isSearchInComment() { return Native.B(Me, "SearchInComment"); }
	public bool isTemp() { return Native.B(Me, "Temp"); }
	public void setPreviousVersions(bool v) { Native.Set(Me, "PreviousVersions", v); }
	public void setSearchInComment(bool v) { Native.Set(Me, "SearchInComment", v); }
	public void setTemp(bool v) { Native.Set(Me, "Temp", v); }
}
