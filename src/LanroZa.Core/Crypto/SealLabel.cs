namespace LanroZa.Core.Crypto;

/// <summary>
/// The kind of a sealed envelope. Each kind seals under its own AEAD label (<see cref="Seal.LabelName"/>),
/// so an envelope of one kind never opens as another.
/// </summary>
public enum SealLabel
{
    FileKey,
    Name,
    MkRecovery,
    DeviceGrant,
    DropPrivate,
    ShareSecret,
    Share,
    DropFileKey,
    DropName,
    ShareKey,
    ShareItem,
}
