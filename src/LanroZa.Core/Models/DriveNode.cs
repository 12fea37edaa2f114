using System.Text.Json.Serialization;

namespace LanroZa.Core.Models
{
    /// <summary>
    /// A node without a Name displays as UnreadableName(Id); for Id "a1" that is "Unreadable item
    /// a1".
    /// </summary>
    public sealed record DriveNode
    {
        public required string Id { get; init; }

        /// <summary>
        /// Never ignored: null is still written even when serializer options skip nulls, so readers
        /// always see the key.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? ParentId { get; init; }

        public required DriveNodeType Type { get; init; }

        /// <summary>The node's plaintext name, if it is readable.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? Name { get; init; }

        /// <summary>
        /// Encrypted does not feed DisplayName, which tests only Name.
        /// </summary>
        public bool Encrypted { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? EncryptedName { get; init; }

        public long Size { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? MimeType { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? VersionId { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? Sha256 { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public FileEncryption? Enc { get; init; }

        public long Seq { get; init; }

        public DateTimeOffset CreatedAt { get; init; }

        public DateTimeOffset UpdatedAt { get; init; }

        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public DateTimeOffset? TrashedAt { get; init; }

        public bool Deleted { get; init; }

        /// <summary>
        /// Derived from Type and kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsFolder => Type == DriveNodeType.Folder;

        /// <summary>True when the node is trashed or deleted: it leaves the local tree.</summary>
        [JsonIgnore]
        public bool IsGone => Deleted || TrashedAt is not null;

        /// <summary>The plaintext name, or "Unreadable item &lt;id>".</summary>
        [JsonIgnore]
        public string DisplayName => Name ?? UnreadableName(Id);

        /// <summary>"Unreadable item &lt;id>" — the label for an entry whose name
        /// cannot be read.</summary>
        public static string UnreadableName(string id) => $"Unreadable item {id}";
    }
}
