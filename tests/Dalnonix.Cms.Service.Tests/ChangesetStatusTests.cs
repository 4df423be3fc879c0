/*
 * Checks the string-backed ChangesetStatus value: how strings convert to it, how it prints and
 * compares, and how JSON and TypeDescriptor convert it.
 */
using System.ComponentModel;
using System.Text.Json;
using Dalnonix.Cms.Service.V1.Internal.Changesets;

namespace Dalnonix.Cms.Service.Tests;

public class ChangesetStatusTests
{
    [Fact]
    public void Known_spellings_map_to_the_canonical_value_and_unknown_ones_are_kept()
    {
        // Conversion ignores case for known values and maps them to the canonical spelling;
        // archived is no known value and is kept as given.
        var published = (ChangesetStatus)"PUBLISHED";
        var archived = (ChangesetStatus)"archived";

        Assert.Equal(ChangesetStatus.Published, published);
        Assert.Equal("published", published.ToString());
        Assert.Equal("archived", archived.ToString());
        Assert.False(ChangesetStatus.IsDefined(archived));
        Assert.True(ChangesetStatus.IsNullOrEmpty(default(ChangesetStatus)));
        // The default value and the empty string are equal and hash alike, so either one counts as
        // no status.
        Assert.Equal(default(ChangesetStatus), (ChangesetStatus)"");
        Assert.Equal(default(ChangesetStatus).GetHashCode(), ((ChangesetStatus)"").GetHashCode());
    }

    [Fact]
    public void Converters_read_through_the_explicit_conversion_and_write_the_string()
    {
        // JSON writes the canonical camelCase string and reads any casing through the same
        // conversion.
        Assert.Equal("\"publishFailed\"", JsonSerializer.Serialize(ChangesetStatus.PublishFailed));
        Assert.Equal(ChangesetStatus.Active, JsonSerializer.Deserialize<ChangesetStatus>("\"ACTIVE\""));
        Assert.Equal(ChangesetStatus.Reactivating, TypeDescriptor.GetConverter(typeof(ChangesetStatus)).ConvertFromString("reactivating"));
    }
}
