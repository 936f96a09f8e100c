/*
 * A hash algorithm that can hash a stream block by block. Every class implementing IHashGenerator
 * is exported to MEF, so the program finds all generators of the loaded assemblies.
 */
using System;
using System.ComponentModel.Composition;

namespace SolriNix.Common.Hashing
{
	[InheritedExport]
	public interface IHashGenerator
	{
		/// <summary>
		/// Short unique name, for example "MD5".
		/// </summary>
		string Acronym { get; }

		/// <summary>
		/// Size of the hash in bits.
		/// </summary>
		int Bits { get; }

		IHashGenerationRun InitializeStreamTransform();
	}

	/// <summary>
	/// The state of hashing one stream: feed all blocks in order, then take the hash once.
	/// </summary>
	public interface IHashGenerationRun : IDisposable
	{
		void StreamTransformBlock(byte[] buffer, int length);

		byte[] GetStreamResultHash();
	}
}
