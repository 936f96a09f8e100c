/*
 * Adapts any .NET HashAlgorithm to IHashGenerator. Each subclass supplies a factory, a name and
 * the expected size in bits. InitializeStreamTransform creates a fresh algorithm and wraps it in a
 * run that owns it. The caller then feeds blocks in order, calls GetStreamResultHash once, and
 * that call also disposes the run.
 */
using System;
using System.ComponentModel.Composition;
using System.Security.Cryptography;
using JetBrains.Annotations;

namespace SolriNix.Common.Hashing
{
	/// <summary>
	/// The abstract base is excluded from MEF part discovery.
	/// </summary>
	[PartNotDiscoverable]
	public abstract class HashAlgorithmBasedGenerator
		: IHashGenerator
	{
		private readonly Func<HashAlgorithm> hashAlgorithmCreator;

		protected HashAlgorithmBasedGenerator([NotNull] Func<HashAlgorithm> hashAlgorithmCreator)
		{
			if (hashAlgorithmCreator == null)
				throw new ArgumentNullException("hashAlgorithmCreator");

			this.hashAlgorithmCreator = hashAlgorithmCreator;
		}

		public abstract string Acronym { get; }
		public abstract int Bits { get; } 

		public static IHashGenerationRun CreateRun(HashAlgorithm hashAlgorithm)
		{
			return new HashGenerationRun(hashAlgorithm);
		}

		IHashGenerationRun IHashGenerator.InitializeStreamTransform()
		{
			var hashAlgorithm = hashAlgorithmCreator();
			try
			{
				// A mismatch between the declared Bits and the algorithm's actual size stops the
				// run before any data is hashed.
				if (hashAlgorithm.HashSize != this.Bits)
					throw new ArithmeticException(string.Format("Contract says HashSize(bits) is {0} but implementation says {1}!", Bits, hashAlgorithm.HashSize));
				return CreateRun(hashAlgorithm);
			}
			catch
			{
				// If the size check or creating the run throws, the algorithm is disposed here,
				// because no run owns it yet.
				hashAlgorithm.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Shared zero-length input for the final transform.
		/// </summary>
		private static readonly byte[] emptyBuffer = new byte[0];

		#region Nested types

		private sealed class HashGenerationRun : IHashGenerationRun
		{
			private HashAlgorithm hashAlgorithm;

			public HashGenerationRun(HashAlgorithm hashAlgorithm)
			{
				this.hashAlgorithm = hashAlgorithm;
				this.hashAlgorithm.Initialize();
			}

			public void Dispose()
			{
				DisposableHelpers.DisposeAndSetNull(ref hashAlgorithm);
			}

			public void StreamTransformBlock(byte[] buffer, int length)
			{
				// Blocks are always read from offset 0 and produce no output copy; only the
				// internal state advances.
				hashAlgorithm.TransformBlock(buffer, 0, length, null, 0);
			}

			public byte[] GetStreamResultHash()
			{
				// An empty final block completes the hash, so all data must already have been
				// passed in through StreamTransformBlock.
				hashAlgorithm.TransformFinalBlock(emptyBuffer, 0, 0);
				var result = hashAlgorithm.Hash;
				// The run disposes itself after producing the result, so it cannot be used again.
				Dispose();
				return result;
			}
		}

		#endregion
	}
}
