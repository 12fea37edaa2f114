// Stand-in for Windows.Win32.Security.SECURITY_ATTRIBUTES (CsWin32 on Windows): CreateFile's parameter type,
// always passed as null.
// The fields are written and read by the callers, on the other side of the API.
#pragma warning disable CS0649

namespace Windows.Win32.Security;

internal unsafe struct SECURITY_ATTRIBUTES
{
    public uint nLength;
    public void* lpSecurityDescriptor;
    public int bInheritHandle;
}
