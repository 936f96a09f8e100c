/*
 * Runs one helper process per client and keeps it running. The helper program is the assembly that
 * declares the service contract TContract; it is started with the service address, the client id,
 * the contract name and this process's id, connects back over RespawnBinding and subscribes for
 * its client. The manager hosts TService at a loopback address of its own, named after the
 * application, its version and the contract. A helper that ends while the manager runs is reported
 * to its client through ProcessDied and started again; one that ends three times without ever
 * subscribing is given up. Dispose stops the helpers and the host.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace SolriNix.Common.RespawnManagement
{
	public sealed class RespawnManager<TService, TContract, TCallback, TClient> : IDisposable
		where TService : SubscribingServiceBase<TService, TCallback, TClient>
		where TCallback : class
		where TClient : class, IWorkerWithRespawningClientService<TService, TCallback, TClient>
	{
		private const int MaxFailedStarts = 3;

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly string appName;
		private readonly Version version;
		private readonly ClientSlot[] slots;
		private ServiceHost host;
		private Uri address;
		private ProcessPriorityClass priority;
		private volatile bool disposed;

		public RespawnManager(string appName, Version version, TClient client)
			: this(appName, new[] { client }, version)
		{
		}

		public RespawnManager(string appName, TClient[] clients, Version version)
		{
			this.appName = appName;
			this.version = version;
			this.slots = clients.Select(c => new ClientSlot(this, c)).ToArray();
			foreach (var slot in this.slots)
			{
				RespawnRegistry.Add(slot.Client.UniqueId, slot);
			}
		}

		/// <summary>
		/// Opens the service host and starts one helper per client. A helper that cannot be
		/// started is reported to its client through ProcessDied.
		/// </summary>
		public void StartRespawningProcesses(ProcessPriorityClass priorityClass)
		{
			this.priority = priorityClass;
			this.address = RespawnBinding.CreateLoopbackAddress(string.Format("{0}/{1}/{2}", this.appName, this.version, typeof(TContract).Name));
			this.host = new ServiceHost(typeof(TService));
			this.host.AddServiceEndpoint(typeof(TContract), RespawnBinding.Create(), this.address);
			// Mono's NetTcpBinding opens its listeners and channel factories inside a transaction
			// scope that it never disposes: the opening thread keeps an ambient transaction, in which
			// that thread's later database work would enlist. So the host opens on a thread of its own.
			Task.Factory.StartNew(this.host.Open, TaskCreationOptions.LongRunning).GetAwaiter().GetResult();
			foreach (var slot in this.slots)
			{
				slot.Start();
			}
		}

		/// <summary>
		/// Waits until the client's helper has subscribed; false on timeout or cancellation.
		/// </summary>
		public bool WaitForConnection(TClient client, TimeSpan timeout, CancellationToken cancellationToken)
		{
			var slot = this.slots.Single(s => ReferenceEquals(s.Client, client));
			try
			{
				return slot.Connected.Wait(timeout, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				return false;
			}
		}

		/// <summary>
		/// Waits until every helper has subscribed, all within the one timeout.
		/// </summary>
		public bool WaitAllForConnection(TimeSpan timeout)
		{
			var watch = Stopwatch.StartNew();
			foreach (var slot in this.slots)
			{
				var left = timeout - watch.Elapsed;
				if (!slot.Connected.Wait(left < TimeSpan.Zero ? TimeSpan.Zero : left))
				{
					return false;
				}
			}
			return true;
		}

		public void Dispose()
		{
			if (this.disposed)
			{
				return;
			}
			this.disposed = true;
			foreach (var slot in this.slots)
			{
				slot.Stop();
				RespawnRegistry.Remove(slot.Client.UniqueId);
			}
			if (this.host != null)
			{
				try
				{
					this.host.Close(TimeSpan.FromSeconds(5));
				}
				catch (Exception e)
				{
					logger.Warn(e, "closing the helper service host failed: {0}", e.Message);
					this.host.Abort();
				}
				this.host = null;
			}
		}

		/// <summary>
		/// One client with its helper process.
		/// </summary>
		private sealed class ClientSlot : RespawnRegistry.Slot
		{
			private readonly RespawnManager<TService, TContract, TCallback, TClient> owner;
			private Process process;
			private bool everConnected;
			private int failedStarts;

			public ClientSlot(RespawnManager<TService, TContract, TCallback, TClient> owner, TClient client)
			{
				this.owner = owner;
				this.Client = client;
			}

			public TClient Client { get; }

			public void Start()
			{
				var helper = typeof(TContract).Assembly.Location;
				var arguments = string.Format("\"{0}\" {1} {2} {3}", this.owner.address, this.Client.UniqueId, typeof(TContract).FullName, Process.GetCurrentProcess().Id);
				var onMono = Type.GetType("Mono.Runtime") != null;
				var startInfo = new ProcessStartInfo
				{
					// Under Mono an .exe is run through the mono launcher.
					FileName = onMono ? "mono" : helper,
					Arguments = onMono ? "\"" + helper + "\" " + arguments : arguments,
					UseShellExecute = false,
					CreateNoWindow = true
				};
				try
				{
					var started = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
					started.Exited += this.OnExited;
					this.process = started;
					started.Start();
					try
					{
						started.PriorityClass = this.owner.priority;
					}
					catch (Exception e)
					{
						logger.Debug(e, "priority of helper {0} not set: {1}", started.Id, e.Message);
					}
				}
				catch (Exception e)
				{
					logger.Error(e, "helper {0} could not be started: {1}", helper, e.Message);
					this.process = null;
					this.failedStarts = MaxFailedStarts;
					this.Client.ProcessDied(e);
				}
			}

			public void Stop()
			{
				var running = Interlocked.Exchange(ref this.process, null);
				if (running == null)
				{
					return;
				}
				running.Exited -= this.OnExited;
				try
				{
					if (!running.HasExited)
					{
						running.Kill();
					}
				}
				catch (Exception e)
				{
					logger.Debug(e, "helper already gone: {0}", e.Message);
				}
				running.Dispose();
			}

			protected override void OnConnectionChanged(object newService)
			{
				if (newService != null)
				{
					this.everConnected = true;
				}
				this.Client.ConnectionChanged((TService) newService);
			}

			private void OnExited(object sender, EventArgs e)
			{
				var exited = (Process) sender;
				if (this.owner.disposed || !ReferenceEquals(exited, this.process))
				{
					return;
				}
				var exitCode = exited.ExitCode;
				this.Client.ProcessDied(new Exception(string.Format("Helper process {0} ended with exit code {1}", exited.Id, exitCode)));
				if (!this.everConnected && ++this.failedStarts >= MaxFailedStarts)
				{
					logger.Error("helper for {0} ended {1} times without connecting; not started again", typeof(TContract).Name, this.failedStarts);
					return;
				}
				this.Start();
			}
		}
	}
}
