/*
 * Offers the platform SHA-512 implementation as a 512-bit hash generator.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class Sha512Generator
		: HashAlgorithmBasedGenerator
	{
		public Sha512Generator()
			: base(SHA512.Create)
		{ }

		public override string Acronym
		{
			get { return "SHA-512"; }
		}

		public override int Bits
		{
			get { return 512; } 
		}
	}
}
