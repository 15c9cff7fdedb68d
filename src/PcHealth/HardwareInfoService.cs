using System.Collections.Generic;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using Wmi = System.Management;

namespace Zenmetix.App.Modules.PcHealth;

/// <summary>One card: a heading, its rows of key and value, how it stands and an optional note.</summary>
public sealed record InfoItem(string Heading, IReadOnlyList<(string Key, string Value)> Rows,
    Severity Status = Severity.Good, string? Note = null);

/// <summary>One glyph with a title, for the bit in the middle of the page.</summary>
public sealed record InfoGroup(string Title, string Glyph, IReadOnlyList<InfoItem> Items);
