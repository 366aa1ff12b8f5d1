/*
 * Wraps a native principal that holds an id, a name and a type. Each instance also allocates a
 * HelperClass, which setName uses to turn a managed string into a temporary native buffer that is
 * deleted as soon as the native setter returns. Dispose releases the principal and the helper
 * together and then clears helper, so a repeat call does nothing.
 */
using System;
using System.ComponentModel;
//begin wrapper
namespace ManagedJClient
{
[EditorBrowsable(EditorBrowsableState.Never)]
public class JVWPrincipal : IDisposable
{
	unsafe private jVWPrincipal* umjVWPrincipal;
	/// <summary>
	/// Allocated during field initialization, before either constructor body runs.
	/// </summary>
	unsafe HelperClass* helper = (HelperClass*)HelperClass.@new(1);
		[EditorBrowsable(EditorBrowsableState.Never)]
	unsafe public JVWPrincipal(jVWPrincipal* jPrincipal)
	{
		umjVWPrincipal = jPrincipal;
	}
	unsafe public JVWPrincipal()
	{
		umjVWPrincipal = jVWPrincipal.@new();
	}
	unsafe private void Release()
	{
		umjVWPrincipal->update_and_free_jprincipal();
		//Just free the helper pointer obj
		HelperClass.delete(helper);
	}
	[EditorBrowsable(EditorBrowsableState.Never)]
		unsafe public jVWPrincipal* GetjPrincipal()
	{
		return umjVWPrincipal;
	}
	unsafe public int getId()
	{
		return umjVWPrincipal->getId ();
	}
	unsafe public System.String getName()
	{
		// Copies the native characters, up to the first null, into a managed string.
		System.String value = new System.String(umjVWPrincipal->getName());
		return value;
	}
	unsafe public int getType()
	{
		return umjVWPrincipal->getType ();
	}
	unsafe public void CopyFrom(JVWPrincipal pPrincipal)
	{
		umjVWPrincipal->set(pPrincipal.umjVWPrincipal);
	}
	unsafe public void setId(int id)
	{
		umjVWPrincipal->setId (id);
	}
	unsafe public void setName(System.String name)
	{
		char* tmp = helper->fromCliString(name);
		umjVWPrincipal->setName(tmp);
		HelperClass.delete(tmp);
	}
	unsafe public void setType(int type)
	{
		umjVWPrincipal->setType (type);
	}
	unsafe
	protected virtual void Dispose(bool disposing)
	{
		// helper doubles as the disposed flag: it is cleared below, so later calls skip the native
		// release.
		if (disposing && helper != null)
		{
		// Release unmanaged resources
		// If disposing equals true, dispose all managed 
		// and unmanaged resources.
		// Release unmanaged resources
		umjVWPrincipal->update_and_free_jprincipal();
		//Just free the helper pointer obj
		HelperClass.delete(helper);
		helper = null;
		}
	}
	public void Dispose(){
		Dispose(true);
		GC.SuppressFinalize(this);
		}	}// JVWPrincipal
}
