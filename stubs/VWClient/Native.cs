// Stand-in for the memory side of the native document-server client library: the objects behind the
// jVW* pointers, the strings and arrays it hands out, and the allocator that @new/delete share.
// A jVW* pointer is a handle (below 2^31, as the wrapper keeps index pointers in 4-byte slots) to a
// field record; strings cross as UTF-16 (char*), memory comes from Marshal.AllocHGlobal.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>A native object's fields by name; lists hold child records.</summary>
internal sealed class Rec : Dictionary<string, object>
{
	internal IntPtr Handle;
	internal readonly Dictionary<string, IntPtr> Buffers = new Dictionary<string, IntPtr>();

	internal int I(string key) { object v; return TryGetValue(key, out v) ? (int)v : 0; }
	internal List<Rec> L(string key)
	{
		object v;
		if (!TryGetValue(key, out v))
			this[key] = v = new List<Rec>();
		return (List<Rec>)v;
	}
	internal Rec Clone()
	{
		Rec copy = new Rec();
		foreach (KeyValuePair<string, object> f in this)
		{
			Rec r = f.Value as Rec;
			List<Rec> l = f.Value as List<Rec>;
			copy[f.Key] = r != null ? r.Clone() : l != null ? l.ConvertAll(x => x.Clone()) : f.Value;
		}
		return copy;
	}
}

internal static unsafe class Native
{
	static readonly Dictionary<IntPtr, Rec> live = new Dictionary<IntPtr, Rec>();
	static long last = 0x10000;

	internal static void* Alloc(uint size) { return (void*)Marshal.AllocHGlobal((IntPtr)(long)size); }
	internal static void Delete(void* p) { if (p != null) Marshal.FreeHGlobal((IntPtr)p); }

	internal static void* Handle(Rec r)
	{
		if (r == null)
			return null;
		if (r.Handle == IntPtr.Zero)
			live[r.Handle = (IntPtr)(last += 16)] = r;
		return (void*)r.Handle;
	}
	internal static Rec R(void* p) { return live[(IntPtr)p]; }
	/// <summary>Ends a handle and frees the buffers it handed out; unknown handles are ignored.</summary>
	internal static void Free(void* p)
	{
		Rec r;
		if (p == null || !live.TryGetValue((IntPtr)p, out r))
			return;
		live.Remove(r.Handle);
		r.Handle = IntPtr.Zero;
		foreach (IntPtr b in r.Buffers.Values)
			Marshal.FreeHGlobal(b);
		r.Buffers.Clear();
	}

	internal static int I(void* p, string key) { return R(p).I(key); }
	internal static bool B(void* p, string key) { object v; return R(p).TryGetValue(key, out v) && (bool)v; }
	internal static double D(void* p, string key) { object v; return R(p).TryGetValue(key, out v) ? (double)v : 0; }
	internal static void Set(void* p, string key, object value) { R(p)[key] = value; }
	/// <summary>The text as a UTF-16 buffer the object owns until the same field is read again or the object is freed.</summary>
	internal static char* S(void* p, string key)
	{
		object v;
		Rec r = R(p);
		return (char*)Keep(r, key, Marshal.StringToHGlobalUni(r.TryGetValue(key, out v) ? (string)v ?? "" : ""));
	}
	internal static IntPtr Keep(Rec owner, string key, IntPtr buffer)
	{
		IntPtr old;
		if (owner.Buffers.TryGetValue(key, out old))
			Marshal.FreeHGlobal(old);
		return owner.Buffers[key] = buffer;
	}

	/// <summary>A null-terminated array of handles; the caller frees it with delete.</summary>
	internal static void** Array(IList<Rec> items)
	{
		void** a = (void**)Alloc((uint)((items.Count + 1) * sizeof(void*)));
		for (int i = 0; i < items.Count; i++)
			a[i] = Handle(items[i]);
		a[items.Count] = null;
		return a;
	}
	/// <summary>An array of the owner's child records that the owner keeps and frees.</summary>
	internal static void** Array(void* owner, string key)
	{
		void** a = Array(R(owner).L(key));
		Keep(R(owner), "#" + key, (IntPtr)a);
		return a;
	}
	/// <summary>Copies of the records a null-terminated handle array points at; the array is freed.</summary>
	internal static List<Rec> Copies(void** a)
	{
		List<Rec> list = new List<Rec>();
		for (int i = 0; a[i] != null; i++)
			list.Add(R(a[i]).Clone());
		Delete(a);
		return list;
	}
}
