namespace std{		// basic_string: the assign member that jclient.mc.cs calls
internal unsafe partial struct NativeString{
/// <summary>
/// Makes target hold the count characters of source from pos on (fewer where source ends first),
/// inline below BufferSize characters, else in a buffer from HelperClass.@new.
/// </summary>
internal static void Assign(NativeString* target, NativeString* source, uint pos, uint count) {
uint size = (uint)*(int*)((byte*)source + SizeOffset) - pos;
if (count < size) size = count;
char* from = BufferSize <= (uint)(*(int*)((byte*)source + CapacityOffset)) ? *(char**)source : (char*)source;
char* chars = (char*)HelperClass.@new((size + 1) * 2);
System.Buffer.MemoryCopy(from + pos, chars, size * 2, size * 2);
chars[size] = '\0';
ResetBuffer(target);
if (size < BufferSize) {
System.Buffer.MemoryCopy(chars, target, (size + 1) * 2, (size + 1) * 2);
HelperClass.delete(chars);
}
else {
*(char**)target = chars;
*(int*)((byte*)target + CapacityOffset) = (int)size;
}
*(int*)((byte*)target + SizeOffset) = (int)size;
}
}
}
