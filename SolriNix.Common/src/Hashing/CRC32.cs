/*
 * Computes a 32-bit CRC as a HashAlgorithm, using a 256-entry lookup table built once by the
 * static constructor. The running value starts at all ones, is updated one byte at a time, and is
 * inverted when read out.
 */
using System;
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	
	public class CRC32 : HashAlgorithm
	{
		private uint _crc32Value = uint.MaxValue;
		private static readonly uint[] crc32Table;

		static CRC32()
		{
			crc32Table = new uint[256];
			for (uint i = 0; i < 256; ++i)
			{
				uint c = i;
				// Each entry is the byte value shifted right eight times, xoring the constant
				// whenever the bit shifted out is set.
				for (int j = 0; j < 8; ++j)
					if ((c & 1) != 0)
						c = 0xedb88320u ^ (c >> 1);
					else
						c >>= 1;
				crc32Table[i] = c;
			}
		}

		public override void Initialize()
		{
			_crc32Value = uint.MaxValue;
		}


		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			for (int i = ibStart; i < ibStart + cbSize; ++i)
			{
				// The low byte of the running value, xored with the input byte, selects the table
				// entry that is folded into the remaining 24 bits.
				byte index = (byte)(_crc32Value ^ array[i]);
				_crc32Value = crc32Table[index] ^ ((_crc32Value >> 8) & 0x00FFFFFF);
			}
		}

		protected override byte[] HashFinal()
		{
			// For empty input the running value stays at all ones and inverts to 0, so the
			// result is four zero bytes. On little-endian machines the reversal puts the most
			// significant byte first.
			var ret = BitConverter.GetBytes(~_crc32Value);
			Array.Reverse(ret);
			return ret;
		}

		public override byte[] Hash
		{
			get
			{
				// The finished hash is kept by the base class, because Mono already resets the
				// running value at the end of TransformFinalBlock.
				return HashValue ?? HashFinal();
			}
		}

		public override int HashSize
		{
			// This is always 4 bytes times 8, which equals 32 and matches the Bits value that
			// Crc32Generator declares.
			get { return Hash.Length * 8; }
		}

		public static new CRC32 Create()
		{
			return new CRC32();
		}

	}
}
