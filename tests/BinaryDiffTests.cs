/*
 * Checks the BinaryDiff round trip and its checks: a patch made by CreateDiff or
 * CreateDiffInternal rebuilds the new bytes when applied to the old ones, precise mode still finds
 * shifted data, and ApplyPatchInternal refuses a patch whose base or result does not match, with
 * an InvalidDataException that says which.
 */
using Xunit;
using static BinaryDiff.BinaryDiff;

public class BinaryDiffTests
{
    /// <summary>
    /// Seed 1 gives the same 5000 bytes on every run, so the patch sizes asserted below stay the
    /// same; New is 2048 + 1024 + 3 + 77 = 3152 bytes.
    /// </summary>
    static readonly byte[] Old = Random(5000);
    // Moved blocks and a new tail, so the patch holds copies and inserts.
    static readonly byte[] New = Old.Skip(1024).Take(2048).Concat(Old.Take(1024)).Concat(new byte[] { 1, 2, 3 }).Concat(new byte[77]).ToArray();

    static byte[] Random(int length)
    {
        var data = new byte[length];
        new Random(1).NextBytes(data);
        return data;
    }

    /// <summary>
    /// Writes the patch to memory through the internal entry point, with the same 64 argument as
    /// the file-based test.
    /// </summary>
    static byte[] Diff(byte[] oldData, byte[] newData, bool precise)
    {
        var patch = new MemoryStream();
        CreateDiffInternal(oldData, newData, patch, 64, precise);
        return patch.ToArray();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CreateDiffThenApplyPatchGivesTheNewFile(bool precise)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, "old"), Old);
        File.WriteAllBytes(Path.Combine(dir, "new"), New);

        CreateDiff(Path.Combine(dir, "old"), Path.Combine(dir, "new"), Path.Combine(dir, "patch"), 64, precise);
        // An earlier result in the output file is written over.
        File.WriteAllBytes(Path.Combine(dir, "out"), Old);
        ApplyPatch(Path.Combine(dir, "old"), Path.Combine(dir, "patch"), Path.Combine(dir, "out"));

        Assert.Equal(New, File.ReadAllBytes(Path.Combine(dir, "out")));
        // Under half of New's 3152 bytes means below 1576, which only holds if most of New is
        // taken from Old rather than stored as it is.
        Assert.True(new FileInfo(Path.Combine(dir, "patch")).Length < New.Length / 2);
    }

    [Fact]
    public void PreciseFindsBlocksAtAnyOffset()
    {
        // Dropping the first 13 bytes leaves 4987 bytes that all appear in Old, only 13 bytes
        // earlier.
        var shifted = Old.Skip(13).ToArray();

        Assert.True(Diff(Old, shifted, true).Length < 100);
        // Precise mode makes a patch under 100 bytes, while the other mode's patch is larger than
        // the 4987 bytes it rebuilds.
        Assert.True(Diff(Old, shifted, false).Length > shifted.Length);
    }

    [Fact]
    public void ApplyPatchRefusesAWrongBaseOrAWrongResult()
    {
        var patch = Diff(Old, New, false);
        var changedBase = (byte[])Old.Clone();
        // Flipping one bit keeps the length, so only the base hash check can catch it.
        changedBase[10] ^= 1;
        var corrupted = (byte[])patch.Clone();
        // The new tail's 1, 2, 3 bytes appear as they are in the patch; flipping a bit there
        // leaves the base checks passing, so only the output hash fails.
        corrupted[corrupted.AsSpan().IndexOf(new byte[] { 1, 2, 3 })] ^= 1;

        // Ten bytes is the wrong length, which is reported before any hash is compared.
        Assert.Contains("Base file is of the wrong length", Assert.Throws<InvalidDataException>(() => ApplyPatchInternal(Old.Take(10).ToArray(), new MemoryStream(patch))).Message);
        Assert.Contains("Base hash does not match", Assert.Throws<InvalidDataException>(() => ApplyPatchInternal(changedBase, new MemoryStream(patch))).Message);
        Assert.Contains("Output hash does not match", Assert.Throws<InvalidDataException>(() => ApplyPatchInternal(Old, new MemoryStream(corrupted))).Message);
    }
}
