/*
 * Record carrying the part numbers for which upload URLs are requested.
 */
using System.Collections.Generic;

namespace LanroZa.Core.Models;

public sealed record UploadPartsPayload(
    IReadOnlyList<int> PartNumbers);
