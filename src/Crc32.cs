/// <summary>
/// Standard CRC-32 (reflected polynomial 0xEDB88320) used for entry checksums and by the
/// traditional zip encryption keys.
/// </summary>
internal class Crc32 : IChecksum
{
    internal static readonly uint[] crc_32_tab = MakeTable();

    private static uint[] MakeTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
            }
            table[n] = c;
        }
        return table;
    }

    // Continues a finished CRC-32 value; start with 0.
    public long Update(long checksum, byte[] buffer, int offset, int count)
    {
        uint crc = ~(uint)checksum;
        for (int i = 0; i < count; i++)
        {
            crc = crc_32_tab[(crc ^ buffer[offset + i]) & 0xff] ^ (crc >> 8);
        }
        return ~crc;
    }
}
