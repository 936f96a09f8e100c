/*
 * Pairs a hash generator with a callback that receives the finished hash bytes; the arguments are
 * annotated as not null but are not checked.
 */
using System;
using JetBrains.Annotations;

namespace SolriNix.Common.Hashing
{
	public sealed class HashJob
	{
		public HashJob([NotNull] IHashGenerator generator, [NotNull] Action<byte[]> writer)
		{
			this.generator = generator;
			this.writer = writer;
		}

		public Action<byte[]> Writer
		{
			get { return writer; }
		}

		public IHashGenerator Generator
		{
			get { return generator; }
		}

		private readonly IHashGenerator generator;
		private readonly Action<byte[]> writer;
	}
}
