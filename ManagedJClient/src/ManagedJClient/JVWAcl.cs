/*
 * Wraps a native access-control list for managed callers. The constructors either adopt an
 * existing pointer or have the native side create a list for a document or a node, and the other
 * members forward to that pointer. Principals and entries cross over as their own wrappers and are
 * unwrapped through their Get accessors. Dispose calls update_and_free_jacl, and the wrapper must
 * not be used after that.
 */
using System;
using System.ComponentModel;
//begin wrapper
namespace ManagedJClient
{
[EditorBrowsable(EditorBrowsableState.Never)]
public class JVWAcl : IDisposable
{
	unsafe private NativeAcl* umjVWAcl;
	[EditorBrowsable(EditorBrowsableState.Never)]
	unsafe public JVWAcl(NativeAcl* jacl)
	{
		umjVWAcl = jacl;
	}
	unsafe public JVWAcl(JVWDocument Doc)
	{
		umjVWAcl = NativeAcl.@new(Doc.GetjDocument());
	}
	unsafe public JVWAcl(JVWNode node)
	{
		umjVWAcl = NativeAcl.@new(node.GetjNode());
	}
	unsafe private void Release()
	{
		umjVWAcl->update_and_free_jacl();
	}
	[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe public NativeAcl* GetNativeAcl()
	{
		return umjVWAcl;
	}
	unsafe public JVWAclEntry getEntry(JVWPrincipal pPrincipal)
	{
		// Each call wraps the returned pointer in a new JVWAclEntry, so two calls for the same
		// principal give two separate wrappers.
		return new JVWAclEntry(umjVWAcl->getEntry(pPrincipal.GetjPrincipal()));
	}
	[EditorBrowsable(EditorBrowsableState.Never)]
	unsafe public jVWAclEntry** getEntries()
	{
		return umjVWAcl->getEntries();
	}
	unsafe public int getId()
	{
		return umjVWAcl->getId ();
	}
	[EditorBrowsable(EditorBrowsableState.Never)]
	unsafe public jVWNode* getNode()
	{
		return umjVWAcl->getNode ();
	}
	unsafe public int getNodeId()
	{
		return umjVWAcl->getNodeId ();
	}
	unsafe public JVWAclEntry newEntry(JVWPrincipal pPrincipal)
	{
		return new JVWAclEntry(umjVWAcl->newEntry(pPrincipal.GetjPrincipal()));
	}
	unsafe public void removeEntry(JVWAclEntry pAclEntry)
	{
		umjVWAcl->removeEntry(pAclEntry.GetjAclEntry());
	}
	unsafe public void CopyFrom(JVWAcl pAcl)
	{
		// Reads pAcl's private pointer directly and passes it to the native set of this list.
		umjVWAcl->set(pAcl.umjVWAcl);
	}
	unsafe
	protected virtual void Dispose(bool disposing)
	{
		if (disposing)
		{
		// Release unmanaged resources
		// If disposing equals true, dispose all managed 
		// and unmanaged resources.
		// Release unmanaged resources
		umjVWAcl->update_and_free_jacl();
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// JVWAcl
}
