/*
 * Offers the platform SHA-384 implementation as a 384-bit hash generator.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class Sha384Generator
		: HashAlgorithmBasedGenerator
	{
		public Sha384Generator()
			: base(SHA384.Create)
		{ }

		public override string Acronym
		{
			get { return "SHA-384"; }
		}

		public override int Bits
		{
			get { return 384; } 
		}

	}

}
