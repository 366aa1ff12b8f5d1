/*
 * Two serializable exception types internal to the assembly, each a thin pass-through to
 * System.Exception constructors. ModuleLoadException also carries fixed text for a nested failure
 * during C++ module loading.
 */
using System;
namespace NativeModuleErrors{		// module b
[Serializable]
internal class Exception : System.Exception {
	protected Exception(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : 
		base(info, context) {
	}
	public Exception(String message, System.Exception innerException) : 
			base(message, innerException) {
	}
	public Exception(String message) : 
			base(message) {}
}	// Exception

[Serializable]
internal class ModuleLoadException : System.Exception {
	public const String Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

	protected ModuleLoadException(System.Runtime.Serialization.SerializationInfo info, 
		System.Runtime.Serialization.StreamingContext context) : base(info, context) {
	}
	public ModuleLoadException(String message, System.Exception innerException) : 
	base(message, innerException) {
	}
	public ModuleLoadException(String message) : base(message) {}
}	// ModuleLoadException
}		// b
