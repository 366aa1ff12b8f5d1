/*
 * Wraps a native client and caches the native arrays its queries return, one field per kind. A
 * query frees the array it last stored in that field, stores the new one and wraps each entry up
 * to the first null. Wrappers from an earlier call therefore point into memory that the next call
 * of the same kind frees. The Free methods release a cached array early; FreeNodes and
 * FreeDocuments do so only when the caller's first element matches the cached array's first entry.
 * Dispose(true) calls Release.
 */
using System;
//begin wrapper
namespace ManagedJClient
{
public partial class VWJClient : IDisposable
{
	unsafe private VWClient *umVWClient;
	unsafe HelperClass* helper = (HelperClass*)HelperClass.@new(1);
	/// <summary>
	/// Cached result arrays; null means nothing is held for that kind.
	/// </summary>
	unsafe private jVWNode **m_nodes=null;
	unsafe private jVWDocument **m_docs=null;
	unsafe private jVWDocType **m_docTypes=null;
	unsafe private jVWSearch **m_searches=null;
	unsafe private jVWCreator **m_creators=null;
	unsafe private jVWPrincipal **m_principals=null;
	unsafe private jVWDocComment **m_docComments=null;
	unsafe public string getErrorDescription(int nError)
	{
		System.String value = new System.String(umVWClient->get_error_text(nError));
		return value;
	}

	unsafe public void FreeNodes(JVWNodeArray nodeArray)
	{
		JVWNode firstNode = nodeArray.GetAt(0);
		// The identity check ties the free to the array this client last returned; an array from
		// an older call does not match and is left alone.
		if(m_nodes != null && m_nodes[0] == firstNode.GetjNode())
		{
			umVWClient->free_jnode_array(m_nodes);
			m_nodes = null;
		}
	}
	unsafe public void FreeDocuments(JVWDocumentArray docArray)
	{
		if(m_docs != null && docArray.GetAt(0).GetjDocument() == m_docs[0])
		{
			umVWClient->free_jdoc_array(m_docs);
			m_docs = null;
		}
	}
	unsafe public int setDocumentComment(int sid, JVWDocComment pDocComment)
	{
		return umVWClient->set_doc_comment(sid, pDocComment.GetjDocComment());
	}
	unsafe public void deleteDocumentComment(int sid, JVWDocComment pDocComment)
	{
		umVWClient->delete_doc_comment(sid, pDocComment.GetjDocComment());
	}
	unsafe public JVWDocCommentArray getDocumentComments(int sid, JVWDocument pDoc)
	{
		if(m_docComments != null)
		{
			// Comments are freed through free_jdshits_array after a cast to jVWDocQueryHit**.
			umVWClient->free_jdshits_array((jVWDocQueryHit**)m_docComments);
			m_docComments = null;
		}
		// Stays cached until the next call or until FreeDocumentComments.
		m_docComments = (jVWDocComment**)umVWClient->get_all_doc_comments(sid, pDoc.GetjDocument());
		int	nIndex		= 0;
		JVWDocCommentArray jArray = new JVWDocCommentArray();

		// populate the vector of folder with the doc objects
		if ( m_docComments[0] != null )
		{
			for ( nIndex = 0; m_docComments[nIndex]!=null; nIndex++ )
			{
				JVWDocComment jDocComment = new JVWDocComment(m_docComments[nIndex]);
				jArray.Add(jDocComment);
			}
		}
		return jArray;
	}
	/// <summary>
	/// Ignores its argument and frees whatever comment array is cached; FreeDocTypes does the same
	/// for document types.
	/// </summary>
	unsafe public void FreeDocumentComments(JVWDocCommentArray arrayList)
	{
		if(m_docComments != null)
		{
			umVWClient->free_jdshits_array((jVWDocQueryHit**)m_docComments);
			m_docComments = null;
		}

	}
	unsafe public void FreeDocTypes(JVWDocTypeArray docTypes)
	{
		if(m_docTypes != null)
		{
			umVWClient->free_jdoctype_array(m_docTypes);
			m_docTypes = null;
		}
	}
	unsafe public void FreeSearchs()
	{
		if(m_searches != null)
		{
			umVWClient->free_jsearch_array(m_searches);
			m_searches = null;
		}
	}
	unsafe public void FreeCreators()
	{
		if(m_creators != null)
		{
			umVWClient->free_jcreator_array(m_creators);
			m_creators = null;
		}
	}
	unsafe public JVWDocumentArray getDocumentByInfo(int sid, System.String nodePath, System.String docTypeName, System.String indexName, System.String indexValue, bool indexKey)
	{
		// getDocumentByInfo and getRefs share m_docs, so a call to either frees the documents
		// returned by the previous one.
		if(m_docs != null)
		{
			umVWClient->free_jdoc_array(m_docs);
			m_docs = null;
		}

		// Four temporary native strings, all deleted right after get_doc_by_index returns.
		char* p_cNodePath		= helper->fromCliString(nodePath);
		char* p_cDocTypeName	= helper->fromCliString(docTypeName);
		char* p_cIndexName		= helper->fromCliString(indexName);
		char* p_cIndexValue		= helper->fromCliString(indexValue);
		JVWDocumentArray jArray = new JVWDocumentArray();
		m_docs = umVWClient->get_doc_by_index(sid, p_cNodePath, p_cDocTypeName, p_cIndexName, p_cIndexValue, indexKey);
		HelperClass.delete( p_cNodePath );
		HelperClass.delete( p_cDocTypeName );
		HelperClass.delete( p_cIndexName ); 
		HelperClass.delete( p_cIndexValue );
		int	nIndex		= 0;
		// populate the vector of folder with the doc objects
		if ( m_docs[0] != null )
		{
			// Wraps each pointer up to the first null; when slot 0 is null, the array comes back
			// empty.
			for ( nIndex=0; m_docs[nIndex] != null; nIndex++ )
			{
				JVWDocument doc = new JVWDocument(m_docs[nIndex]);
				jArray.Add(doc);
			}
		}
		return jArray;
	}
	unsafe public JVWDocumentArray getRefs(int sid, JVWDocument pDoc)
	{
		if(m_docs != null)
		{
			umVWClient->free_jdoc_array(m_docs);
			m_docs = null;
		}
		int		nIndex	= 0;
		JVWDocumentArray jArray = new JVWDocumentArray();
		m_docs = umVWClient->get_doc_refs(sid, pDoc.GetjDocument());

		// populate the vector of folder with the doc objects
		if ( m_docs[0] != null )
		{
			for ( nIndex=0; m_docs[nIndex] != null; nIndex++ )
			{
				JVWDocument jDoc = new JVWDocument(m_docs[nIndex]);
				jArray.Add(jDoc);
			}
		}
		return jArray;
	}
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Release runs only when disposing is true.
			Release();
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// VWJClient
}
