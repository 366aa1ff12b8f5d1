// Stand-in for the native client library's global functions (the C++/CLI module functions that
// ManagedJClient calls as Module1.*): the allocator and the accessors of nodes, index fields,
// document types, documents, comments, creators and search conditions. Only the members 008 calls.
using System.Collections.Generic;

public unsafe struct jVWNode { }
public unsafe struct jVWIndex { }
public unsafe struct jVWDocType { }
public unsafe struct jVWDocument { }
public unsafe struct jVWDocComment { }
public unsafe struct jVWCreator { }
public unsafe struct jVWDocQueryHit { }

public static unsafe class Module1
{
	public static void* @new(uint size) { return Native.Alloc(size); }
	public static void delete(void* p) { Native.Delete(p); }

	// jVWNode
	public static void deletejVWNode(jVWNode* p) { Native.Free(p); }
	public static int getId(jVWNode* p) { return Native.I(p, "Id"); }
	public static int getParentId(jVWNode* p) { return Native.I(p, "ParentId"); }
	public static int getStorageId(jVWNode* p) { return Native.I(p, "StorageId"); }
	public static int getServerId(jVWNode* p) { return Native.I(p, "ServerId"); }
	public static int getAclId(jVWNode* p) { return Native.I(p, "AclId"); }
	public static int getType(jVWNode* p) { return Native.I(p, "Type"); }
	public static int getSessionId(jVWNode* p) { return Native.I(p, "SessionId"); }
	public static char* getName(jVWNode* p) { return Native.S(p, "Name"); }
	public static char* getDescription(jVWNode* p) { return Native.S(p, "Description"); }
	public static void setId(jVWNode* p, int v) { Native.Set(p, "Id", v); }
	public static void setParentId(jVWNode* p, int v) { Native.Set(p, "ParentId", v); }
	public static void setStorageId(jVWNode* p, int v) { Native.Set(p, "StorageId", v); }
	public static void setServerId(jVWNode* p, int v) { Native.Set(p, "ServerId", v); }
	public static void setAclId(jVWNode* p, int v) { Native.Set(p, "AclId", v); }
	public static void setType(jVWNode* p, int v) { Native.Set(p, "Type", v); }
	public static void setSessionId(jVWNode* p, int v) { Native.Set(p, "SessionId", v); }
	public static void setName(jVWNode* p, char* s) { Native.Set(p, "Name", new string(s)); }
	public static void setDescription(jVWNode* p, char* s) { Native.Set(p, "Description", new string(s)); }

	// jVWIndex: an index field of a document type, with the value it holds for a document
	public static jVWIndex* newjVWIndex(int id) { return (jVWIndex*)Native.Handle(new Rec { { "Id", id } }); }
	public static void deletejVWIndex(jVWIndex* p) { Native.Free(p); }
	public static int getIndexId(jVWIndex* p) { return Native.I(p, "Id"); }
	public static int getOrder(jVWIndex* p) { return Native.I(p, "Order"); }
	public static int getType(jVWIndex* p) { return Native.I(p, "Type"); }
	public static int getCounter(jVWIndex* p) { return Native.I(p, "Counter"); }
	public static char* getIndexName(jVWIndex* p) { return Native.S(p, "Name"); }
	public static char* getMask(jVWIndex* p) { return Native.S(p, "Mask"); }
	public static char* getValue(jVWIndex* p) { return Native.S(p, "Value"); }
	public static char* getActivationValue(jVWIndex* p) { return Native.S(p, "ActValue"); }
	public static char* getActivationDefault(jVWIndex* p) { return Native.S(p, "ActDef"); }
	public static char* getDescription(jVWIndex* p) { return Native.S(p, "Description"); }
	public static bool isKey(jVWIndex* p) { return Native.B(p, "Key"); }
	public static bool isRequired(jVWIndex* p) { return Native.B(p, "Required"); }
	public static bool isReadOnly(jVWIndex* p) { return Native.B(p, "ReadOnly"); }
	public static bool isSystem(jVWIndex* p) { return Native.B(p, "System"); }
	public static bool isUnique(jVWIndex* p) { return Native.B(p, "Unique"); }
	public static void setValue(jVWIndex* p, char* s) { Native.Set(p, "Value", new string(s)); }
	public static void setActivationValue(jVWIndex* p, char* s) { Native.Set(p, "ActValue", new string(s)); }
	public static void setOrder(jVWIndex* p, int v) { Native.Set(p, "Order", v); }
	public static void setType(jVWIndex* p, int v) { Native.Set(p, "Type", v); }

	// jVWDocType
	public static jVWDocType* newjVWDocType(int id, char* name) { return (jVWDocType*)Native.Handle(new Rec { { "Id", id }, { "Name", new string(name) } }); }
	public static void deletejVWDocType(jVWDocType* p) { Native.Free(p); }
	public static int getDocTypeId(jVWDocType* p) { return Native.I(p, "Id"); }
	public static char* getDocTypeName(jVWDocType* p) { return Native.S(p, "Name"); }
	public static char* getTo(jVWDocType* p) { return Native.S(p, "To"); }
	public static char* getCc(jVWDocType* p) { return Native.S(p, "Cc"); }
	public static char* getSubject(jVWDocType* p) { return Native.S(p, "Subject"); }
	public static bool getEnableTextSearch(jVWDocType* p) { return Native.B(p, "EnableTextSearch"); }
	public static void setId(jVWDocType* p, int v) { Native.Set(p, "Id", v); }
	public static void setName(jVWDocType* p, char* s) { Native.Set(p, "Name", new string(s)); }
	/// <summary>The type's index fields as 4-byte handles ending in 0, kept by the type.</summary>
	public static jVWIndex** getIndices(jVWDocType* p)
	{
		List<Rec> indices = Native.R(p).L("Indices");
		int* a = (int*)Native.Alloc((uint)(indices.Count + 1) * 4);
		for (int i = 0; i < indices.Count; i++)
			a[i] = (int)Native.Handle(indices[i]);
		a[indices.Count] = 0;
		return (jVWIndex**)Native.Keep(Native.R(p), "#Indices", (System.IntPtr)a);
	}
	/// <summary>Takes copies of the fields in a 4-byte handle array ending in 0, and frees the array.</summary>
	public static void setIndices(jVWDocType* p, jVWIndex** value)
	{
		List<Rec> indices = new List<Rec>();
		for (int* a = (int*)value; *a != 0; a++)
			indices.Add(Native.R((void*)*a).Clone());
		Native.Set(p, "Indices", indices);
		Native.Delete(value);
	}

	// jVWDocument
	public static jVWDocument* newjVWDocument() { return (jVWDocument*)Native.Handle(new Rec()); }
	public static void deletejVWDocument(jVWDocument* p) { Native.Free(p); }
	public static int getDocId(jVWDocument* p) { return Native.I(p, "Id"); }
	public static int getDocParentId(jVWDocument* p) { return Native.I(p, "ParentId"); }
	public static int getDocSessionId(jVWDocument* p) { return Native.I(p, "SessionId"); }
	public static int getCommentCount(jVWDocument* p) { return Native.I(p, "CommentCount"); }
	public static int getRefCount(jVWDocument* p) { return Native.I(p, "RefCount"); }
	public static int getPageCount(jVWDocument* p) { return Native.I(p, "PageCount"); }
	/// <summary>The document's own type, holding the document's index values.</summary>
	public static jVWDocType* getDocType(jVWDocument* p)
	{
		Rec doc = Native.R(p);
		if (!doc.ContainsKey("DocType"))
			doc["DocType"] = new Rec();
		return (jVWDocType*)Native.Handle((Rec)doc["DocType"]);
	}
	public static char* getDocName(jVWDocument* p) { return Native.S(p, "Name"); }
	public static char* getDocCreator(jVWDocument* p) { return Native.S(p, "Creator"); }
	public static char* getCreationDate(jVWDocument* p) { return Native.S(p, "CreationDate"); }
	public static char* getModifyDate(jVWDocument* p) { return Native.S(p, "ModifyDate"); }
	public static char* getDocVersion(jVWDocument* p) { return Native.S(p, "Version"); }
	public static char* getVRComment(jVWDocument* p) { return Native.S(p, "VRComment"); }
	public static char* getDocTag(jVWDocument* p) { return Native.S(p, "Tag"); }
	public static char* getDocLocation(jVWDocument* p) { return Native.S(p, "Location"); }
	public static double getLastModifyDate(jVWDocument* p) { return Native.D(p, "LastModifyDate"); }
	public static double getDocSize(jVWDocument* p) { return Native.D(p, "Size"); }
	public static bool isNotificationPresent(jVWDocument* p) { return Native.B(p, "Notification"); }
	public static void setDocId(jVWDocument* p, int v) { Native.Set(p, "Id", v); }
	public static void setDocParentId(jVWDocument* p, int v) { Native.Set(p, "ParentId", v); }
	public static void setDocSessionId(jVWDocument* p, int v) { Native.Set(p, "SessionId", v); }
	public static void setPageCount(jVWDocument* p, int v) { Native.Set(p, "PageCount", v); }
	public static void setCommentCount(jVWDocument* p, int v) { Native.Set(p, "CommentCount", v); }
	public static void setRefCount(jVWDocument* p, int v) { Native.Set(p, "RefCount", v); }
	public static void setDocType(jVWDocument* p, jVWDocType* t) { Native.Set(p, "DocType", Native.R(t).Clone()); }
	/// <summary>Makes p a copy of doc.</summary>
	public static void set(jVWDocument* p, jVWDocument* doc)
	{
		Rec target = Native.R(p);
		target.Clear();
		foreach (KeyValuePair<string, object> f in Native.R(doc).Clone())
			target[f.Key] = f.Value;
	}
	public static void setDocName(jVWDocument* p, char* s) { Native.Set(p, "Name", new string(s)); }
	public static void setDocCreator(jVWDocument* p, char* s) { Native.Set(p, "Creator", new string(s)); }
	public static void setCreationDate(jVWDocument* p, char* s) { Native.Set(p, "CreationDate", new string(s)); }
	public static void setModifyDate(jVWDocument* p, char* s) { Native.Set(p, "ModifyDate", new string(s)); }
	public static void setDocVersion(jVWDocument* p, char* s) { Native.Set(p, "Version", new string(s)); }
	public static void setVRComment(jVWDocument* p, char* s) { Native.Set(p, "VRComment", new string(s)); }
	public static void setDocLocation(jVWDocument* p, char* s) { Native.Set(p, "Location", new string(s)); }
	public static void setRoomName(jVWDocument* p, char* s) { Native.Set(p, "RoomName", new string(s)); }

	// jVWDocComment
	public static jVWDocComment* newjVWDocComment() { return (jVWDocComment*)Native.Handle(new Rec()); }
	public static void deletejVWDocComment(jVWDocComment* p) { Native.Free(p); }
	public static char* getComment(jVWDocComment* p) { return Native.S(p, "Comment"); }
	public static char* getTimeStamp(jVWDocComment* p) { return Native.S(p, "TimeStamp"); }
	public static char* getUser(jVWDocComment* p) { return Native.S(p, "User"); }
	public static int getDocId_Comment(jVWDocComment* p) { return Native.I(p, "DocId"); }
	public static int getId_Comment(jVWDocComment* p) { return Native.I(p, "Id"); }
	public static bool getPublicComment(jVWDocComment* p) { return Native.B(p, "Public"); }
	public static void setComment(jVWDocComment* p, char* s) { Native.Set(p, "Comment", new string(s)); }
	public static void setTimeStamp(jVWDocComment* p, char* s) { Native.Set(p, "TimeStamp", new string(s)); }
	public static void setUser(jVWDocComment* p, char* s) { Native.Set(p, "User", new string(s)); }
	public static void setDocId_Comment(jVWDocComment* p, int v) { Native.Set(p, "DocId", v); }
	public static void setId_Comment(jVWDocComment* p, int v) { Native.Set(p, "Id", v); }
	public static void setPublicComment(jVWDocComment* p, bool v) { Native.Set(p, "Public", v); }

	// jVWCreator
	public static jVWCreator* newjVWCreator(int id) { return (jVWCreator*)Native.Handle(new Rec { { "Id", id } }); }
	public static void deletejVWCreator(jVWCreator* p) { Native.Free(p); }
	public static int getCreatorId(jVWCreator* p) { return Native.I(p, "Id"); }
	public static char* getCreatorName(jVWCreator* p) { return Native.S(p, "Name"); }
	public static void setCreatorId(jVWCreator* p, int v) { Native.Set(p, "Id", v); }
	public static void setCreatorName(jVWCreator* p, char* s) { Native.Set(p, "Name", new string(s)); }

	// jVWSearchCond
	public static jVWSearchCond* newjVWSearchCond() { return (jVWSearchCond*)Native.Handle(new Rec()); }
	public static void deletejVWSearchCond(jVWSearchCond* p) { Native.Free(p); }
	public static int getCondition(jVWSearchCond* p) { return Native.I(p, "Condition"); }
	public static int getDocTypeId(jVWSearchCond* p) { return Native.I(p, "DocTypeId"); }
	public static int getIndexId(jVWSearchCond* p) { return Native.I(p, "IndexId"); }
	public static int getSerial(jVWSearchCond* p) { return Native.I(p, "Serial"); }
	public static char* getValue1(jVWSearchCond* p) { return Native.S(p, "Value1"); }
	public static char* getValue2(jVWSearchCond* p) { return Native.S(p, "Value2"); }
	public static void setCondition(jVWSearchCond* p, int v) { Native.Set(p, "Condition", v); }
	public static void setDocTypeId(jVWSearchCond* p, int v) { Native.Set(p, "DocTypeId", v); }
	public static void setIndexId(jVWSearchCond* p, int v) { Native.Set(p, "IndexId", v); }
	public static void setSerial(jVWSearchCond* p, int v) { Native.Set(p, "Serial", v); }
	public static void setValue1(jVWSearchCond* p, char* s) { Native.Set(p, "Value1", new string(s)); }
	public static void setValue2(jVWSearchCond* p, char* s) { Native.Set(p, "Value2", new string(s)); }
}
