/*
 * String-backed enumeration of changeset states, with a fixed set of known values and custom JSON
 * and type converters. Comparison ignores case. The explicit string conversion maps any known
 * spelling to its canonical instance and keeps unknown strings as they are, so values outside the
 * list can still be carried and checked with IsDefined. A default instance holds null and counts
 * as equal to an empty one.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

using Dalnonix.Cms.Contracts.V1;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Serialization;

/// <summary>
/// The lifecycle of a content changeset ("project" in the EPiServer data model),
/// see <see cref="PublishChangesetJobResult.ChangesetStatus"/>.
/// </summary>
[StringEnum]
[TypeConverter(typeof(ChangesetStatusTypeConverter))]
[JsonConverter(typeof(ChangesetStatusJsonConverter))]
[DebuggerDisplay("{_value,nq}")]
internal readonly struct ChangesetStatus : IStringEnum<ChangesetStatus>, IEquatable<ChangesetStatus>
{
    /// <summary>
    /// Null for default(ChangesetStatus); the members below treat that the same as an empty string.
    /// </summary>
    private readonly string? _value;

    private ChangesetStatus(string value) => _value = value;

    public static ChangesetStatus Active { get; } = new("active");

    public static ChangesetStatus Publishing { get; } = new("publishing");

    public static ChangesetStatus PublishFailed { get; } = new("publishFailed");

    public static ChangesetStatus Published { get; } = new("published");

    public static ChangesetStatus DelayedPublished { get; } = new("delayedPublished");

    public static ChangesetStatus Reactivating { get; } = new("reactivating");

    private static readonly ChangesetStatus[] Values =
    [
        Active,
        Publishing,
        PublishFailed,
        Published,
        DelayedPublished,
        Reactivating,
    ];

    /// <summary>
    /// Relies on the struct's case-insensitive Equals and GetHashCode, so lookups ignore case.
    /// </summary>
    private static readonly HashSet<ChangesetStatus> ValueSet = new(Values);

    [JsonIgnore]
    public int Length => _value?.Length ?? 0;

    /// <summary>
    /// Enable `ToString()` pure functionality.
    /// </summary>
    /// <returns>Underlying value.</returns>
    public override string ToString() => _value ?? string.Empty;

    /// <inheritdoc/>
    public bool Equals(ChangesetStatus other)
        => string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase)
           || (string.IsNullOrEmpty(_value) && string.IsNullOrEmpty(other._value));

    [EditorBrowsable(EditorBrowsableState.Never)]
    public override bool Equals(object? obj)
        => obj is ChangesetStatus other && Equals(other);

    /// <summary>
    /// Hashes ignoring case to stay consistent with Equals. Null and empty both hash to 0 because
    /// Equals treats them as equal.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override int GetHashCode()
        => string.IsNullOrEmpty(_value)
            ? 0
            : _value.GetHashCode(StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Convert a string value to the corresponding enum.
    /// </summary>
    /// <param name="value">
    /// The string to convert to an enum.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// When <paramref name="value"/> is <see langword="null"/>.
    /// </exception>
    /// <returns>The corresponding enum.</returns>
    public static explicit operator ChangesetStatus(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        var targetValue = new ChangesetStatus(value);
        // Returns the stored instance when a known value matches, so "PUBLISHED" yields Published
        // with its "published" spelling. "archived" comes back unchanged, and IsDefined reports
        // false for it.
        return ValueSet.TryGetValue(targetValue, out var enumValue) ? enumValue : targetValue;
    }

    public static bool operator ==(ChangesetStatus left, ChangesetStatus right) => left.Equals(right);

    public static bool operator !=(ChangesetStatus left, ChangesetStatus right) => !left.Equals(right);

    public static IList<ChangesetStatus> GetValues() => Values;

    public static bool IsDefined(ChangesetStatus value) => ValueSet.Contains(value);

    /// <summary>
    /// True for a null argument and for any value whose Length is 0, including
    /// default(ChangesetStatus).
    /// </summary>
    public static bool IsNullOrEmpty(ChangesetStatus? value) => value is not { Length: > 0 };
}
