/*
 * Opaque native traits and allocator structs whose assignment helpers have empty bodies, so
 * assigning one to another changes nothing.
 */
namespace std{		// module std 
[Microsoft.VisualC.MiscellaneousBits(64)]
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.DebugInfoInPDB]
internal unsafe struct NativeCharTraits{
	internal static void AssignEmpty(NativeCharTraits* target, NativeCharTraits* source) {
	}
}
[System.Runtime.CompilerServices.NativeCppClass]
[Microsoft.VisualC.MiscellaneousBits(64)]
[Microsoft.VisualC.DebugInfoInPDB]
internal unsafe struct NativeAllocator{
	internal static void AssignEmptyAllocator(NativeAllocator* target, NativeAllocator* source) {
	}
}
}		// std
