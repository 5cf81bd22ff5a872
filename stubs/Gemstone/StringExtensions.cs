// Stand-in for the Gemstone string helpers that the pollers call. See README.md.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Gemstone.StringExtensions;

/// <summary>
/// String helpers used for file names and text output.
/// </summary>
public static class StringExtensions
{
    private static readonly Regex s_tagPattern = new(@"\{(?<name>\w+)(?::(?<format>[^}]*))?\}", RegexOptions.Compiled);

    /// <summary>
    /// Replaces each <c>{Name}</c> or <c>{Name:format}</c> with the public property of that name
    /// on <paramref name="parameters"/>, formatted with the invariant culture. Tags that name no
    /// property are left as they are.
    /// </summary>
    public static string Interpolate(this string format, object parameters) =>
        s_tagPattern.Replace(format, match =>
        {
            object? value = parameters.GetType().GetProperty(match.Groups["name"].Value)?.GetValue(parameters);

            if (value is null)
                return match.Value;

            string? valueFormat = match.Groups["format"].Success ? match.Groups["format"].Value : null;
            return value is IFormattable formattable ? formattable.ToString(valueFormat, CultureInfo.InvariantCulture) : value.ToString() ?? "";
        });

    /// <summary>
    /// Replaces every character that may not appear in a file name.
    /// </summary>
    public static string ReplaceInvalidFileNameCharacters(this string value, char replacement)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => invalid.Contains(c) ? replacement : c).ToArray());
    }

    /// <summary>
    /// Gives <paramref name="nonNullValue"/> in place of a null string.
    /// </summary>
    public static string ToNonNullString(this string? value, string nonNullValue) =>
        value ?? nonNullValue;
}
