/*
 * Builds an error report from an exception and sends it asynchronously to a remote bug service
 * over WCF. The static constructor puts a ring-buffer NLog target ahead of all other logging
 * rules, so recent log lines can be attached to every report. Initialize must run first: it stores
 * the version holder and the source id that each report carries. LogExceptionAsync fills in
 * product, machine, environment, exception, license and trace-log data, lets the caller amend or
 * cancel the report, trims oversized fields, posts it, and disposes the client when the call
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml.Linq;

using SolriNix.Common.BugServiceReference;
using SolriNix.Common.Configuration;
using SolriNix.Common.NLogExtensions;
using SolriNix.Public.Basics;

using JetBrains.Annotations;

using NLog;
using NLog.Config;

namespace SolriNix.Common
{
	public static class ExceptionReporting
	{
		internal const string DefaultBugserviceAddress = "http://reports.example/BugService.svc";

		/// <summary>
		/// Ring-buffer target shared by all loggers; its contents become the report's traceLog.
		/// </summary>
		private static readonly RingBufferLogger rbl;
		private static string bugServiceAddress;
		
		/// <summary>
		/// Stays null until Initialize runs; reports then carry "{unset}" as their source id.
		/// </summary>
		private static string currentSourceId;

		static ExceptionReporting()
		{
			rbl = new RingBufferLogger();

			bugServiceAddress = DefaultBugserviceAddress;
			bugServiceAddress = SettingsSection.Instance.BugserviceLocation;

			// Inserting at index 0 makes every logger ("*") at Debug and above also write into the
			// ring buffer, ahead of the existing rules.
			LogManager.Configuration.LoggingRules.Insert(index: 0, item: new LoggingRule(loggerNamePattern: "*", minLevel: LogLevel.Debug, target: rbl));
			// Loggers created before this point keep their old rule set unless they are
			// reconfigured here.
			LogManager.ReconfigExistingLoggers();
		}

		public static string BugServiceAddress
		{
			get
			{
				return bugServiceAddress;
			}

			set
			{
				bugServiceAddress = value;
			}
		}

		public static IExceptionReportingPersistentUserdata ExceptionReportingPersistentUserdata { get; private set; }

		public static IVersionHolder VersionHolder { get; private set; }

		internal static string SourceId
		{
			get
			{
				return currentSourceId;
			}
		}

		/// <summary>
		/// Returning false cancels sending, and LogExceptionAsync then returns false.
		/// </summary>
		public delegate bool CustomReportPreparation(CreateReportRequest report);

		public static void Initialize([NotNull] IVersionHolder nameProvider, [CanBeNull] IExceptionReportingPersistentUserdata userdataStorage)
		{
			if (nameProvider == null)
			{
				throw new ArgumentNullException(paramName: nameof(nameProvider));
			}

			VersionHolder = nameProvider;
			// A holder that also carries an app name goes to the richer overload, so its source id
			// becomes "Suite.App" instead of just the suite name.
			if (nameProvider is IVersionHolderWithAppName appNameProvider)
			{
				Initialize(appNameProvider, userdataStorage);
			}
			else
			{
				Initialize(sourceId: nameProvider.SuiteName, userdataStorage: userdataStorage);
			}
		}

		public static void Initialize([NotNull] IVersionHolderWithAppName nameProvider, [CanBeNull] IExceptionReportingPersistentUserdata userdataStorage)
		{
			if (nameProvider == null)
			{
				throw new ArgumentNullException(paramName: nameof(nameProvider));
			}

			VersionHolder = nameProvider;
			// For example, suite "Tools" with app "Viewer" gives the source id "Tools.Viewer".
			Initialize(sourceId: nameProvider.SuiteName + "." + nameProvider.AppName, userdataStorage: userdataStorage);
		}

		/// <summary>
		/// Adapts a preparation that cannot cancel: the wrapper always returns true, so the report
		/// is always sent.
		/// </summary>
		public static bool LogExceptionAsync(
			[NotNull] Exception exception,
			[NotNull] Action<CreateReportRequest> customPreparation,
			[CanBeNull] Action<CreateReportCompletedEventArgs> asyncResultHandler = null)
		{
			if (customPreparation == null)
			{
				throw new ArgumentNullException(paramName: nameof(customPreparation));
			}

			return LogExceptionAsync(
				exception,
				report =>
				{
					customPreparation(report);
					return true;
				},
				asyncResultHandler);
		}

		[ContractAnnotation("exception:null => halt")]
		public static bool LogExceptionAsync(
			[NotNull] Exception exception,
			[CanBeNull] CustomReportPreparation customPreparation = null,
			[CanBeNull] Action<CreateReportCompletedEventArgs> asyncResultHandler = null)
		{
			if (exception == null)
			{
				throw new ArgumentNullException(paramName: nameof(exception));
			}

			if (currentSourceId == null)
			{
				DebuggerTools.Break("am besten in \"AppRunner.cs\" die Zeile \"ExceptionReporting.CurrentSourceId = \"eindeutigeAppId\";\" einfügen");
			}

			// The timestamp is taken on the client when the report is built, not when the service
			// receives it.
			CreateReportRequest report = new CreateReportRequest { sourceId = currentSourceId ?? "{unset}", clientTimeStamp = DateTimeOffset.Now };
			report.FillProductAndMachineInfo(VersionHolder);
			report.FillEnvironmentInfo();
			report.FillExceptionInfo(exception);

			// License data is added only when a default license is present; otherwise those fields
			// stay empty.
			if (LicenseInformation.Default != null)
			{
				LicenseInformation.Default.License.FillLicenseInfo(report);
			}
			// Snapshot of the ring buffer at this moment, so log lines written after this point
			// are not included.
			report.traceLog = rbl.ToXml();

			bool couldCustomPreparation = true;
			if (customPreparation != null)
			{
				try
				{
					couldCustomPreparation = customPreparation(report);
				}
				catch (Exception ex)
				{
					report.applicationDetails = ex.ToString();
				}
			}

			if (!couldCustomPreparation)
			{
				return false;
			}

			EndpointAddress endpointAddress = new EndpointAddress(BugServiceAddress);
			// An https address selects Transport security; every other scheme uses an unsecured
			// basic HTTP binding.
			Binding binding = new BasicHttpBinding(endpointAddress.Uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
			var svc = new DisposableBugServiceClient(binding, endpointAddress);
			// The client has to stay alive until the asynchronous call finishes, so it is disposed
			// in the completion handler rather than here.
			svc.CreateReportCompleted += (sender, e) =>
			{
				try
				{
					asyncResultHandler?.Invoke(e);
				}
				finally
				{
					// Runs even if the caller's handler throws, so the channel is always closed
					// once the call completes.
					DisposableHelpers.DisposeAndSetNull(ref svc);
				}
			};

			// Must run after all fills and the custom preparation, so that fields set by the
			// callback are shortened too.
			report.ShortenTooLongFields();

			svc.CreateReportAsync(report);
			// True only means the request was started; the service result reaches the caller
			// through asyncResultHandler.
			return true;
		}

		/// <summary>
		/// Throws an InvalidOperationException that wraps a NotSupportedException, giving a nested
		/// exception for testing reports.
		/// </summary>
		[DebuggerStepThrough]
		public static void ThrowTestExcepion()
		{
			try
			{
				DisposableBugServiceClient.ThrowTestException("inner");
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Test (outer)", ex);
			}
		}

		private static void Initialize(string sourceId, [CanBeNull] IExceptionReportingPersistentUserdata userdataStorage)
		{
			// Calling Initialize again overwrites both the source id and the userdata storage.
			currentSourceId = sourceId;
			ExceptionReportingPersistentUserdata = userdataStorage;
		}

		private sealed class DisposableBugServiceClient : BugServiceClient, IDisposable
		{
			public DisposableBugServiceClient(Binding binding, EndpointAddress remoteAddress)
				: base(binding, remoteAddress)
			{
			}

			/// <summary>
			/// Explicit implementation, so the client can be released through IDisposable by
			/// DisposeAndSetNull.
			/// </summary>
			void IDisposable.Dispose()
			{
				this.Close();
			}

			[DebuggerStepThrough]
			internal static void ThrowTestException<T>(T data)
			{
				throw new NotSupportedException("Test (" + data + ")");
			}
		}

		/// <summary>
		/// Trace listener that keeps at most 250 entries, newest first, and can render them as XML
		/// grouped by thread.
		/// </summary>
		private sealed class Listener : TraceListener
		{
			private readonly int processId;
			private readonly LinkedList<TraceLogItem> log = new LinkedList<TraceLogItem>();

			public Listener()
			{
				// The Process object is disposed straight away; only its id is kept.
				using (Process currentProcess = Process.GetCurrentProcess())
				{
					this.processId = currentProcess.Id;
				}

				this.Name = typeof(Listener).FullName;
			}

			public override void Write(string message)
			{
				// Write leaves the entry open, so the next output from the same thread is appended
				// to it rather than starting a new entry.
				this.AddLogItem(message, leaveOpen: true);
			}

			public override void WriteLine(string message)
			{
				this.AddLogItem(message, leaveOpen: false);
			}

			public XElement ToXml()
			{
				var threads = from item in this.log
							  group item by item.Thread into thread
							  select CreateThreadXml(thread);

				var traceLog = new XElement("traceLog", threads);
				traceLog.Add(new XAttribute("processId", this.processId));
				traceLog.Add(new XAttribute("ts", DateTimeOffset.Now));
				return traceLog;
			}

			/// <summary>
			/// Thread attributes are read when the XML is built, not when the entry was logged.
			/// </summary>
			private static XElement CreateThreadXml(IGrouping<Thread, TraceLogItem> group)
			{
				var thread = new XElement("thread", group.Select(item => item.ToXml()));
				Thread groupThread = group.Key;
				thread.Add(new XAttribute("id", groupThread.ManagedThreadId));

				if (groupThread.Name != null)
				{
					thread.Add(new XAttribute("name", groupThread.Name));
				}

				thread.Add(new XAttribute("isThreadPool", groupThread.IsThreadPoolThread));

				thread.Add(new XAttribute("culture", groupThread.CurrentCulture));
				thread.Add(new XAttribute("uiCulture", groupThread.CurrentUICulture));
				// Reading these properties can throw, for example on a thread that has ended; the
				// failure is recorded in one combined attribute instead.
				try
				{
					thread.Add(new XAttribute("priority", groupThread.Priority));
					thread.Add(new XAttribute("isBackground", groupThread.IsBackground));
					thread.Add(new XAttribute("apartmentState", groupThread.GetApartmentState()));
				}
				catch (Exception ex)
				{
					thread.Add(new XAttribute("priorityORisBackgroundORapartmentState", ex.GetType().FullName + ": " + ex.Message));
				}

				return thread;
			}

			private void AddLogItem(string message, bool leaveOpen)
			{
				Thread thread = Thread.CurrentThread;
				// Locks the list because Write calls can arrive from several threads at once.
				lock (this.log)
				{
					// New entries are added at the head, so the first match is this thread's
					// newest entry.
					var item = this.log.FirstOrDefault(i => ReferenceEquals(i.Thread, thread));
					if ((item == null) || !item.Open)
					{
						item = new TraceLogItem(thread, message, leaveOpen);
						this.log.AddFirst(item);
						// Trims the oldest entries from the tail, so at most 250 entries remain.
						while (this.log.Count > 250)
						{
							this.log.RemoveLast();
						}
					}
					else
					{
						item.AddToMessage(message, leaveOpen);
					}
				}
			}

			private sealed class TraceLogItem
			{
				private readonly Thread thread;
				private readonly DateTimeOffset timestamp;
				private string message;
				private bool open;

				public TraceLogItem(Thread thread, string message, bool open)
				{
					this.thread = thread;
					this.message = message;
					this.open = open;
					this.timestamp = DateTimeOffset.Now;
				}

				public Thread Thread
				{
					get
					{
						return this.thread;
					}
				}

				public bool Open
				{
					get
					{
						return this.open;
					}
				}

				public void AddToMessage(string s, bool leaveOpen)
				{
					// Appending is valid only while the entry is still open; AddLogItem checks
					// this before calling.
					Trace.Assert(this.open);
					this.message += s;
					this.open = leaveOpen;
				}

				public XElement ToXml()
				{
					var xElement = new XElement("item", this.message);
					xElement.Add(new XAttribute("ts", this.timestamp));
					return xElement;
				}
			}
		}
	}
}
