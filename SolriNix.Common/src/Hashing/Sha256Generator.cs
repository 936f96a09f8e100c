/*
 * Offers the platform SHA-256 implementation as a 256-bit hash generator.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class Sha256Generator
		: HashAlgorithmBasedGenerator
	{
		public Sha256Generator()
			: base(SHA256.Create)
		{ }

		public override string Acronym
		{
			get { return "SHA-256"; }
		}

		public override int Bits
		{
			get { return 256; } 
		}
	}
}
