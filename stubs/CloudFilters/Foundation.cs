// Stand-in for the Win32 foundation types (HRESULT, NTSTATUS, HANDLE, PCWSTR) that the
// Microsoft.Windows.CsWin32 generator emits on Windows; compiled into LanroZa.CloudFiles everywhere else.
namespace Windows.Win32.Foundation;

/// <summary>A COM/Win32 result code; negative values are failures.</summary>
internal readonly struct HRESULT(int value)
{
    public readonly int Value = value;

    public static readonly HRESULT S_OK = new(0);

    public bool Succeeded => Value >= 0;
    public bool Failed => Value < 0;

    public static bool operator ==(HRESULT a, HRESULT b) => a.Value == b.Value;
    public static bool operator !=(HRESULT a, HRESULT b) => a.Value != b.Value;
    public override bool Equals(object? obj) => obj is HRESULT other && Value == other.Value;
    public override int GetHashCode() => Value;
}

/// <summary>A kernel status code, as the cloud files engine takes it back in CfExecute.</summary>
internal readonly struct NTSTATUS(int value)
{
    public readonly int Value = value;

    public static bool operator ==(NTSTATUS a, NTSTATUS b) => a.Value == b.Value;
    public static bool operator !=(NTSTATUS a, NTSTATUS b) => a.Value != b.Value;
    public override bool Equals(object? obj) => obj is NTSTATUS other && Value == other.Value;
    public override int GetHashCode() => Value;
}

/// <summary>An open handle; here a file descriptor.</summary>
internal readonly struct HANDLE(IntPtr value)
{
    public readonly IntPtr Value = value;

    public static HANDLE Null => default;

    public static explicit operator IntPtr(HANDLE handle) => handle.Value;
}

/// <summary>A pointer to a NUL-terminated UTF-16 string.</summary>
internal readonly unsafe struct PCWSTR(char* value)
{
    public readonly char* Value = value;

    public override string ToString() => Value is null ? "" : new string(Value);
}
