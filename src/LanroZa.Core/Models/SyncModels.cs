/*
 * Paged sync response with changed nodes, a cursor and HasMore flag, plus a cursor-only change
 * event.
 */
using System.Collections.Generic;

namespace LanroZa.Core.Models;

public sealed record SyncChangesResponse(
    IReadOnlyList<DriveNode> Items,
    long                     Cursor,
    bool                     HasMore);

public sealed record SyncChangeEvent(long Cursor);
