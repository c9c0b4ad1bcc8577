/*
 * Declares two exceptions that distinguish a missing template password from a wrong one, and a
 * category type describing its key, label, group, relative paths and XML parts.
 */
using System.Security.Cryptography;
using Localization;

namespace Alarmmonitor.Class.TCP;

public sealed class SettingsTemplatePasswordRequiredException : Exception;
public sealed class SettingsTemplateWrongPasswordException : Exception;

public sealed class SettingsTemplateCategory
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required string Group { get; init; }
    /// <summary>
    /// Unlike the three required properties, these may be left null when a category is created.
    /// </summary>
    public string[] RelativePaths { get; init; }

    public string XmlSectionName { get; init; }

    public string[] XmlElementNames { get; init; }
}
