/*
 * A usage-tracking entry stored as UTF-8 text: session id, running number, UTC ticks, verb and
 * version on one line each, then the data to the end of the stream. WriteToStream produces this
 * layout and the private stream constructor parses it. TryCreate wraps the parsing and returns
 * null, logging a warning, for a file that does not fit the layout.
 */
using System;
using System.IO;
using System.Text;
using NLog;

namespace SolriNix.Common
{
    [CLSCompliant(false)]
    public sealed class UsageTrackLogItem
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		internal UsageTrackLogItem(uint sessionId, int perSessionRunningNr, DateTime utcTimeStamp, string verb, int dataVersion, string data)
		{
			SessionId = sessionId;
			PerSessionRunningNr = perSessionRunningNr;
			TimeStampUtc = utcTimeStamp;
			Verb = verb;
			Version = dataVersion;
			Data = data;
		}

		private UsageTrackLogItem(Stream stream)
		{
			// ReSharper disable once PossibleNullReferenceException
			StreamReader reader = new StreamReader(stream, Encoding.UTF8);
			SessionId = uint.Parse(reader.ReadLine());
			PerSessionRunningNr = int.Parse(reader.ReadLine());
			TimeStampUtc = new DateTime(long.Parse(reader.ReadLine()), DateTimeKind.Utc);
			// Verb must contain no line break, or the later fields shift and parsing fails.
			Verb = reader.ReadLine();
			Version = int.Parse(reader.ReadLine());
			// Data may span several lines. Writing it with Write rather than WriteLine keeps it
			// unchanged on the round trip.
			Data = reader.ReadToEnd();
		}

		public uint SessionId { get; private set; }
		public int PerSessionRunningNr { get; private set; }
		public DateTime TimeStampUtc { get; private set; }
		public string Verb { get; private set; }
		public int Version { get; private set; }
		public string Data { get; private set; }

		public override string ToString()
		{
			// For example, session 42 with number 7 gives "S0000002A#0007@" followed by the
			// round-trip timestamp.
			return string.Format("S{0:X8}#{1:0000}@{2:o} {3}.{4} »{5}«", SessionId, PerSessionRunningNr, TimeStampUtc, Verb, Version, Data);
		}
		internal static UsageTrackLogItem TryCreate(FileStream stream)
		{
			try
			{
				return new UsageTrackLogItem(stream);
			}
			catch (Exception ex)
			{
				logger.Warn(ex, "Invalid file: {0}", stream.Name);
				return null;
			}
		}

		internal void WriteToStream(Stream stream)
		{
			// Disposing the writer also closes the stream.
			using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
			{
				writer.WriteLine(SessionId);
				writer.WriteLine(PerSessionRunningNr);
				writer.WriteLine(TimeStampUtc.Ticks);
				writer.WriteLine(Verb);
				writer.WriteLine(Version);
				writer.Write(Data);
			}
		}
    }
}
