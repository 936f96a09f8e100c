/*
 * Offers the CRC32 class as a hash generator; its 32 bits must equal CRC32's HashSize.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class Crc32Generator
		: HashAlgorithmBasedGenerator
	{
		public Crc32Generator()
			: base(CRC32.Create)
		{ }

		public override string Acronym
		{
			get { return "CRC32"; }
		}

		public override int Bits
		{
			get { return 32; } 
		}
	}
}
