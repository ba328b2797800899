/*
 * Groups an ordered list of screens under a kind, title and detail text.
 */
using System.Collections.Generic;

namespace GalnoRel.Core.Models;

public sealed record ScreenSection(
    ScreenSectionKind Kind,
    string Title,
    string Detail,
    IReadOnlyList<Screen> Screens);
