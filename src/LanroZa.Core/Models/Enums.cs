/*
 * Defines the closed sets of values the client exchanges with the service as JSON. Each enum is
 * bound through its JsonConverter attribute to WireEnumConverter, and JsonStringEnumMemberName
 * gives the string each member carries on the wire. Naming styles differ by enum: lowercase words,
 * camelCase for updatedAt, snake case for past_due, and upper snake case for the error codes, so a
 * new member must copy its own enum's style exactly. Where an enum has an Unknown member, it sits
 * at zero with no wire name. ShareLimits holds plain numeric constants beside the enums.
 */
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// Members start at 1, so default(DriveNodeType), which is 0, is not a named member; a field never
/// set reads as neither File nor Folder.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<DriveNodeType>))]
public enum DriveNodeType
{
    [JsonStringEnumMemberName("file")] File = 1,
    [JsonStringEnumMemberName("folder")] Folder = 2,
}

[JsonConverter(typeof(WireEnumConverter<DriveSortField>))]
public enum DriveSortField
{
    [JsonStringEnumMemberName("name")] Name = 1,
    /// <summary>
    /// The converter is given this exact camelCase string, unlike the single lowercase words of the
    /// other members.
    /// </summary>
    [JsonStringEnumMemberName("updatedAt")] UpdatedAt = 2,
    [JsonStringEnumMemberName("size")] Size = 3,
}

[JsonConverter(typeof(WireEnumConverter<DriveSortOrder>))]
public enum DriveSortOrder
{
    [JsonStringEnumMemberName("asc")] Asc = 1,
    [JsonStringEnumMemberName("desc")] Desc = 2,
}

[JsonConverter(typeof(WireEnumConverter<UploadMode>))]
public enum UploadMode
{
    [JsonStringEnumMemberName("single")] Single = 1,
    [JsonStringEnumMemberName("multipart")] Multipart = 2,
}

/// <summary>
/// Values are explicit, so reordering the three members does not change the numbers they hold.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<UploadConflictStrategy>))]
public enum UploadConflictStrategy
{
    [JsonStringEnumMemberName("rename")] Rename = 1,
    [JsonStringEnumMemberName("replace")] Replace = 2,
    [JsonStringEnumMemberName("fail")] Fail = 3,
}

[JsonConverter(typeof(WireEnumConverter<KeyState>))]
public enum KeyState
{
    /// <summary>
    /// Unknown is zero, so a default or unset KeyState reads as Unknown; it is the only member here
    /// with no wire name.
    /// </summary>
    Unknown = 0,
    [JsonStringEnumMemberName("enabled")] Enabled = 1,
    [JsonStringEnumMemberName("migrating")] Migrating = 2,
    [JsonStringEnumMemberName("disabling")] Disabling = 3,
}

[JsonConverter(typeof(WireEnumConverter<PairingStatus>))]
public enum PairingStatus
{
    /// <summary>
    /// Values 1 to 6 are distinct states; the enum itself places no limit on which state may follow
    /// which.
    /// </summary>
    Unknown = 0,
    [JsonStringEnumMemberName("pending")] Pending = 1,
    [JsonStringEnumMemberName("responded")] Responded = 2,
    [JsonStringEnumMemberName("revealed")] Revealed = 3,
    [JsonStringEnumMemberName("approved")] Approved = 4,
    [JsonStringEnumMemberName("denied")] Denied = 5,
    [JsonStringEnumMemberName("expired")] Expired = 6,
}

/// <summary>
/// Wire names here are upper snake case, so NameConflict travels as NAME_CONFLICT; Unknown at 0 has
/// no name and is what a default DriveErrorCode holds.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<DriveErrorCode>))]
public enum DriveErrorCode
{
    Unknown = 0,
    [JsonStringEnumMemberName("NAME_CONFLICT")] NameConflict = 1,
    [JsonStringEnumMemberName("QUOTA_EXCEEDED")] QuotaExceeded = 2,
    [JsonStringEnumMemberName("INVALID_MOVE")] InvalidMove = 3,
    [JsonStringEnumMemberName("NOT_FOUND")] NotFound = 4,
    [JsonStringEnumMemberName("UPLOAD_EXPIRED")] UploadExpired = 5,
    [JsonStringEnumMemberName("UPLOAD_INCOMPLETE")] UploadIncomplete = 6,
    [JsonStringEnumMemberName("VALIDATION_ERROR")] ValidationError = 7,
    [JsonStringEnumMemberName("ACCOUNT_DISABLED")] AccountDisabled = 8,
    [JsonStringEnumMemberName("INVALID_PASSWORD")] InvalidPassword = 9,
    [JsonStringEnumMemberName("INVALID_KEY_PROOF")] InvalidKeyProof = 10,
    [JsonStringEnumMemberName("ENCRYPTION_REQUIRED")] EncryptionRequired = 11,
    [JsonStringEnumMemberName("E2E_NOT_ENABLED")] E2ENotEnabled = 12,
    [JsonStringEnumMemberName("KEYS_EXIST")] KeysExist = 13,
    [JsonStringEnumMemberName("INVALID_CODE")] InvalidCode = 14,
    [JsonStringEnumMemberName("PAIRING_STATE")] PairingState = 15,
    [JsonStringEnumMemberName("PAIRING_EXPIRED")] PairingExpired = 16,
    [JsonStringEnumMemberName("VERSION_CONFLICT")] VersionConflict = 17,
    [JsonStringEnumMemberName("COMMITMENT_MISMATCH")] CommitmentMismatch = 18,
    [JsonStringEnumMemberName("RATE_LIMITED")] RateLimited = 19,
    [JsonStringEnumMemberName("SHARE_EXPIRED")] ShareExpired = 20,
    [JsonStringEnumMemberName("SHARE_PASSWORD_REQUIRED")] SharePasswordRequired = 21,
    [JsonStringEnumMemberName("SHARE_ACCESS_DENIED")] ShareAccessDenied = 22,
    [JsonStringEnumMemberName("SHARE_NOT_SEALED")] ShareNotSealed = 23,
    [JsonStringEnumMemberName("SHARE_EMAIL_LIMIT")] ShareEmailLimit = 24,
    [JsonStringEnumMemberName("SHARE_CHANGED")] ShareChanged = 25,
    [JsonStringEnumMemberName("E2E_STATE")] E2EState = 26,
    [JsonStringEnumMemberName("SHARE_UPLOADING")] ShareUploading = 27,
    [JsonStringEnumMemberName("WRITE_CONFLICT")] WriteConflict = 28,
    [JsonStringEnumMemberName("SESSION_UNUSABLE")] SessionUnusable = 29,
    [JsonStringEnumMemberName("UPLOAD_REMOVED")] UploadRemoved = 30,
    /// <summary>
    /// Numbers run from 1 to 31 with no gaps, so a new code takes the next number and its own upper
    /// snake case name.
    /// </summary>
    [JsonStringEnumMemberName("PAIRING_RATE_LIMITED")] PairingRateLimited = 31,
}

[JsonConverter(typeof(WireEnumConverter<ShareStatus>))]
public enum ShareStatus
{
    Unknown = 0,
    [JsonStringEnumMemberName("pending")] Pending = 1,
    [JsonStringEnumMemberName("active")] Active = 2,
    [JsonStringEnumMemberName("expired")] Expired = 3,
    [JsonStringEnumMemberName("unavailable")] Unavailable = 4,
}

/// <summary>
/// Values are const, so they are copied into each referencing assembly at compile time, and
/// changing one needs that code rebuilt.
/// </summary>
public static class ShareLimits
{
    public const int MaxItems = 500;

    public const int EmailMaxRecipients = 10;
    public const int EmailDailyLimit = 50;
    public const int EmailMessageMax = 1000;
}

[JsonConverter(typeof(WireEnumConverter<DevicePlatform>))]
public enum DevicePlatform
{
    Unknown = 0,
    [JsonStringEnumMemberName("windows")] Windows = 1,
    [JsonStringEnumMemberName("mac")] Mac = 2,
    [JsonStringEnumMemberName("android")] Android = 3,
}

/// <summary>
/// Unknown has no wire name; it is the state of an account that never had a subscription.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<BillingStatus>))]
public enum BillingStatus
{
    Unknown = 0,
    [JsonStringEnumMemberName("active")] Active = 1,
    /// <summary>
    /// past_due is the one snake case name among these otherwise single-word values.
    /// </summary>
    [JsonStringEnumMemberName("past_due")] PastDue = 2,
    [JsonStringEnumMemberName("unpaid")] Unpaid = 3,
}

[JsonConverter(typeof(WireEnumConverter<BillingRedirectKind>))]
public enum BillingRedirectKind
{
    Unknown = 0,
    [JsonStringEnumMemberName("checkout")] Checkout = 1,
    [JsonStringEnumMemberName("portal")] Portal = 2,
}
