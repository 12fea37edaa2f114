using System.Diagnostics.CodeAnalysis;

namespace LanroZa.Core.Models
{
    /// <summary>
    /// Per-file encryption metadata: the wrapped file key and its key version.
    /// </summary>
    public sealed record FileEncryption
    {
        /// <summary>
        /// Stays 1 when the JSON omits it; KeyVersion defaults the same way.
        /// </summary>
        public int V { get; set; } = 1;

        public required string WrappedKey { get; init; }

        public int KeyVersion { get; set; } = 1;
    }
}
