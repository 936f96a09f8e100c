/*
 * Checks HashTools.ComputeHash, which feeds one input stream to several HashJob instances at once.
 * One test checks that each supported generator yields the digest precomputed for a 1.3 MB file.
 * The other checks that an exception from the progress callback ends the call with that exception
 * instead of leaving it blocked. Each job hands its finished hash to a callback, and the tests
 * collect the results by generator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolriNix.Common.Hashing;
using Xunit;

namespace SolriNix.Tests.Common
{
	public class HashToolsTests
	{
		/// <summary>
		/// Digests of the test data computed with Python's hashlib and zlib.crc32.
		/// </summary>
		private static readonly Dictionary<string, string> KnownDigests = new Dictionary<string, string>
		{
			{ "MD5", "56045b26425aee07a235d4be0b5b7235" },
			{ "SHA-1", "90829ebaa57e0e60079036631c7c06b9803c71de" },
			{ "SHA-256", "572ee1859db46380790071d3ee73c52acc89bd2bee7ff0698139f711e65f82fa" },
			{ "SHA-384", "9e58296902c8e4c3dcedc4542303501e23397206ad9dece54d03642ef6d9a64d0a47afaa5630f839dfccf5b553dc14b4" },
			{ "SHA-512", "07957d28d6b0b8b90acf45c3b418cdea200d8b29a986dfaf0863a8afcceb87dada3d4d40816c68182e684b5e34fd5a9fe89646eccf34a9ea7c42447e88c86637" },
			{ "RIPEMD-160", "9a55c8fcd0fffbb43ea81d8b2a2416636fa933cf" },
			{ "CRC32", "28501509" },
		};

		[Fact]
		public void ComputeHash_FileWithEveryGenerator_GivesKnownDigests()
		{
			var generators = new IHashGenerator[]
			{
				new Md5Generator(), new Sha1Generator(), new Sha256Generator(), new Sha384Generator(),
				new Sha512Generator(), new RipeMd160Generator(), new Crc32Generator(),
			};
			// 1.3 MB: more than two of the 512 KB chunks HashTools reads.
			var data = Enumerable.Range(0, 1300000).Select(i => (byte)(i * 31 + 7)).ToArray();
			var path = Path.GetTempFileName();
			var digests = new Dictionary<IHashGenerator, string>();
			try
			{
				File.WriteAllBytes(path, data);
				using (var input = File.OpenRead(path))
				{
					// The lock guards the shared dictionary in case jobs report from different
					// threads; each generator writes only its own key, so no result overwrites
					// another.
					var jobs = generators.Select(g => new HashJob(g, hash => { lock (digests) digests[g] = ToHex(hash); })).ToList();
					HashTools.ComputeHash(jobs, input, CancellationToken.None);
				}
			}
			finally
			{
				File.Delete(path);
			}

			// The names follow the same order as generators, so each expected digest lines up with
			// its generator and a mismatch shows which algorithm differs.
			var expected = new[] { "MD5", "SHA-1", "SHA-256", "SHA-384", "SHA-512", "RIPEMD-160", "CRC32" }.Select(n => KnownDigests[n]);
			Assert.Equal(expected, generators.Select(g => digests[g]));
		}

		[Fact]
		public void ComputeHash_JobFailsOnLongStream_ThrowsInsteadOfHanging()
		{
			// Four full 512 KB chunks: the failing job takes only the first, so the reader would
			// block on the fourth once that job's queue of two is full.
			var input = new MemoryStream(new byte[4 * 512 * 1024]);
			var jobs = new List<HashJob> { new HashJob(new Md5Generator(), hash => { }) };

			// The call runs on a worker task so a hang cannot block the test thread; the progress
			// callback throws whenever it is called.
			var run = Task.Run(() => HashTools.ComputeHash(jobs, input, CancellationToken.None, position => { throw new InvalidOperationException("progress failed"); }));

			// Waits at most 30 seconds, so a hanging ComputeHash fails the test instead of
			// stalling the run. run.Exception is set only when the task faulted, so the next check
			// also proves that the call did not finish normally.
			Assert.True(((IAsyncResult)run).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "ComputeHash did not return");
			Assert.Contains(run.Exception.Flatten().InnerExceptions, ex => ex is InvalidOperationException);
		}

		/// <summary>
		/// Two lowercase hex digits per byte, the same format as KnownDigests.
		/// </summary>
		private static string ToHex(byte[] hash)
		{
			return string.Concat(hash.Select(b => b.ToString("x2")));
		}
	}
}
