/*
 * Computes a 64-bit hash of a byte range by running the x64 128-bit MurmurHash3 variant with a
 * fixed seed and XORing its two 64-bit halves. The public method pins the array and hands a raw
 * pointer to the private implementation. That implementation mixes whole 16-byte blocks into two
 * lanes, folds in the 0 to 15 trailing bytes, and then finalizes both lanes with fmix64.
 */
using System.Runtime.CompilerServices;

public class MurmurHash3
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static uint rotl32(uint x, int r) { return (x << r) | (x >> (32 - r)); }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static ulong rotl64(ulong x, int r) { return (x << r) | (x >> (64 - r)); }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static uint fmix32(uint h) { h ^= h >> 16; h *= 0x85ebca6b; h ^= h >> 13; h *= 0xc2b2ae35; h ^= h >> 16; return h; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static ulong fmix64(ulong k) { k ^= k >> 33; k *= 0xff51afd7ed558ccdL; k ^= k >> 33; k *= 0xc4ceb9fe1a85ec53L; k ^= k >> 33; return k; }

    public static unsafe ulong MurmurHash3_x64_64(byte[] data, long offset, int len)
    {
        ulong out1, out2;
        // Pinning stops the garbage collector from moving the array while the pointer is in use;
        // reads are unchecked, so offset + len must stay within data.
        fixed (byte* pdata = data)
            MurmurHash3_x64_128_Impl(pdata + offset, len, 0xDEADBEEF, out out1, out out2);
        // XOR folds the 128-bit result into 64 bits.
        return out1 ^ out2;
    }

    static unsafe void MurmurHash3_x64_128_Impl(byte* data, int len, uint seed, out ulong out1, out ulong out2)
    {
        // For len = 20 this gives nblocks = 1, leaving a 4-byte tail.
        int nblocks = len / 16;

        ulong h1 = seed;
        ulong h2 = seed;

        const ulong c1 = 0x87c37b91114253d5L;
        const ulong c2 = 0x4cf5ad432745937fL;

        // Each block is two 8-byte words read in the machine's native byte order.
        ulong* blocks = (ulong*)data;

        for (int i = 0; i < nblocks; i++)
        {
            ulong k1 = blocks[i * 2 + 0];
            ulong k2 = blocks[i * 2 + 1];

            k1 *= c1;
            k1 = rotl64(k1, 31);
            k1 *= c2;
            h1 ^= k1;

            h1 = rotl64(h1, 27);
            h1 += h2;
            h1 = h1 * 5 + 0x52dce729;

            k2 *= c2;
            k2 = rotl64(k2, 33);
            k2 *= c1;
            h2 ^= k2;

            h2 = rotl64(h2, 31);
            h2 += h1;
            h2 = h2 * 5 + 0x38495ab5;
        }

        byte* tail = data + nblocks * 16;

        ulong k1b = 0;
        ulong k2b = 0;

        // Cases fall through downward, so len & 15 = 4 gathers tail[0..3] into k1b. k2b is only
        // touched when 9 or more bytes remain, and 0 skips the tail entirely.
        switch (len & 15)
        {
            case 15: k2b ^= ((ulong)tail[14]) << 48; goto case 14;
            case 14: k2b ^= ((ulong)tail[13]) << 40; goto case 13;
            case 13: k2b ^= ((ulong)tail[12]) << 32; goto case 12;
            case 12: k2b ^= ((ulong)tail[11]) << 24; goto case 11;
            case 11: k2b ^= ((ulong)tail[10]) << 16; goto case 10;
            case 10: k2b ^= ((ulong)tail[9]) << 8; goto case 9;
            case 9: k2b ^= ((ulong)tail[8]) << 0;

                k2b *= c2;
                k2b = rotl64(k2b, 33);
                k2b *= c1;
                h2 ^= k2b;
                goto case 8;

            case 8: k1b ^= ((ulong)tail[7]) << 56; goto case 7;
            case 7: k1b ^= ((ulong)tail[6]) << 48; goto case 6;
            case 6: k1b ^= ((ulong)tail[5]) << 40; goto case 5;
            case 5: k1b ^= ((ulong)tail[4]) << 32; goto case 4;
            case 4: k1b ^= ((ulong)tail[3]) << 24; goto case 3;
            case 3: k1b ^= ((ulong)tail[2]) << 16; goto case 2;
            case 2: k1b ^= ((ulong)tail[1]) << 8; goto case 1;
            case 1: k1b ^= ((ulong)tail[0]) << 0;

                k1b *= c1;
                k1b = rotl64(k1b, 31);
                k1b *= c2;
                h1 ^= k1b;
                break;
        };

        // Mixing in the length keeps inputs that differ only by trailing zero bytes apart, since
        // zero tail bytes leave k1b and k2b at 0.
        h1 ^= (ulong)len;
        h2 ^= (ulong)len;

        // Cross-adding the lanes before and after fmix64 makes each output depend on both lanes.
        h1 += h2;
        h2 += h1;

        h1 = fmix64(h1);
        h2 = fmix64(h2);

        h1 += h2;
        h2 += h1;

        out1 = h1;
        out2 = h2;
    }
}
