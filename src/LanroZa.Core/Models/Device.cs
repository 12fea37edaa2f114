/*
 * Record of one device's name, platform, app version, timestamps and current/keys flags; SignedIn
 * is the only settable property.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace LanroZa.Core.Models;

public sealed record Device
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public DevicePlatform Platform { get; init; }

    public string? AppVersion { get; init; }

    public DateTimeOffset LastSeenAt { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public bool Current { get; init; }

    public bool HasKeys { get; init; }

    /// <summary>
    /// Defaults to true unless set during initialization.
    /// </summary>
    public bool SignedIn { get; set; } = true;
}
