namespace LanroZa.Core.Uploads;

using LanroZa.Core.Models;
using LanroZa.Core.Store;

/// One presigned part upload.
public readonly record struct UploadPart(int PartNumber, long Offset, long Length);

/// Pure upload geometry and name rules.
public static class UploadMath
{
    public const long Mebibyte = 1L << 20; // part sizes are MiB multiples
    public const long SingleUploadLimit = 32L * Mebibyte;
    public const long MinimumPartSize = 16L * Mebibyte;
    public const long MaximumPartCount = 10_000; // S3 multipart ceiling

    /// <summary>
    /// A file of exactly 32 MiB still goes up in one request. One byte more makes it multipart.
    /// </summary>
    public static UploadMode Mode(long size) => size > SingleUploadLimit ? UploadMode.Multipart : UploadMode.Single;

    /// <summary>
    /// The part size is at least 16 MiB and large enough that the file fits in 10,000 parts,
    /// rounded up to whole MiB. A 200 GiB file needs 20.48 MiB per part, so it gets 21 MiB. A
    /// negative size counts as zero and gets 16 MiB.
    /// </summary>
    public static long PartSize(long size) => CeilDiv(Math.Max(MinimumPartSize, CeilDiv(Math.Max(size, 0), MaximumPartCount)), Mebibyte) * Mebibyte;

    /// Contiguous parts covering the file; an empty file is one zero-length part.
    public static IReadOnlyList<UploadPart> Parts(long size, long partSize)
    {
        if (size <= 0) return [new UploadPart(1, 0, 0)];
        // A zero or negative part size is treated as 1 so the division below cannot fail.
        var step = Math.Max(partSize, 1);
        var count = (int)CeilDiv(size, step);
        return [.. Enumerable.Range(0, count)
            .Select(i => { long offset = i * step; return new UploadPart(i + 1, offset, Math.Min(step, size - offset)); })];
    }

    private static long CeilDiv(long value, long divisor) => (value + divisor - 1) / divisor;
}

public static partial class UploadNames
{
    public const int MaximumLength = 255;
    public const int MaximumAlternatives = 20;

    /// Splits a file name at its last dot; folders and dotfiles keep the whole name.
    public static (string Stem, string Ext) SplitExtension(string name, DriveNodeType type = DriveNodeType.File)
    {
        var dot = name.LastIndexOf('.');
        // dot > 0 keeps ".env" whole, and a name with a trailing dot such as "notes." also gets no
        // extension.
        return type is DriveNodeType.File && dot > 0 && dot < name.Length - 1
            ? (name[..dot], name[dot..])
            : (name, "");
    }

    /// "report.pdf" -> "report (1).pdf"; an existing " (n)" is replaced, not stacked.
    public static string WithCopySuffix(string name, int number, DriveNodeType type = DriveNodeType.File)
    {
        (string stem, string ext) = SplitExtension(name, type);
        return Fit(CopySuffix().Replace(stem, ""), $" ({number})", ext);
    }

    /// "report" -> "report (conflict 2026-05-03 1405)"; the name that keeps a
    /// write that lost the race, in UTC.
    public static string ConflictCopyName(string name, DateTimeOffset date)
    {
        var stamp = date.UtcDateTime.ToString("yyyy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture);
        (string stem, string ext) = SplitExtension(name);
        return Fit(stem, $" (conflict {stamp})", ext);
    }

    /// The first copy names that nobody in `taken` owns.
    public static IReadOnlyList<string> Alternatives(string name, IReadOnlySet<string> taken, DriveNodeType type = DriveNodeType.File)
    {
        var alternatives = new List<string>();
        // The bound on n ends the loop when nearly every suffix is taken, so fewer than 20 names
        // may come back.
        for (int n = 1; alternatives.Count < MaximumAlternatives && n < 10_000; n++)
        {
            var candidate = WithCopySuffix(name, n, type);
            if (!taken.Contains(NodeRecord.Key(candidate))) alternatives.Add(candidate);
        }

        return alternatives;
    }

    private static string Fit(string stem, string suffix, string ext)
    {
        int budget = Math.Max(1, MaximumLength - suffix.Length - ext.Length);
        // Only the stem is trimmed, and never below one character, so the result can still exceed
        // 255 when the suffix and extension alone are that long.
        while (stem.Length > budget && stem.Length > 1)
        {
            int cut = char.IsLowSurrogate(stem[^1]) && stem.Length > 2 ? 2 : 1;
            stem = stem[..^cut];
        }

        return stem + suffix + ext;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@" \(\d+\)$")]
    private static partial System.Text.RegularExpressions.Regex CopySuffix();
}
