/*
 * Declares the three values a theme choice can take.
 */
namespace GarmeLin.App;

/// <summary>
/// System is zero, so an unset or default value means System.
/// </summary>
public enum ThemeChoice { System, Light, Dark }
