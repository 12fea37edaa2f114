namespace LanroZa.Core.Models;

/// <summary>Helpers for <see cref="KeyState"/>.</summary>
public static class KeyStateExtensions
{
    /// <summary>True when the account's key state requires file bytes to be
    /// client-encrypted.</summary>
    public static bool RequiresEncryptedWrites(this KeyState state) =>
        state is KeyState.Enabled or KeyState.Migrating;
}
