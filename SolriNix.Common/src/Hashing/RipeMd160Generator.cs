/*
 * Offers the platform RIPEMD-160 implementation as a 160-bit hash generator.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class RipeMd160Generator
		: HashAlgorithmBasedGenerator
	{
		public RipeMd160Generator()
			: base(RIPEMD160.Create)
		{ }

		public override string Acronym
		{
			get { return "RIPEMD-160"; }
		}

		public override int Bits
		{
			get { return 160; } 
		}
	}
}
