using System;
using System.Collections.Generic;

namespace RalmeBex.App.ViewModels;

/// <summary>A named group of processes for split tunnelling (e.g. the browsers).</summary>
public sealed class AppPreset
{
    public string IconKey { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<string> Processes { get; init; } = Array.Empty<string>();
}
