/*
 * Offers the platform MD5 implementation as a 128-bit hash generator.
 */
using System.Security.Cryptography;

namespace SolriNix.Common.Hashing
{
	public class Md5Generator
		: HashAlgorithmBasedGenerator
	{
		public Md5Generator()
			: base(MD5.Create)
		{ }

		public override string Acronym
		{
			get { return "MD5"; }
		}

		public override int Bits
		{
			get { return 128; } 
		}
	}
}
