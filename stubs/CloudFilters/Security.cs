// Stand-in for Windows.Win32.Security.SECURITY_ATTRIBUTES (CsWin32 on Windows): CreateFile's parameter type,
// always passed as null.
namespace Windows.Win32.Security;

internal struct SECURITY_ATTRIBUTES;
