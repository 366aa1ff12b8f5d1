using System;
//begin wrapper
namespace ManagedJClient
{
using System.Collections;
/// <summary>
/// Holds JVWSearch references added by the caller. Disposing the array frees only its helper and
/// leaves every search it holds untouched.
/// </summary>
public class JVWSearchArray : IDisposable
{
	private ArrayList list;
	unsafe public JVWSearchArray()
	{
		list = new ArrayList();
	}
	unsafe private void Release()
	{
		HelperClass.delete(helper);
	}
	unsafe HelperClass* helper = (HelperClass*)HelperClass.@new(1);
	public void Add(JVWSearch search)
	{
		list.Add(search);
	}
	/// <summary>
	/// Returns null for any index outside 0..GetSize()-1.
	/// </summary>
	public JVWSearch GetAt(int i)
	{
		if (i>=0 && i<list.Count)
		{
			return (JVWSearch)list[i];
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
				helper = null;
			}
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// JVWSearchArray
}
