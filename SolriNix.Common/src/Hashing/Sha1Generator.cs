/*
 * Offers the platform SHA-1 implementation as a 160-bit hash generator.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class Sha1Generator
		: HashAlgorithmBasedGenerator
	{
		public Sha1Generator()
			: base(SHA1.Create)
		{ }

		public override string Acronym
		{
			get { return "SHA-1"; }
		}

		public override int Bits
		{
			get { return 160; } 
		}
	}
}
