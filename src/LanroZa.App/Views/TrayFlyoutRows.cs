/*
 * Three positional records hold plain display data for pairing, upload and activity rows, with no
 * logic.
 */
using Microsoft.UI.Xaml;

namespace LanroZa.App.Views;

public sealed record PairingRow(string Id, string Title);

/// <summary>
/// Error is nullable.
/// </summary>
public sealed record UploadRow(
    string Name, string Detail, string Glyph, double Percent,
    Microsoft.UI.Xaml.Visibility ProgressVisibility, string? Error);

public sealed record ActivityRow(string Name, string Detail, string Glyph, string When);
