/*
 * One path step: a required node id, plus optional plaintext and encrypted names.
 */
namespace LanroZa.Core.Models
{
    public sealed record DrivePathComponent
    {
        public required string Id { get; init; }

        public string? Name { get; init; }

        public string? EncryptedName { get; init; }
    }
}
