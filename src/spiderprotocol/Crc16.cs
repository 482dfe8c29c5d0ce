/*
 * Computes a table-driven CRC-16 over a byte array with the reflected polynomial 0xA001, a
 * starting value of 0 and no final XOR. The constructor fills the 256-entry table once, and both
 * checksum methods reuse it.
 */
namespace spiderprotocol
{
    public class Crc16
    {
        ushort[] table = new ushort[256];
        const ushort polynomial = 0xA001;
        public Crc16()
        {
            ushort value;
            ushort temp;
            for (ushort i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    // Checks the low bit of value XOR temp, so value is shifted out one bit of the
                    // index at a time; 8 rounds finish one table entry.
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }
        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The low byte of crc XOR the input byte picks the table entry, and crc shifted
                // right by 8 absorbs it; an empty array returns 0.
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            // Puts the high byte first, so a crc of 0x1234 gives {0x12, 0x34}.
            byte[] buff = new byte[2]; buff[0] = (byte)(crc >> 8);
            buff[1] = (byte)(crc & 0x00FF);
            return buff;
        }

    }
}
