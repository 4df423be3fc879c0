/*
 * Converts ChangesetStatus from a string through its explicit conversion, and back to its string.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

/// <summary>
/// Lets TypeDescriptor-based conversion turn a string into a ChangesetStatus. Every other source
/// type is left to the base class.
/// </summary>
internal sealed class ChangesetStatusTypeConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    /// <summary>
    /// Hands any string to ChangesetStatus's explicit operator. Which strings are accepted is
    /// decided there, not here.
    /// </summary>
    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value is string text ? (ChangesetStatus)text : base.ConvertFrom(context, culture, value);

    /// <summary>
    /// Handles only conversion to string, through ToString. All other targets go to the base
    /// converter.
    /// </summary>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        => destinationType == typeof(string) && value is ChangesetStatus status
            ? status.ToString()
            : base.ConvertTo(context, culture, value, destinationType);
}

internal sealed class ChangesetStatusJsonConverter : JsonConverter<ChangesetStatus>
{
    /// <summary>
    /// A JSON null makes GetString return null and is rejected with a JsonException. Any non-string
    /// token makes GetString itself throw.
    /// </summary>
    public override ChangesetStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => (ChangesetStatus)(reader.GetString() ?? throw new JsonException("A changeset status must be a string."));

    /// <summary>
    /// Always writes a JSON string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ChangesetStatus value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}
