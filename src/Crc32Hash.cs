/*
 * Computes a table-driven CRC-32 through the HashAlgorithm API. The table is built once per
 * process, _Crc is updated one byte at a time, and the final value is inverted and returned high
 * byte first.
 */
using System.Security.Cryptography;

//CRC-32 (IEEE 802.3) as used by zip. Hash holds the value big-endian.
public class Crc32Hash : HashAlgorithm
{
	static readonly uint[] _Table = new uint[256];
	uint _Crc;

	static Crc32Hash()
	{
		for (uint i = 0; i < 256; i++)
		{
			uint c = i;
			for (int k = 0; k < 8; k++)
				c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
			_Table[i] = c;
		}
	}

	public Crc32Hash()
	{
		HashSizeValue = 32;
		Initialize();
	}

	public override void Initialize()
	{
		_Crc = 0xFFFFFFFF;
	}

	protected override void HashCore(byte[] array, int ibStart, int cbSize)
	{
		for (int i = ibStart; i < ibStart + cbSize; i++)
			_Crc = _Table[(_Crc ^ array[i]) & 0xFF] ^ (_Crc >> 8);
	}

	protected override byte[] HashFinal()
	{
		// With no input _Crc stays 0xFFFFFFFF, so the result is 00 00 00 00.
		uint crc = ~_Crc;
		return new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
	}
}
