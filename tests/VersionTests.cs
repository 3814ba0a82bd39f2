/*
 * Checks SAL.Version: parsing "v"-prefixed or bare strings and packed integers, formatting back,
 * the 0 to 99 range of each part, and ordering by major, then minor, then revision.
 */
using Xunit;
using Version = SAL.Version;

public class VersionTests
{
    [Fact]
    public void ParsesAndFormatsStringsAndInts()
    {
        Assert.Equal(new Version(1, 2, 3), Version.Parse("v1.2.3"));
        Assert.Equal(new Version(10, 0, 99), Version.Parse("10.0.99"));
        Assert.Equal("v1.2.3", new Version(1, 2, 3).ToString());
        // The integer form is major × 10000 + minor × 100 + revision: 1.2.3 gives 10000 + 200 + 3
        // = 10203.
        Assert.Equal(10203, new Version(1, 2, 3).ToInt());
        Assert.Equal(new Version(1, 2, 3), Version.Parse(10203));
        // 999999 is the largest integer that parses, giving 99.99.99; 1000000 is refused.
        Assert.Equal(new Version(99, 99, 99), Version.Parse(999999));
    }

    /// <summary>
    /// A fourth part or a part of 100 is refused; TryParse then returns false and leaves the
    /// default.
    /// </summary>
    [Theory]
    [InlineData("1.2.3.4")]
    [InlineData("100.0.0")]
    public void TryParseRefusesWhatParseCannotTake(string text)
    {
        Assert.False(Version.TryParse(text, out var v));
        Assert.Equal(default, v);
        Assert.ThrowsAny<ArgumentException>(() => Version.Parse(text));
    }

    [Fact]
    public void RefusesOutOfRangeParts()
    {
        Assert.Throws<ArgumentNullException>(() => Version.Parse(null));
        Assert.False(Version.TryParse(null, out _));
        // An oversized number throws OverflowException from Parse, while TryParse just returns
        // false.
        Assert.Throws<OverflowException>(() => Version.Parse("1.2.99999999999"));
        Assert.False(Version.TryParse("1.2.99999999999", out _));
        Assert.False(Version.TryParse(-1, out _));
        Assert.False(Version.TryParse(1000000, out _));
        Assert.Throws<ArgumentOutOfRangeException>(() => Version.Parse(1000000));
        // Each part is checked by the constructor and the Revision setter too, not only by
        // parsing.
        Assert.Throws<ArgumentOutOfRangeException>(() => new Version(0, 100, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Version(1, 2, 3) { Revision = -1 });
    }

    [Fact]
    public void OrdersByMajorThenMinorThenRevision()
    {
        // Parts compare as numbers, so 1.10.0 sorts after 1.9.99, and the duplicate 1.9.99 is
        // kept.
        var versions = new[] { "1.10.0", "1.9.99", "2.0.0", "0.0.1", "1.9.99" }.Select(Version.Parse).ToList();
        versions.Sort();

        Assert.Equal(new[] { "v0.0.1", "v1.9.99", "v1.9.99", "v1.10.0", "v2.0.0" }, versions.Select(v => v.ToString()));
        Assert.True(Version.Parse("1.10.0") > Version.Parse("1.9.99"));
        Assert.True(Version.Parse("1.2.3") >= Version.Parse("1.2.3"));
        Assert.True(Version.Parse("1.2.3") != Version.Parse("3.2.1"));
        // Equals with a string is false, but CompareTo with a string throws InvalidCastException.
        Assert.False(new Version(1, 2, 3).Equals("v1.2.3"));
        Assert.Throws<InvalidCastException>(() => new Version(1, 2, 3).CompareTo("v1.2.3"));
    }
}
