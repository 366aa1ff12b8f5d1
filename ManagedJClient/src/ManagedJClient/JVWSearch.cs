/*
 * Wraps a native search definition. Scalars and strings forward directly to the native object,
 * while conditions, creators and document types travel as pointer arrays that end with a null
 * entry. The getters walk such an array up to that null and build a managed collection from it.
 * The setters allocate size+1 slots, fill them from the managed collection and write the null
 * last. String setters convert through the per-instance helper and delete each temporary buffer
 * once the native setter returns. Dispose frees the native search and the helper, then clears
 * helper so a repeat call does nothing.
 */
using System;
using System.ComponentModel;
//begin wrapper
namespace ManagedJClient
{
public class JVWSearch : IDisposable
{
	unsafe private jVWSearch* umjVWSearch;
	/// <summary>
	/// Per-instance converter used by the string setters; Dispose deletes it and sets it to null.
	/// </summary>
	unsafe HelperClass* helper = (HelperClass*)HelperClass.@new(1);
		[EditorBrowsable(EditorBrowsableState.Never)]
	unsafe public JVWSearch(jVWSearch* search)
	{
		umjVWSearch = search;
	}
	unsafe public JVWSearch()
	{
		// Creates a fresh native search that this wrapper owns and frees in Dispose.
		umjVWSearch = jVWSearch.@new();
	}
	unsafe private void Release()
	{
		umjVWSearch->update_and_free_jsearch();
		//Just free the helper pointer obj
		HelperClass.delete(helper);
	}
	[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe public jVWSearch* GetjSearch()
	{
		return umjVWSearch;
	}
	unsafe public JVWSearchCondArray getConds()
	{
		jVWSearchCond** arr;
		int i, j;
		// get cond count and cond array
		arr = umjVWSearch->getConds();
		i = 0;				// count
		JVWSearchCondArray list = new JVWSearchCondArray();
		if (*arr != null)
		{
			// Counts the entries: for {a, b, null}, i goes to 1, arr[1] is non-null so i goes to
			// 2, then arr[2] is null and the count is 2.
			do
			{
				i++;
			}
			// loop util hit a NULL
			while (arr[i] != null);
		}
		// copy cond array
		if (0 < i)
		{
			jVWSearchCond** pCond = arr;
			j = i;
			do
			{
				// JVWSearchCondArray.Add copies each condition's fields into a new managed object
				// rather than keeping the native pointer.
				list.Add(*pCond);
				pCond++;
			}
			while (--j != 0);
		}
		return list;
	}
	unsafe public System.String getContents()
	{
		System.String value = new System.String(umjVWSearch->getContents());
		return value;
	}
	unsafe public System.String getCreationDate1()
	{
		System.String value = new System.String(umjVWSearch->getCreationDate1());
		return value;
	}
	unsafe public System.String getCreationDate2()
	{
		System.String value = new System.String(umjVWSearch->getCreationDate2());
		return value;
	}
	unsafe public JVWCreatorArray getCreators()
	{
		jVWCreator** arr;
		int i;
		jVWCreator* k;
		unsafe
		{
		// get creator count and creator array
		arr = umjVWSearch->getCreators();
		i = 0;				// count
		JVWCreatorArray list = new JVWCreatorArray();
		// Counts and wraps in one pass: k holds the current element, and the next one is read from
		// arr[i] after i is incremented.
		k = *arr;
		if (k != null)
		{
			do
			{
				i++;
				jVWCreator* creator;
				creator = k;
				// Each creator is passed as its native pointer to the JVWCreator constructor.
				list.Add(new JVWCreator(creator));
				k = arr[i];
			}
			// loop util hit a NULL
			while (k != null);
		}
		return list;
		}
	}
	unsafe public JVWDocTypeArray getDocTypes()
	{
		jVWDocType** arr;
		int i;
		jVWDocType* k;
		// get doc type count and doc type array
		arr = umjVWSearch->getDocTypes();
		i = 0;				// count
		JVWDocTypeArray list = new JVWDocTypeArray();
		// Uses the same single pass as getCreators, making one JVWDocType per slot up to the first
		// null.
		k = *arr;
		if (k != null)
		{
			do
			{
				i++;
				jVWDocType* pData = k;
				list.Add(new JVWDocType(pData));
				k = arr[i];
			}
			// loop util hit a NULL
			while (k != null);
		}
		return list;
	}
	unsafe public int getHitListId()
	{
		return umjVWSearch->getHitListId();
	}
	unsafe public int getId()
	{
		return umjVWSearch->getId();
	}
	unsafe public System.String getIndex()
	{
		System.String value = new System.String(umjVWSearch->getIndex());
		return value;
	}
	unsafe public System.String getModifiedDate1()
	{
		System.String value = new System.String(umjVWSearch->getModifiedDate1());
		return value;
	}
	unsafe public System.String getModifiedDate2()
	{
		System.String value = new System.String(umjVWSearch->getModifiedDate2());
		return value;
	}
	unsafe public System.String getName()
	{
		System.String value = new System.String(umjVWSearch->getName());
		return value;
	}
	unsafe public int getNodeId()
	{
		return umjVWSearch->getNodeId();
	}
	unsafe public int getRowNo()
	{
		return umjVWSearch->getRowNo();
	}
	unsafe public int getSearchAuthorCount()
	{
		return umjVWSearch->getSearchAuthorCount();
	}
	unsafe public int getSearchDTCondCount()
	{
		return umjVWSearch->getSearchDTCondCount();
	}
	unsafe public int getSearchDTCount()
	{
		return umjVWSearch->getSearchDTCount();
	}
	unsafe public System.String getTreePath()
	{
		System.String value = new System.String(umjVWSearch->getTreePath());
		return value;
	}
	unsafe public bool isPreviousVersions()
	{
		return umjVWSearch->isPreviousVersions();
	}
	unsafe public bool isSearchInComment()
	{
		return umjVWSearch->isSearchInComment();
	}
	unsafe public bool isTemp()
	{
		return umjVWSearch->isTemp();
	}
	unsafe public int getLastDocId()
	{
		return umjVWSearch->getLastDocId();
	}
	unsafe public void setConds(JVWSearchCondArray arr)
	{
		int i;
		jVWSearchCond** conds;
		// Allocates one slot per condition plus one for the null terminator; for example, three
		// conditions take 4 * sizeof(jVWSearchCond*) bytes.
		conds = (jVWSearchCond**)HelperClass.@new((uint)((arr.GetSize()+1)*sizeof(jVWSearchCond*)));
		unsafe
		{
		i = 0;
		// With an empty collection the loop is skipped, and only the terminator is written, into
		// slot 0.
		if (0 < arr.GetSize())
		{
			do
			{
				conds[i] = arr.GetAt(i).GetjSearchCond();
				i++;
			}
			while (i < arr.GetSize());
		}
		// After the loop i equals GetSize(), so the terminator lands in the extra slot.
		conds[i] = null;
		// The array is passed to the native search and is not freed in this method.
		umjVWSearch->setConds(conds);
		}
	}
	unsafe public void setContents(System.String contents)
	{
		// Temporary native copy of the string, deleted right after the setter returns, so the
		// native side must not keep this pointer.
		char* tmp = helper->fromCliString(contents);
		umjVWSearch->setContents(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setCreationDate1(System.String date1)
	{
		char* tmp = helper->fromCliString(date1);
		umjVWSearch->setCreationDate1(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setCreationDate2(System.String date2)
	{
		char* tmp = helper->fromCliString(date2);
		umjVWSearch->setCreationDate2(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setCreators(JVWCreatorArray list)
	{
		int i;
		jVWCreator** creators;
		// Same layout as setConds: one slot per creator and a trailing null.
		creators = (jVWCreator**)HelperClass.@new((uint)((list.GetSize()+1)*sizeof(jVWCreator*)));
		unsafe
		{
		i = 0;
		if (0 < list.GetSize())
		{
			do
			{
				creators[i] = list.GetAt(i).GetjCreator();
				i++;
			}
			while (i < list.GetSize());
		}
		creators[i] = null;
		umjVWSearch->setCreators(creators);
		}
	}
	unsafe public void setDocTypes(JVWDocTypeArray arr)
	{
		int i;
		jVWDocType** types;
		// Same layout again; JVWDocTypeArray spells its count method getSize.
		types = (jVWDocType**)HelperClass.@new((uint)((arr.getSize()+1)*sizeof(jVWDocType*)));
		unsafe
		{
		i = 0;
		if (0 < arr.getSize())
		{
			do
			{
				JVWDocType list = arr.GetAt(i);
				types[i] = list.GetjDocType();
				i++;
			}
			while (i < arr.getSize());
		}
		types[i] = null;
		umjVWSearch->setDocTypes(types);
		}
	}
	unsafe public void setHitListId(int hitListId)
	{
		umjVWSearch->setHitListId(hitListId);
	}
	unsafe public void setId(int id)
	{
		umjVWSearch->setId(id);
	}
	unsafe public void setIndex(System.String index)
	{
		char* tmp = helper->fromCliString(index);
		umjVWSearch->setIndex(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setModifiedDate1(System.String date1)
	{
		char* tmp = helper->fromCliString(date1);
		umjVWSearch->setModifiedDate1(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setModifiedDate2(System.String date2)
	{
		char* tmp = helper->fromCliString(date2);
		umjVWSearch->setModifiedDate2(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setName(System.String name)
	{
		char* tmp = helper->fromCliString(name);
		umjVWSearch->setName(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setNodeId(int nodeId)
	{
		umjVWSearch->setNodeId(nodeId);
	}
	unsafe public void setPreviousVersions(bool prevVers)
	{
		umjVWSearch->setPreviousVersions(prevVers);
	}
	unsafe public void setRowNo(int rowNo)
	{
		umjVWSearch->setRowNo(rowNo);
	}
	unsafe public void setSearchAuthorCount(int authorCount)
	{
		umjVWSearch->setSearchAuthorCount(authorCount);
	}
	unsafe public void setSearchDTCondCount(int condCount)
	{
		umjVWSearch->setSearchDTCondCount(condCount);
	}
	unsafe public void setSearchDTCount(int dtCount)
	{
		umjVWSearch->setSearchDTCount(dtCount);
	}
	unsafe public void setSearchInComment(bool srcComment)
	{
		umjVWSearch->setSearchInComment(srcComment);
	}
	unsafe public void setTemp(bool isTemp)
	{
		umjVWSearch->setTemp(isTemp);
	}
	unsafe public void setTreePath(System.String treePath)
	{
		char* tmp = helper->fromCliString(treePath);
		umjVWSearch->setTreePath(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setLastDocId(int lDocID)
	{
		umjVWSearch->setLastDocId(lDocID);
	}
	unsafe public void setFindResultWith(int resultWith)
	{
		umjVWSearch->setFindResultWith(resultWith);
	}
	unsafe
	protected virtual void Dispose(bool disposing)
	{
		// helper doubles as the disposed flag, so only the first call frees the native search.
		if (disposing && helper != null)
		{
		// Release unmanaged resources
		// If disposing equals true, dispose all managed 
		// and unmanaged resources.
		// Release unmanaged resources
		umjVWSearch->update_and_free_jsearch();
		//Just free the helper pointer obj
		HelperClass.delete(helper);
		helper = null;
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// JVWSearch
}
