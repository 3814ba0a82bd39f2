/*
 * Checks the SimpleJSON parser on nested objects and arrays, every string escape, numbers and
 * literals, and the lookup helpers GetString and GetStringOrDefault, then feeds it malformed text
 * and checks that each error message names what is wrong.
 */
using SimpleJSON;
using Xunit;

public class SimpleJSONTests
{
    [Fact]
    public void ParsesNestingEscapesAndLiterals()
    {
        var root = (JSONObject)JSON.Parse(" {\"commands\": [ {\"cmd\": \"N\", \"file\": \"a\\\\b \\\"c\\\"\\/d\\u00e9\\ud83d\\ude00\\n\\t\\r\\b\\f\"}, [], {} ],"
            + " \"n\": -12.5e+3, \"t\": true, \"f\": false, \"z\": null, \"e\": {\"x\": [1, [2]]}}\r\n");
        var commands = (JSONArray)root["commands"];

        Assert.Equal(3, commands.Count);
        Assert.Equal("a\\b \"c\"/d\u00e9\U0001F600\n\t\r\b\f", ((JSONObject)commands[0]).GetString("file"));
        Assert.Equal(0, ((JSONArray)commands[1]).Count);
        Assert.IsType<JSONObject>(commands[2]);
        // Numbers and literals read back as their source text, so "-12.5e+3" is not reformatted.
        Assert.Equal("-12.5e+3", root.GetString("n"));
        Assert.Equal("true", root.GetString("t"));
        Assert.Equal("false", root.GetString("f"));
        Assert.IsType<JSONNull>(root["z"]);
        Assert.Equal("2", ((JSONArray)((JSONArray)root["e"]["x"])[1])[0].Value);
        // The indexer gives null for a missing key, while GetString throws KeyNotFoundException.
        Assert.Null(root["missing"]);
    }

    [Fact]
    public void GetStringOrDefaultGivesTheDefaultForMissingOrNull()
    {
        var cmd = (JSONObject)JSON.Parse("{\"cmd\": \"P\", \"perm\": \"755\", \"none\": null}");

        Assert.Equal("755", cmd.GetStringOrDefault("perm", null));
        // A JSON null counts as missing, so the default is returned.
        Assert.Equal("x", cmd.GetStringOrDefault("none", "x"));
        Assert.Null(cmd.GetStringOrDefault("missing", null));
        Assert.Throws<KeyNotFoundException>(() => cmd.GetString("file"));
    }

    /// <summary>
    /// "01" fails on the "1" left after reading 0, while "tru" is not taken as a value at all.
    /// </summary>
    [Theory]
    [InlineData("", "expected a value")]
    [InlineData("{\"a\": 1,}", "expected a string key")]
    [InlineData("{\"a\" 1}", "expected ':'")]
    [InlineData("[1 2]", "expected ']'")]
    [InlineData("\"abc", "unterminated string")]
    [InlineData("\"a\\x\"", "invalid escape")]
    [InlineData("\"\\u12\"", "four hex digits")]
    [InlineData("\"a\nb\"", "control character")]
    [InlineData("01", "unexpected text after the value")]
    [InlineData("tru", "expected a value")]
    public void MalformedTextThrowsWithWhatIsWrong(string text, string message)
    {
        Assert.Contains(message, Assert.ThrowsAny<Exception>(() => JSON.Parse(text)).Message);
    }
}
