/*
 * Checks EDonkeyGenerator through HashTools.ComputeHash. Input shorter than one 9728000-byte chunk
 * hashes to plain MD4 of the content, and longer input hashes to MD4 over the digests of its
 * chunks. HashFile writes the bytes to a temporary file, hashes it and returns lowercase hex.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolriNix.Common.Hashing;
using SolriNix.DoublePics.Core.Hashing;
using Xunit;

namespace SolriNix.Tests.Core
{
	public class EDonkeyGeneratorTests
	{
		[Fact]
		public void FileBelowOneChunk_HashesToTheMd4OfItsContent()
		{
			// MD4("message digest") from the test suite of RFC 1320.
			Assert.Equal("d9130a8164549fe818874806e1c7014b", HashFile(Encoding.ASCII.GetBytes("message digest")));
		}

		[Fact]
		public void FileOverOneChunk_HashesTheChunkDigestsAgain()
		{
			// 9728000 + 1000 bytes: MD4 over MD4(first 9728000 bytes) and MD4(last 1000 bytes),
			// computed with a separate MD4 implementation in Python.
			var data = Enumerable.Range(0, 9728000 + 1000).Select(i => (byte)(i * 31 + 7)).ToArray();

			Assert.Equal("d79ac64d54885e3484baaf19288e5107", HashFile(data));
		}

		private static string HashFile(byte[] data)
		{
			var path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, data);
				byte[] hash = null;
				using (var input = File.OpenRead(path))
					HashTools.ComputeHash(new[] { new HashJob(new EDonkeyGenerator(), h => hash = h) }, input, CancellationToken.None);
				// BitConverter gives hex pairs joined by dashes; removing the dashes and lowering
				// the case gives the form of the expected strings.
				return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
			}
			finally
			{
				File.Delete(path);
			}
		}
	}
}
