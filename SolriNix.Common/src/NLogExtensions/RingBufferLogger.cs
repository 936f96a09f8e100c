/*
 * An NLog target that renders each log event into a thread key and a formatted line, and keeps
 * only the newest 250 pairs in memory, newest first. ToXml reads that buffer and groups the lines
 * into one thread element per key under a traceLog root, stamped with process id, calling thread
 * and current time.
 */
using System.Diagnostics;
using System.Xml.Linq;

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolriNix.Common.NLogExtensions
{
	[Target( "RingBufferLogger" )]
	internal sealed class RingBufferLogger : Target
	{
		private readonly int processId;
		private readonly LinkedList<KeyValuePair<string, string>> log = new LinkedList<KeyValuePair<string, string>>();

		public RingBufferLogger()
		{
			// The process handle is disposed at once; only its Id is kept for ToXml.
			using ( Process p = Process.GetCurrentProcess() )
			{
				this.processId = p.Id;
			}
			this.GroupKey = "${threadid}:${threadname}";
			this.GroupValue = "${qpc:precision=3:padding=7} ${pad:padding=5:fixedLength=true:inner=${level}}| ${message} (${stacktrace}) [${logger}] **${exception:format=Message,ShortType,Method:separator= | }**";
		}

		public Layout GroupKey { get; set; }
		public Layout GroupValue { get; set; }

		public XElement ToXml()
		{
			// GroupBy keeps keys in order of first appearance, so the thread with the newest entry
			// comes first, and entries inside each thread stay newest first.
			KeyValuePair<string, string>[] snapshot;
			lock ( this.log )
			{
				snapshot = this.log.ToArray();
			}
			IEnumerable<XElement> threadParts =
				from kv in snapshot
				group kv.Value by kv.Key into grp
				select CreateThreadXml( grp );

			XElement result = new XElement( "traceLog", threadParts );

			result.Add( new XAttribute( "processId", this.processId ) );

			Thread thread = Thread.CurrentThread;
			result.Add( new XAttribute( "threadId", thread.ManagedThreadId + ":" + thread.Name ) );

			result.Add( new XAttribute( "ts", DateTimeOffset.Now ) );

			return result;
		}

		protected override void Write( LogEventInfo logEvent )
		{
			string key, value;
			try
			{
				key = this.GroupKey.Render( logEvent );
			}
			catch ( Exception ex )
			{
				// A failing layout still records the event, with the exception message standing in
				// for the rendered text.
				key = ex.Message;
			}

			try
			{
				value = this.GroupValue.Render( logEvent );
			}
			catch ( Exception ex )
			{
				value = ex.Message;
			}

			// New entries go to the front and the oldest are trimmed from the back, so the 251st
			// write drops the earliest entry and the count stays at 250.
			lock ( this.log )
			{
				this.log.AddFirst( new KeyValuePair<string, string>( key, value ) );
				while ( this.log.Count > 250 )
				{
					this.log.RemoveLast();
				}
			}
		}

		private static XElement CreateThreadXml( IGrouping<string, string> group )
		{
			XElement resThread = new XElement( "thread", from line in @group
			                                             select new XElement( "entry", line ) );
			resThread.Add( new XAttribute( "id", group.Key ) );
			return resThread;
		}
	}
}
