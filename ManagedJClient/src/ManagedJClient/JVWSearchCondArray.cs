/*
 * Turns native search conditions into managed JVWSearchCond objects by copying each field, and
 * hands them back by index, with out-of-range indexes returning null. Disposing frees only the
 * per-instance helper.
 */
using System;
//begin wrapper
namespace ManagedJClient
{
using System.Collections;
public class JVWSearchCondArray : IDisposable
{
	private ArrayList list;
	unsafe public JVWSearchCondArray()
	{
		list = new ArrayList();
	}
	unsafe private void Release()
	{
		HelperClass.delete(helper);
	}
	unsafe HelperClass* helper = (HelperClass*)HelperClass.@new(1);
	unsafe public void Add(jVWSearchCond* search)
	{
		// Copies the cond, doc type id, index id, serial and both values, so the stored object
		// does not point at the native condition.
		JVWSearchCond cond = new JVWSearchCond();
		cond.setCond(search->GetCond());
		cond.setDocTypeId(search->GetDocTypeId());
		cond.setIndexId(search->GetIndexId());
		cond.setSerial(search->GetSerial());
		// Both values are copied into managed strings up to their first null character.
		System.String value1 = new System.String(search->GetValue1());
		cond.setValue1(value1);
		System.String value2 = new System.String(search->GetValue2());
		cond.setValue2(value2);
		list.Add(cond);
	}
	public JVWSearchCond GetAt(int i)
	{
		if (i>=0 && i<list.Count)
		{
			return (JVWSearchCond)list[i];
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
		}	}// JVWSearchCondArray
}
