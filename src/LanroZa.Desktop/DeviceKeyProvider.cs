namespace LanroZa.Desktop;

/// <summary>How the private device key is stored at rest.</summary>
public enum DeviceKeyProvider
{
    /// <summary>
    /// None is the zero value, so an unset provider reads as None.
    /// </summary>
    None,
    Tpm,
    Software,
}
