/*
 * Record pairing per-part upload URLs with one shared expiry time.
 */
using System.Collections.Generic;
using System;

namespace LanroZa.Core.Models;

public sealed record UploadPartsResponse(
    IReadOnlyList<UploadPartUrl> Parts,
    DateTimeOffset ExpiresAt);
