using System;
using System.Collections.Generic;

namespace LanroZa.Desktop;

/// <summary>
/// Shell selection
/// </summary>
public sealed record ShellRequest(string Action, IReadOnlyList<string> Paths);
