namespace LanroZa.Core.Models
{
    /// <summary>
    /// A node's name: either <see cref="Plain"/> or <see cref="Encrypted"/>.
    /// </summary>
    public abstract record NodeName
    {
        /// <summary>
        /// Private so only the nested Plain and Encrypted records can derive, which makes every
        /// NodeName exactly one of those two cases.
        /// </summary>
        private NodeName()
        {
        }

        /// <summary>
        /// The overload chosen by the argument's type decides the case.
        /// </summary>
        public static NodeName Of(string name) => new Plain(name);

        public static NodeName Of(EncryptedName name) => new Encrypted(name);

        /// <summary>A name that is stored, and read, in the clear.</summary>
        public sealed record Plain(string Name) : NodeName;

        /// <summary>A name stored encrypted, together with its fingerprint.</summary>
        public sealed record Encrypted(EncryptedName Value) : NodeName;

        /// <summary>The plaintext carried by a <see cref="Plain"/> name; null for an encrypted one.</summary>
        internal string? PlainName => (this as Plain)?.Name;

        /// <summary>The value carried by an <see cref="Encrypted"/> name; null for a plain one.</summary>
        internal EncryptedName? EncryptedValue => (this as Encrypted)?.Value;
    }
}
