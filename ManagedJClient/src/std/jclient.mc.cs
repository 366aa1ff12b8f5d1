/*
 * Raw-memory helpers for a 28-byte native string: the size sits at offset 16, the capacity at 20,
 * and the start holds either the characters or a heap pointer.
 */
using System.Runtime.InteropServices;
namespace std{		// basic_string<char,char_traits<char>,allocator<char> >
[System.Runtime.CompilerServices.NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size=28)]
internal unsafe partial struct NativeString{

// Member data offsets
private const int SizeOffset = 16;
private const int CapacityOffset = 20;
private const int SmallCapacity = 7;
private const uint BufferSize = 8;

// Constructors 
internal static void InitFromSource(NativeString* target, NativeString* source) {
*(int*)((byte*)target + CapacityOffset) = SmallCapacity;
*(int*)((byte*)target + SizeOffset) = 0;
*(char*)target = '\0';
Assign(target, source, 0u, uint.MaxValue);
}

// Destructor
internal static void ResetBuffer(NativeString* target) {
// A capacity of 8 or more, such as 15, means the start holds a heap pointer to delete; at the
// small capacity of 7 nothing is freed.
if (BufferSize <= (uint)(*(int*)((byte*)target + CapacityOffset)))
HelperClass.delete(*(void**)target);
*(int*)((byte*)target + CapacityOffset) = SmallCapacity;
*(int*)((byte*)target + SizeOffset) = 0;
*(char*)target = '\0';
}
}
}		// basic_string<char,char_traits<char>,allocator<char> >
