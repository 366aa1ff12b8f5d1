/*
 * Wraps native objects (nodes, indices, document types, documents, comments, creators and search
 * conditions) in managed IDisposable classes whose getters and setters forward the held pointer to
 * matching Module1 functions. Each wrapper either adopts a native pointer it is given or creates
 * one through a Module1 factory, and also allocates a HelperClass that turns managed strings into
 * temporary native buffers for the setters. Dispose(true) frees both the native object and the
 * helper, and a non-null helper pointer marks a wrapper as not yet disposed. The Array classes are
 * plain ArrayList holders with bounds-checked lookup. Index lists cross the boundary as
 * zero-terminated runs of 4-byte pointers, read in getIndices and built in setIndices.
 */
using System;
using System.Collections;
namespace ManagedJClient
{

	/// <summary>
	/// Carries a function name, a numeric error code and a description. The base Exception is built
	/// with no arguments, so Message does not contain these values; callers read them through the
	/// three getters.
	/// </summary>
	public class VWCException	: Exception

	{
		private	string m_sFunction;
		private	int m_lErrCode;
		private	String m_ErrorDescription;

		public VWCException(String sFunction, int ErrorCode, String ErrorDesc)
		{
			m_sFunction = sFunction;
			m_lErrCode = ErrorCode;
			m_ErrorDescription = ErrorDesc;
		}

		public String GetFunction()
		{
			return m_sFunction;
		}

		public String GetErrorDescription()
		{
			return m_ErrorDescription;
		}

		public int GetErrorCode()
		{
			return m_lErrCode;
		}
	}


	
/// <summary>
/// Owns one native node and one HelperClass; every getter and setter passes unManagedNode straight
/// to Module1 without checking it for null.
/// </summary>
public class JVWNode : IDisposable
{
/// <summary>
/// Null only when built with the parameterless constructor; Dispose deletes it when it is non-null
/// and does not reset it afterwards.
/// </summary>
private unsafe jVWNode* unManagedNode;
/// <summary>
/// Allocated in every constructor and freed by Dispose, which then sets it to null; that null is
/// what stops a second Dispose from freeing anything again.
/// </summary>
private unsafe HelperClass* h;

/// <summary>
/// Adopts the given pointer: Dispose later passes it to deletejVWNode, so only hand in a node this
/// wrapper may free.
/// </summary>
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWNode(jVWNode * node)
{
	unManagedNode = (node);
	h = (HelperClass*)Module1.@new(1u);
}

/// <summary>
/// Starts with no native node, so getters and setters pass null to Module1, and Dispose skips
/// deletejVWNode and frees only the helper.
/// </summary>
unsafe public JVWNode()
{
	unManagedNode = null;
	h = (HelperClass*)Module1.@new(1u);
}

unsafe void NativeDispose()
{
	if(unManagedNode != null)
	{
		Module1.deletejVWNode(unManagedNode);
	}
	
	Module1.delete( h);
}

/// <summary>
/// Returns the raw pointer without giving up ownership; the value stays unchanged after Dispose.
/// </summary>
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWNode* GetjNode()
{
	return unManagedNode;
}


unsafe public	int		getId()
{
	return (Module1.getId(unManagedNode));
}
unsafe public	int		getParentId()
{
	return ( Module1.getParentId( unManagedNode));
}
unsafe public	int		getStorageId()
{
	return ( Module1.getStorageId( unManagedNode));
}
unsafe public	int		getServerId()
{
	return ( Module1.getServerId( unManagedNode));
}
unsafe public	int		getAclId()
{
	return ( Module1.getAclId( unManagedNode));
}
unsafe public	int		getType()
{
	return ( Module1.getType( unManagedNode));
}
/// <summary>
/// new String(char*) copies the zero-terminated native characters into a new managed string, so
/// later native changes don't alter the returned value.
/// </summary>
unsafe public	String	getName()
{
	return ( new String( Module1.getName( unManagedNode)));
}
unsafe public	String	getDescription()
{
	return ( new String( Module1.getDescription( unManagedNode)));
}
unsafe public	int		getSessionId()
{
	return ( Module1.getSessionId( unManagedNode));
}
unsafe public	void   setId(int id)
{
	Module1.setId(unManagedNode, id);
}
unsafe public	void	setParentId(int parentId)
{
	Module1.setParentId( unManagedNode, parentId);
}
unsafe public	void	setStorageId(int storageId)
{
	Module1.setStorageId( unManagedNode, storageId);
}
unsafe public	void	setServerId(int serverId)
{
	Module1.setServerId( unManagedNode, serverId);
}
unsafe public	void	setAclId(int aclId)
{
	Module1.setAclId( unManagedNode, aclId);
}
unsafe public	void	setType(int type)
{
	Module1.setType( unManagedNode, type);
}
/// <summary>
/// _String makes a native copy of the managed string, Module1.setName receives it, and the copy is
/// deleted right after the call, so the native setter cannot keep that pointer for later use.
/// </summary>
unsafe public	void	setName(String name)
{
	char* szTtmpStr = h->_String( name);
	Module1.setName( unManagedNode, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setDescription(String description)
{
	char* szTtmpStr = h->_String( description);
	Module1.setDescription( unManagedNode, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setSessionId(int sessionId)
{
	 Module1.setSessionId( unManagedNode, sessionId);
}




/// <summary>
/// Native memory is freed only on an explicit Dispose; there is no finalizer, so an object that is
/// never disposed leaks. A second Dispose frees nothing.
/// </summary>
unsafe protected virtual void Dispose(bool disposing)
{
	// Dispose(false) does nothing, so native memory is released only through the public Dispose.
	if (disposing && h != null)
	{
		if(unManagedNode != null)
		{
			Module1.deletejVWNode(unManagedNode);
		}
		
		Module1.delete( h);
		h = null;
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Same ownership scheme as JVWNode, except that Dispose passes the index pointer to deletejVWIndex
/// without a null check.
/// </summary>
public class JVWIndex : IDisposable
{
private unsafe jVWIndex* unmanagedjVWIndex;
private unsafe HelperClass* h;

/// <summary>
/// Also used by getIndices to wrap pointers read from a native index list; disposing such a wrapper
/// deletes that list's entry.
/// </summary>
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWIndex(jVWIndex* index)
{
	unmanagedjVWIndex = (index);
	h = (HelperClass*)Module1.@new(1u);
}

/// <summary>
/// The int argument is passed to newjVWIndex.
/// </summary>
unsafe public JVWIndex(int  lId)
{
	unmanagedjVWIndex = ( Module1.newjVWIndex(lId));
	h = (HelperClass*)Module1.@new(1u);
}

unsafe void NativeDispose()
{
	Module1.deletejVWIndex( unmanagedjVWIndex);
	Module1.delete( h);
}

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWIndex* GetjIndex()
{
	return unmanagedjVWIndex;
}


unsafe public	int		getId()
{
	return ( Module1.getIndexId( unmanagedjVWIndex));
}
unsafe public	int		getOrder()
{
	return ( Module1.getOrder( unmanagedjVWIndex));
}
unsafe public	String	getName()
{
	return ( new String( Module1.getIndexName( unmanagedjVWIndex)));
}
/// <summary>
/// Returns a new empty list on every call and never reads the native index.
/// </summary>
unsafe public	ArrayList	getDef()
{
	return ( new ArrayList(0));
}
unsafe public String	getMask()
{
	return ( new String( Module1.getMask( unmanagedjVWIndex)));
}
unsafe public String	getValue()
{
	return ( new String( Module1.getValue( unmanagedjVWIndex)));
}
unsafe public String	getActValue()
{
	return ( new String( Module1.getActivationValue( unmanagedjVWIndex)));
}
unsafe public	String	getActDef()
{
	return ( new String( Module1.getActivationDefault( unmanagedjVWIndex)));
}
unsafe public	String	getDescription()
{
	return ( new String( Module1.getDescription( unmanagedjVWIndex)));
}
unsafe public	int		getType()
{
	return ( Module1.getType( unmanagedjVWIndex));
}
unsafe public	int		getCounter()
{
	return ( Module1.getCounter( unmanagedjVWIndex));
}
/// <summary>
/// The result comes straight from Module1.isKey; isRequired, isReadOnly, isSystem and isUnique
/// below follow the same pattern.
/// </summary>
unsafe public	bool	isKey()
{
	return ( Module1.isKey( unmanagedjVWIndex));
}
unsafe public	bool	isRequired()
{
	return ( Module1.isRequired( unmanagedjVWIndex));
}
unsafe public	bool	isReadOnly()
{
	return ( Module1.isReadOnly( unmanagedjVWIndex));
}
unsafe public	bool	isSystem()
{
	return ( Module1.isSystem( unmanagedjVWIndex));
}
unsafe public	bool	isUnique()
{
	return ( Module1.isUnique( unmanagedjVWIndex));
}
unsafe public	void	setValue(String value)
{
	char* szTtmpStr = h->_String( value);
	Module1.setValue( unmanagedjVWIndex, szTtmpStr); Module1.delete( szTtmpStr);
}
/// <summary>
/// Uses the same temporary-buffer pattern as setValue: the native copy lives only for the duration
/// of setActivationValue.
/// </summary>
unsafe public	void	setActValue(String actValue)
{
	char* szTtmpStr = h->_String( actValue);
	Module1.setActivationValue( unmanagedjVWIndex, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setOrder(int order)
{
	Module1.setOrder( unmanagedjVWIndex, order);
}
unsafe public	void	setType(int type)
{
	Module1.setType( unmanagedjVWIndex, type);
}




unsafe protected virtual void Dispose(bool disposing)
{
	// Unlike JVWNode, the index pointer is passed to deletejVWIndex without a null check.
	if (disposing && h != null)
	{

		Module1.deletejVWIndex( unmanagedjVWIndex);
		Module1.delete( h);
		h = null;
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Keeps references only; it never disposes the nodes it holds, and Add accepts null and
/// duplicates.
/// </summary>
public class JVWNodeArray
{
	ArrayList list;
	public JVWNodeArray()
	{
		list = new ArrayList();
	}

	public void	Add(JVWNode  node)
	{
		list.Add(node);
	}

	public	int		getSize()
	{
		return list.Count;
	}
	
	/// <summary>
	/// Any index outside 0..Count-1, negative included, gives null instead of an exception.
	/// </summary>
	public	JVWNode GetAt(int i)
	{
		if(i>=0 && i<list.Count)
		{
			return ((JVWNode) list[i]);
		}
		return null ;
	}

}
public class JVWIndexArray
{
	ArrayList list;
	public JVWIndexArray()
	{
		list = new ArrayList();
	}

	public void	Add(JVWIndex  index)
	{
		list.Add(index);
	}

	public	int		getSize()
	{
		return list.Count;
	}
	
	public	JVWIndex GetAt(int i)
	{
		if(i>=0 && i<list.Count)
		{
			return ((JVWIndex) list[i]);
		}
		return null ;
	}

}
/// <summary>
/// Wraps a native document type; besides the pointer and helper it remembers the last native index
/// list read by getIndices.
/// </summary>
public class JVWDocType : IDisposable
{
private unsafe jVWDocType* unmanagedjVWDocType;
private unsafe HelperClass* h;
/// <summary>
/// Set by getIndices and cleared by Dispose; the list itself is not freed here.
/// </summary>
private unsafe jVWIndex** m_indices;

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWDocType(jVWDocType* doc)
{
	unmanagedjVWDocType = (doc);
	h = (HelperClass*)Module1.@new(1u);
	m_indices = null;
}

/// <summary>
/// The helper must exist before the name can be converted, which is why it is allocated first; the
/// converted name is deleted once newjVWDocType has returned.
/// </summary>
unsafe public JVWDocType(int  lID, String name)
{
	
	h = (HelperClass*)Module1.@new(1u);
	char* sNamePtr = h->_String( name);
	unmanagedjVWDocType = ( Module1.newjVWDocType(lID, sNamePtr));
	Module1.delete( sNamePtr);
	
	m_indices = null;
}

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWDocType* GetjDocType()
{
	return unmanagedjVWDocType;
}

unsafe void NativeDispose()
{
	Module1.deletejVWDocType( unmanagedjVWDocType);
	m_indices = null;
	Module1.delete( h);
}

unsafe public	int		getId()
{
	return ( Module1.getDocTypeId( unmanagedjVWDocType));
}
unsafe public	String	getName()
{
	return ( new String( Module1.getDocTypeName( unmanagedjVWDocType)));
}
/// <summary>
/// Each returned JVWIndex wraps a pointer taken from the native list, so disposing one passes that
/// same pointer to deletejVWIndex.
/// </summary>
unsafe public	JVWIndexArray	getIndices()
{
	m_indices = Module1.getIndices( unmanagedjVWDocType);
	int ind;
	int i = 0;
	JVWIndexArray indexArray = new JVWIndexArray();
	// When the very first entry is zero the loop never runs and an empty array is returned.
	if ( *((int*)m_indices) != 0)
	{
		// The native index list is a run of 4-byte pointers ended by a zero entry; i steps by 4
		// bytes, so i = 8 reads the third entry.
		ind = *((int*)((long)m_indices + i));
		do
		{
			// Each pointer value wraps the index object the native array holds.
			JVWIndex index  = new JVWIndex( (jVWIndex*)ind);
			indexArray.Add(index);
			i+=4;
			ind = *((int*)((long)m_indices + i));
		}while(ind != 0);
	}
	return indexArray;
}
unsafe public	bool	getEnableTextSearch()
{
	return ( Module1.getEnableTextSearch(unmanagedjVWDocType));
}
unsafe public	void	setId(int id)
{
	Module1.setId( unmanagedjVWDocType, id);
}
unsafe public	void	setName(String  str)
{
	char* szTtmpStr = h->_String( str);
	Module1.setName( unmanagedjVWDocType, szTtmpStr); Module1.delete( szTtmpStr);
}
/// <summary>
/// Builds a native zero-terminated pointer array from the managed wrappers and hands it to
/// Module1.setIndices.
/// </summary>
unsafe public	void	setIndices(JVWIndexArray iArray)
{
	int ct = 0;

	{
		// One slot per index plus the terminator, 4 bytes each: 3 indices give 4 slots, so 16
		// bytes; if the count is above 0x3fffffff, the request is 0xffffffff instead of a product
		// that overflows uint.
		uint size = (uint)(iArray.getSize() + 1);
		if (size <= 0x3fffffff)
			size = size * 4;
		else
			size = 0xffffffff;
		jVWIndex** value = (jVWIndex**)Module1.@new( size);
		// Slot ct sits at byte offset ct*4 and holds the wrapper's native pointer cast to int;
		// with 3 indices they go to offsets 0, 4 and 8 and the zero terminator to 12.
		for(ct = 0; ct<iArray.getSize() ; ct++)
		{
			*((int*)(( long)value+(ct * 4))) = (int)iArray.GetAt(ct).GetjIndex();
		}
		*(uint*)(ct * 4 + (long)value) = 0;
		// The buffer is handed to setIndices and not deleted here, and the JVWIndex wrappers in
		// iArray still own their native indices.
		Module1.setIndices(unmanagedjVWDocType, (jVWIndex**)value);
	}
}
unsafe public	String	getTo()
{
	return ( new String( Module1.getTo( unmanagedjVWDocType)));
}
unsafe public	String	getCc()
{
	return ( new String( Module1.getCc( unmanagedjVWDocType)));
}
unsafe public	String	getSubject()
{
	return ( new String( Module1.getSubject( unmanagedjVWDocType)));
}



/// <summary>
/// Clears m_indices together with the native doc type and the helper, so a later getIndices call
/// starts from a fresh read.
/// </summary>
unsafe protected virtual void Dispose(bool disposing)
{
	if (disposing && h != null)
	{
		Module1.deletejVWDocType( unmanagedjVWDocType);
		m_indices = null;
		Module1.delete( h);
		h = null;
		
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Same contract as JVWNodeArray: references only, null for an out-of-range index, no disposal of
/// elements.
/// </summary>
public class JVWDocTypeArray
{
	ArrayList list;
	public JVWDocTypeArray()
	{
		list = new ArrayList();
	}

	public void	Add(JVWDocType  index)
	{
		list.Add(index);
	}

	public	int		getSize()
	{
		return list.Count;
	}
	
	public JVWDocType GetAt(int i)
	{
		if(i>=0 && i<list.Count)
		{
			return ((JVWDocType) list[i]);
		}
		return null ;
	}

}
/// <summary>
/// Wraps a native document; Dispose passes the pointer to deletejVWDocument without a null check.
/// </summary>
public class JVWDocument : IDisposable
{
private unsafe jVWDocument* unmanagedjVWDocument;
private unsafe HelperClass* h;

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWDocument(jVWDocument* doc)
{
	unmanagedjVWDocument = ( doc);
	h = (HelperClass*)Module1.@new(1u);
}

unsafe public JVWDocument()
{
	unmanagedjVWDocument = ( Module1.newjVWDocument());
	h = (HelperClass*)Module1.@new(1u);
}

unsafe void NativeDispose()
{
	Module1.deletejVWDocument( unmanagedjVWDocument);
	Module1.delete( h);
}

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWDocument* GetjDocument()
{
	return unmanagedjVWDocument;
}

unsafe public	int		getId()
{
	return ( Module1.getDocId( unmanagedjVWDocument));
}
unsafe public	int		getParentId()
{
	return ( Module1.getDocParentId( unmanagedjVWDocument));
}
/// <summary>
/// Reads the id and name of the document's native type and builds a wrapper through the (int,
/// String) constructor, so the result holds the pointer newjVWDocType returns, not the one
/// getDocType returned; disposing it deletes only that new object.
/// </summary>
unsafe public	JVWDocType getDocType()
{
	jVWDocType * sDocType = null;
	sDocType = Module1.getDocType( unmanagedjVWDocument);
	String sName = new String( Module1.getDocTypeName( sDocType));
	return (new JVWDocType( Module1.getDocTypeId(sDocType), sName));
}
/// <summary>
/// Walks the index list of the document's type, reached through Module1.getDocType, with the same
/// 4-byte zero-terminated layout as JVWDocType.getIndices, but keeps no reference to the list.
/// </summary>
unsafe public	JVWIndexArray	getIndices()
{
	int ind;
	int i = 0;
	jVWIndex** indices = Module1.getIndices( Module1.getDocType( unmanagedjVWDocument));
	JVWIndexArray indexArray = new JVWIndexArray();
	// The first entry is read before the loop, so a list whose first entry is zero yields an empty
	// array.
	ind = *((int*)indices);
	if (ind != 0)
	{
		do
		{
			JVWIndex index = new JVWIndex( (jVWIndex*)ind);
			indexArray.Add(index);
			i+=4;
			ind = *((int*)(i + (long)indices));
		}while(ind != 0);
	}
	return indexArray;
}
unsafe public	String	getName()
{
	return ( new String( Module1.getDocName( unmanagedjVWDocument)));
}
unsafe public	String	getCreator()
{
	return ( new String( Module1.getDocCreator( unmanagedjVWDocument)));
}
unsafe public	String	getCreationDate()
{
	return ( new String( Module1.getCreationDate( unmanagedjVWDocument)));
}
unsafe public	String	getModifyDate()
{
	return ( new String( Module1.getModifyDate( unmanagedjVWDocument)));
}
unsafe public	String	getVersion()
{
	return ( new String( Module1.getDocVersion( unmanagedjVWDocument)));
}
unsafe public	int		getSessionId()
{
	return ( Module1.getDocSessionId( unmanagedjVWDocument));
}
unsafe public	String	getVRComment()
{
	return ( new String( Module1.getVRComment( unmanagedjVWDocument)));
}
unsafe public	int		getCommentCount()
{
	return ( Module1.getCommentCount( unmanagedjVWDocument));
}
unsafe public	int		getRefCount()
{
	return ( Module1.getRefCount( unmanagedjVWDocument));
}
unsafe public	int		getPageCount()
{
	return ( Module1.getPageCount( unmanagedjVWDocument));
}
/// <summary>
/// Returned as a double straight from the native call, unlike getModifyDate, which returns a
/// string.
/// </summary>
unsafe public	double		getLastModifyDate()
{
	return ( Module1.getLastModifyDate( unmanagedjVWDocument));
}
unsafe public	String	getTag()
{
	return ( new String( Module1.getDocTag( unmanagedjVWDocument)));
}
unsafe public	String	getLocation()
{
	return ( new String( Module1.getDocLocation( unmanagedjVWDocument)));
}
unsafe public	double	getSize()
{
	return ( Module1.getDocSize( unmanagedjVWDocument));
}
unsafe public	void	setId(int id)
{
	Module1.setDocId( unmanagedjVWDocument, id);
}
unsafe public	void	setParentId(int id)
{
	Module1.setDocParentId( unmanagedjVWDocument, id);
}
/// <summary>
/// Passes only dt's native pointer; dt keeps its own ownership, and a null dt throws
/// NullReferenceException.
/// </summary>
unsafe public	void	setDocType(JVWDocType dt)
{
	Module1.setDocType( unmanagedjVWDocument, dt.GetjDocType());
}
/// <summary>
/// Reads the other instance's private pointer directly and passes both native pointers to
/// Module1.set; a null doc throws NullReferenceException.
/// </summary>
unsafe public	void	set(JVWDocument doc)
{
	Module1.set( unmanagedjVWDocument, doc.unmanagedjVWDocument);
}
unsafe public	void	setName(String sName)
{
	char* szTtmpStr = h->_String( sName);
	Module1.setDocName( unmanagedjVWDocument, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setCreator(String sCreator)
{
	char* szTtmpStr = h->_String( sCreator);
	Module1.setDocCreator( unmanagedjVWDocument, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setCreationDate(String sCreationDate)
{
	char* szTtmpStr = h->_String( sCreationDate);
	Module1.setCreationDate( unmanagedjVWDocument, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setModifyDate(String sModifyDate)
{
	char* szTtmpStr = h->_String( sModifyDate);
	Module1.setModifyDate( unmanagedjVWDocument, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setVersion(String sVersion)
{
	char* szTtmpStr = h->_String( sVersion);
	Module1.setDocVersion( unmanagedjVWDocument, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setSessionId(int sessionId)
{
	Module1.setDocSessionId( unmanagedjVWDocument, sessionId);
}
unsafe public	void	setVRComment(String sComment)
{
	char* szTtmpStr = h->_String( sComment);
	Module1.setVRComment( unmanagedjVWDocument, szTtmpStr);	Module1.delete( szTtmpStr);
}
unsafe public	void	setPageCount(int lPageCount)
{
	Module1.setPageCount( unmanagedjVWDocument, lPageCount);
}
unsafe public	void	setCommentCount(int commentsCount)
{
	Module1.setCommentCount( unmanagedjVWDocument, commentsCount);
}
unsafe public	void	setRefCount(int RefCount)
{
	Module1.setRefCount( unmanagedjVWDocument, RefCount);
}
unsafe public	void	setLocation(String sLocation)
{
	char* szTtmpStr = h->_String( sLocation);
	Module1.setDocLocation( unmanagedjVWDocument, szTtmpStr); Module1.delete( szTtmpStr);
}
/// <summary>
/// Uses the same temporary native buffer, deleted once setRoomName returns.
/// </summary>
unsafe public	void	setRoomName(String sRoomName)
{
	char* szTtmpStr = h->_String( sRoomName);
	Module1.setRoomName( unmanagedjVWDocument, szTtmpStr);	Module1.delete( szTtmpStr);
}
unsafe public	bool	isNotificationPresent()
{
	return ( Module1.isNotificationPresent( unmanagedjVWDocument));
}



unsafe protected virtual void Dispose(bool disposing)
{
	if (disposing && h != null)
	{
		Module1.deletejVWDocument( unmanagedjVWDocument);
		Module1.delete( h);
		h = null;
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Holds document wrappers by reference; out-of-range lookups return null and nothing is disposed.
/// </summary>
public class JVWDocumentArray
{
	ArrayList list;
	public JVWDocumentArray()
	{
		list = new ArrayList();
	}

	public void	Add(JVWDocument  doc)
	{
		list.Add(doc);
	}

	public	int		getSize()
	{
		return list.Count;
	}
	
	public	JVWDocument GetAt(int i)
	{
		if(i>=0 && i<list.Count)
		{
			return ((JVWDocument) list[i]);
		}
		return null ;
	}

}
/// <summary>
/// Same pattern as the other wrappers, except that Dispose sets the comment pointer to null as
/// well.
/// </summary>
public class JVWDocComment : IDisposable
{
private unsafe jVWDocComment* unmObj;
private unsafe HelperClass* h;

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWDocComment(jVWDocComment* doc)
{
	unmObj = doc;
	h = (HelperClass*)Module1.@new(1u);
}

/// <summary>
/// The helper is allocated before the native comment here, the reverse of the other default
/// constructors; neither call depends on the other.
/// </summary>
unsafe public JVWDocComment()
{
	h = (HelperClass*)Module1.@new(1u);
	unmObj = Module1.newjVWDocComment();
}

unsafe void NativeDispose()
{
	Module1.delete( h);
	Module1.deletejVWDocComment( unmObj);
	unmObj = null;
}

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWDocComment* GetjDocComment()
{
	return unmObj;
}


unsafe public	String	getComment()
{
	return ( new String( Module1.getComment( unmObj)));
}
unsafe public	int	getDocId()
{
	return ( Module1.getDocId_Comment( unmObj));
}
unsafe public	int	getId()
{
	return ( Module1.getId_Comment( unmObj));
}
unsafe public	bool	getPublic()
{
	return ( Module1.getPublicComment( unmObj));
}
unsafe public	String	getTimeStamp()
{
	return ( new String( Module1.getTimeStamp( unmObj)));
}
unsafe public	String	getUser()
{
	return ( new String( Module1.getUser( unmObj)));
}
unsafe public	void	setComment(String comment)
{
	char* szTtmpStr = h->_String( comment);
	Module1.setComment( unmObj, szTtmpStr);	Module1.delete( szTtmpStr);
}
unsafe public	void	setDocId(int docId)
{
	Module1.setDocId_Comment( unmObj, docId);
}
unsafe public	void	setId(int id)
{
	Module1.setId_Comment( unmObj, id);
}
/// <summary>
/// The bool is passed through unchanged to setPublicComment.
/// </summary>
unsafe public	void	setPublic(bool scope)
{
	Module1.setPublicComment( unmObj, (scope));
}
unsafe public	void	setTimeStamp(String timeStamp)
{
	char* szTtmpStr = h->_String( timeStamp);
	Module1.setTimeStamp( unmObj, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setUser(String user)
{
	char* szTtmpStr = h->_String( user);
	Module1.setUser( unmObj, szTtmpStr); Module1.delete( szTtmpStr);
}



/// <summary>
/// The helper is freed and nulled before the native comment is deleted; the h check alone decides
/// whether any freeing happens.
/// </summary>
unsafe protected virtual void Dispose(bool disposing)
{
	if (disposing && h != null)
	{
		Module1.delete( h);
		h = null;
		Module1.deletejVWDocComment( unmObj);
		// Clearing the pointer leaves later native calls with null instead of freed memory; a
		// second Dispose frees nothing.
		unmObj = null;
		
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Holds comment wrappers by reference; out-of-range lookups return null and nothing is disposed.
/// </summary>
public class JVWDocCommentArray
{
	ArrayList list;
	public JVWDocCommentArray()
	{
		list = new ArrayList();
	}

	public void	Add(JVWDocComment  doc)
	{
		list.Add(doc);
	}

	public	int		getSize()
	{
		return list.Count;
	}
	
	public	JVWDocComment GetAt(int i)
	{
		if(i>=0 && i<list.Count)
		{
			return ((JVWDocComment) list[i]);
		}
		return null ;
	}

}
/// <summary>
/// Wraps a native creator; the int constructor gets its pointer from newjVWCreator, and Dispose
/// deletes it without a null check.
/// </summary>
public class JVWCreator : IDisposable
{
private unsafe jVWCreator* umjVWcreator;
private unsafe HelperClass* h;

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWCreator(jVWCreator* creator)
{
	umjVWcreator = ( creator);
	h = (HelperClass*)Module1.@new(1u);
}

unsafe public JVWCreator( int lId)
{
	umjVWcreator = ( Module1.newjVWCreator(lId));
	h = (HelperClass*)Module1.@new(1u);
}

unsafe void NativeDispose()
{
	Module1.deletejVWCreator(umjVWcreator);
	Module1.delete( h);
}


[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWCreator* GetjCreator()
{
	return umjVWcreator;
}

unsafe public	int		getId()
{
	return ( Module1.getCreatorId( umjVWcreator));
}
unsafe public	String	getName()
{
	return ( new String( Module1.getCreatorName( umjVWcreator)));
}
unsafe public	void	setId( int id)
{
	Module1.setCreatorId( umjVWcreator, id);
}
/// <summary>
/// The converted name lives only for the duration of setCreatorName.
/// </summary>
unsafe public	void	setName(String sName)
{
	char* szTtmpStr = h->_String( sName);
	Module1.setCreatorName( umjVWcreator, szTtmpStr);	Module1.delete( szTtmpStr);
}



unsafe protected virtual void Dispose(bool disposing)
{
	if (disposing && h != null)
	{
		Module1.deletejVWCreator(umjVWcreator);
		Module1.delete( h);
		h = null;
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Unlike the other Array classes this one owns a HelperClass and is IDisposable; its Dispose frees
/// only that helper, never the creators in the list.
/// </summary>
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
public class JVWCreatorArray : IDisposable
{
	ArrayList list;
	unsafe HelperClass * h;
	unsafe public JVWCreatorArray()
	{
		list = new ArrayList();
		h = (HelperClass*)Module1.@new(1u);
	}

	unsafe void NativeDispose()
	{
		Module1.delete( h);
	}


	public void	Add(JVWCreator  creator)
	{
		list.Add(creator);
	}

	public JVWCreator GetAt(int i)
	{
		if(i>=0 && i<list.Count)
		{
			return ((JVWCreator) list[i]);
		}
		return null ;
	}


	/// <summary>
	/// Spelled with a capital G, unlike getSize on the other Array classes, so callers must use
	/// this exact name.
	/// </summary>
	public	int		GetSize()
	{
		return list.Count;
	}

unsafe protected virtual void Dispose(bool disposing)
{
	if (disposing && h != null)
	{
		Module1.delete( h);
		h = null;
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
/// <summary>
/// Wraps a native search condition made of a condition code, a doc type id, an index id, a serial
/// number and two string values.
/// </summary>
public class JVWSearchCond  : IDisposable
{
private unsafe jVWSearchCond* umjVWSearchCond;
private unsafe HelperClass* h;

[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public JVWSearchCond(jVWSearchCond* um)
{
	umjVWSearchCond = (um);
	h = (HelperClass*)Module1.@new(1u);
}

unsafe public JVWSearchCond ()
{
	umjVWSearchCond = ( Module1.newjVWSearchCond());
	h = (HelperClass*)Module1.@new(1u);
}

unsafe void NativeDispose()
{
	Module1.deletejVWSearchCond(umjVWSearchCond);
	Module1.delete( h);
}


[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
unsafe public jVWSearchCond* GetjSearchCond()
{
	return umjVWSearchCond;
}

unsafe public	int		getCond()
{
	return ( Module1.getCondition( umjVWSearchCond));
}
/// <summary>
/// Module1.getDocTypeId and getIndexId are also called with doc type and index pointers elsewhere
/// here; the pointer type picks which overload runs.
/// </summary>
unsafe public	int		getDocTypeId()
{
	return ( Module1.getDocTypeId( umjVWSearchCond));
}
unsafe public	int		getIndexId()
{
	return ( Module1.getIndexId( umjVWSearchCond));
}
unsafe public	int		getSerial()
{
	return ( Module1.getSerial( umjVWSearchCond));
}
unsafe public	String	getValue1()
{
	return ( new String( Module1.getValue1( umjVWSearchCond)));
}
unsafe public	String	getValue2()
{
	return ( new String( Module1.getValue2( umjVWSearchCond)));
}
unsafe public	void	setCond(int  cond)
{
	Module1.setCondition(umjVWSearchCond, cond);
}
unsafe public	void	setDocTypeId(int  dtId)
{
	Module1.setDocTypeId(umjVWSearchCond, dtId);
}
unsafe public	void	setIndexId(int  indexId)
{
	Module1.setIndexId(umjVWSearchCond, indexId);
}
unsafe public	void	setSerial(int  serial)
{
	Module1.setSerial(umjVWSearchCond, serial);
}
/// <summary>
/// The value is copied into a temporary native buffer that is deleted as soon as setValue1 returns;
/// setValue2 follows the same pattern.
/// </summary>
unsafe public	void	setValue1(String  sValue1)
{
	char* szTtmpStr = h->_String( sValue1);
	Module1.setValue1(umjVWSearchCond, szTtmpStr); Module1.delete( szTtmpStr);
}
unsafe public	void	setValue2(String  sValue2)
{
	char* szTtmpStr = h->_String( sValue2);
	Module1.setValue2(umjVWSearchCond, szTtmpStr); Module1.delete( szTtmpStr);
}



/// <summary>
/// Frees the native condition and the helper once; after that h is null and any further Dispose
/// frees nothing.
/// </summary>
unsafe protected virtual void Dispose(bool disposing)
{
	if (disposing && h != null)
	{
		Module1.deletejVWSearchCond(umjVWSearchCond);
		Module1.delete( h);
		h = null;
		
	}
}
public void Dispose()
         {
             this.Dispose(true);
             GC.SuppressFinalize(this);
         }
}
}
