/*
 * Keeps JVWPrincipal wrappers in an ArrayList and returns them by index. Disposing it frees only
 * its own HelperClass, never the principals it lists.
 */
using System;
using System.ComponentModel;
//begin wrapper
namespace ManagedJClient
{
[EditorBrowsable(EditorBrowsableState.Never)]
public class JVWPrincipalArray : IDisposable
{
	private System.Collections.ArrayList list;
	unsafe public JVWPrincipalArray()
	{
		list = new System.Collections.ArrayList();
	}
	unsafe private void Release()
	{
		HelperClass.delete(helper);
	}
	unsafe HelperClass* helper = (HelperClass*)HelperClass.@new(1);
	public void Add(JVWPrincipal search)
	{
		list.Add(search);
	}
	public JVWPrincipal GetAt(int i)
	{
		// Any index outside 0..Count-1, including every index on an empty list, returns null
		// instead of throwing.
		if (i>=0 && i<list.Count)
		{
			return (JVWPrincipal)list[i];
		}
		return null;
	}
	public int  GetSize()
	{
		return list.Count;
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
			if (helper != null)
			{
				HelperClass.delete(helper);
				// Cleared so that a second Dispose skips the delete.
				helper = null;
			}
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// JVWPrincipalArray
}
