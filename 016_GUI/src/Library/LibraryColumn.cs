/*
 * Immutable column description holding a header, unit, format string and a width that defaults to
 * 90.
 */
namespace GUI.Library;

public sealed record LibraryColumn(string Header,
    string Unit, string Format, int Width = 90);
