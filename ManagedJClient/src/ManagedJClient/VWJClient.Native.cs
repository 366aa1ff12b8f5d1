using System;
//begin wrapper
namespace ManagedJClient
{
/// <summary>
/// The other half of VWJClient: it makes the native client the calls go through, and Release frees
/// that client and the helper.
/// </summary>
public partial class VWJClient
{
	unsafe public VWJClient()
	{
		umVWClient = (VWClient*)Module1.@new((uint)sizeof(VWClient));
	}
	unsafe private void Release()
	{
		Module1.delete(umVWClient);
		HelperClass.delete(helper);
	}
}
}
