/*
 * Wraps one native ACL entry. One constructor adopts a pointer, such as those returned by
 * JVWAcl.getEntry and newEntry, and the other has the native side create an entry from an ACL and
 * a principal. Getters and setters forward the id, ACL id, type and principal, and the can* checks
 * pass the native int results through unchanged. Dispose calls update_and_free_jacl_entry on the
 * pointer.
 */
using System;
using System.ComponentModel;
//begin wrapper
namespace ManagedJClient
{
[EditorBrowsable(EditorBrowsableState.Never)]
public class JVWAclEntry : IDisposable
{
	unsafe private jVWAclEntry* umjVWAclEntry;
		[EditorBrowsable(EditorBrowsableState.Never)]
	unsafe public JVWAclEntry(jVWAclEntry* entry)
	{
		umjVWAclEntry = entry;
	}
	unsafe public JVWAclEntry(JVWAcl pAcl, JVWPrincipal pPrincipal)
	{
		// Both managed arguments are unwrapped to their native pointers before the entry is
		// created.
		umjVWAclEntry = jVWAclEntry.@new(pAcl.GetNativeAcl(),pPrincipal.GetjPrincipal());
	}
	unsafe private void Release()
	{
		umjVWAclEntry->update_and_free_jacl_entry();
	}
	[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe public jVWAclEntry* GetjAclEntry()
	{
		return umjVWAclEntry;
	}
	unsafe public int getAclId()
	{
		return umjVWAclEntry->getAclId();

	}
	unsafe public int getId()
	{
		return umjVWAclEntry->getId();
	}
	unsafe public int getType()
	{
		return umjVWAclEntry->getType();
	}
	unsafe public void setAclId(int aclId)
	{
		umjVWAclEntry->setAclId(aclId);
	}
	unsafe public void setId(int id)
	{
		umjVWAclEntry->setId(id);
	}
	unsafe public void setType(int type)
	{
		umjVWAclEntry->setType(type);
	}
	unsafe public void setPrincipal(JVWPrincipal pPrincipal)
	{
		// Stores the principal's native pointer, not the managed wrapper.
		umjVWAclEntry->setPrincipal (pPrincipal.GetjPrincipal());
	}
	unsafe public int canAssign()
	{
		// Each can* method returns the native int as it is; no conversion to bool happens here.
		return umjVWAclEntry->canAssign();
	}
	unsafe public int canCreate()
	{
		return umjVWAclEntry->canCreate();
	}
	unsafe public int canDelete()
	{
		return umjVWAclEntry->canDelete();
	}
	unsafe public int canModify()
	{
		return umjVWAclEntry->canModify();
	}
	unsafe public int canNavigate()
	{
		return umjVWAclEntry->canNavigate();
	}
	unsafe public int canShare()
	{
		return umjVWAclEntry->canShare();
	}
	unsafe public int canView()
	{
		return umjVWAclEntry->canView();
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
		umjVWAclEntry->update_and_free_jacl_entry();
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// JVWAclEntry
}
