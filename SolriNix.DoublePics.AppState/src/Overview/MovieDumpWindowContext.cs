/*
 * Binds a media player to a movie's list of detected scenes, so that the player position and the
 * selected scene follow each other. The constructor hooks the player's events and posts timer and
 * source setup to the player's dispatcher. It then builds a lookup of scenes keyed by whole start
 * minute and waits for the posted setup before it returns. While playing, a timer polls the
 * position, picks the matching scene through the lookup and raises change notifications. Picking a
 * scene in the view seeks the player instead, and the isSeeking flag stops the two directions from
 * feeding each other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Results.Movie;
using SolriNix.WPF.Controls;
using JetBrains.Annotations;
using NLog;

namespace SolriNix.DoublePics.AppState.Overview
{
	#region Using Directives

	#endregion Using-Directives

	/// <summary>
	/// Scene StartOffset and StopOffset are in minutes, while the slider-facing values are in
	/// seconds, hence the factors of 60 throughout. A scene without StartOffset counts as not
	/// seekable.
	/// </summary>
	public class MovieDumpWindowContext : PureNotifyPropertyChangedBase
	{
		#region constants/readonly/static

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// These are kept static so the notifications raised on every timer tick reuse one
		/// expression tree each instead of building a new one per call.
		/// </summary>
		private static readonly Expression<Func<MovieDumpWindowContext, TimeSpan?>> CurrentPositionExpression = mdwc => mdwc.CurrentPosition;
		private static readonly Expression<Func<MovieDumpWindowContext, double>> CurrentPositionValueExpression = mdwc => mdwc.CurrentPositionValue;
		private static readonly Expression<Func<MovieDumpWindowContext, double>> CurrentSceneStartExpression = mdwc => mdwc.CurrentSceneStart;
		private static readonly Expression<Func<MovieDumpWindowContext, double>> CurrentSceneStopExpression = mdwc => mdwc.CurrentSceneStop;
		private static readonly Expression<Func<MovieDumpWindowContext, bool>> IsPlayingExpression = mdwc => mdwc.IsPlaying;
		private static readonly Expression<Func<MovieDumpWindowContext, bool>> CanSeekInsideSceneExpression = mdwc => mdwc.CanSeekInsideScene;
		private const double PollsPerSecond = 10.0;

		#endregion constants/readonly/static

		#region fields

		private readonly DirectCommand togglePlayCommand;
		private readonly MovieFrameSpace firstScene;
		private readonly MovieFrameSpace lastScene;
		private DispatcherTimer timer;
		private MediaElement player;
		private MovieFrameFileDetails view;
		/// <summary>
		/// Maps the whole minute of each seekable scene's start to that minute's scenes, latest
		/// start first; scenes without StartOffset are left out.
		/// </summary>
		private Dictionary<int, MovieFrameSpace[]> sceneDictionary;

		private bool isPlaying;
		private bool syncScenesWhenPlaying = true;

		private Exception error;
		/// <summary>
		/// Set once Play has been called; after that RestoreLastSeekPositionIfNotPlayedYet no
		/// longer touches the position.
		/// </summary>
		private bool hasBeenPlayed;
		/// <summary>
		/// True only while SelectScene changes the view selection, so ViewOnSelectedDetailChanged
		/// does not seek the player back to the scene start.
		/// </summary>
		private bool isSeeking;
		/// <summary>
		/// The last position set by the slider or by a scene seek.
		/// </summary>
		private TimeSpan lastSeekPosition;

		#endregion fields

		#region .ctor

		public MovieDumpWindowContext([NotNull] FileInformation fileInfo, [NotNull] MediaElement player, [CanBeNull] IProgressCallback pcb)
		{
			this.player = player;
			player.MediaOpened += this.PlayerOnMediaOpened;
			player.MediaFailed += this.PlayerOnMediaFailed;
			player.MediaEnded += this.PlayerOnMediaEnded;
			player.ScriptCommand += this.PlayerOnScriptCommand;
			player.Unloaded += this.PlayerOnUnloaded;
			string fullPath = fileInfo.FullPathString;

			// The setup runs on the player's dispatcher, and the Wait at the end of the
			// constructor returns only after it has run. Set sits in finally, so the Wait also
			// returns when the setup throws.
			var uiinitDoneEvent = new ManualResetEventSlim();
			player.Dispatcher.BeginInvoke((Action)(() =>
			{
				try
				{
					this.timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(.1) };
					this.timer.Tick += this.TimerOnTick;
					if (File.Exists(fullPath))
					{
						Uri uri;
						if (Uri.TryCreate(fullPath, UriKind.Absolute, out uri))
						{
							player.Source = uri;
							player.Pause();
						}
						else
						{
							// Failures are stored in error rather than thrown, so construction
							// goes on and Error reports the problem.
							this.error = new PureInformativeException("Cannot create uri for: " + fullPath, "URI conversion error", Window.GetWindow(this.player));
						}
					}
					else
					{
						this.error = new PureInformativeException("Does not exist: " + fullPath, "File missing", Window.GetWindow(this.player));
					}
				}
				finally
				{
					uiinitDoneEvent.Set();
				}
			}));

			this.view = MovieFrameFile.CreateDumpView(fileInfo, pcb);
			// An empty list is rejected because firstScene below needs at least one entry.
			if (this.view.Details.Count == 0)
			{
				throw new InvalidOperationException("Zero frames!");
			}

			this.view.SelectedDetailChanged += this.ViewOnSelectedDetailChanged;

			this.firstScene = (MovieFrameSpace)this.view.Details.First();
			this.lastScene = (MovieFrameSpace)this.view.Details.Last();
			// Example: scenes starting at 12.3 and 12.7 minutes both land under key 12 as [12.7,
			// 12.3].
			this.sceneDictionary = this.view.Details.Cast<MovieFrameSpace>().Where(mfs => mfs.StartOffset.HasValue).GroupBy(mfs => (int)mfs.StartOffset.Value).ToDictionary(g => g.Key, OrderByDescendingSeconds);

			// The command toggles IsPlaying and is enabled only after MediaOpened has set
			// IsSucessfullyOpened; PlayerOnMediaOpened then raises CanExecuteChanged.
			this.togglePlayCommand = new DirectCommand(obj => this.IsPlaying = !this.IsPlaying, obj => this.IsSucessfullyOpened);
			uiinitDoneEvent.Wait();
		}

		private static bool IsSeekableScene(MovieFrameSpace scene)
		{
			// Null counts as not seekable, so callers can pass the result of an unchecked as-cast.
			return scene?.StartOffset.HasValue == true;
		}

		private static MovieFrameSpace[] OrderByDescendingSeconds(IGrouping<int, MovieFrameSpace> group)
		{
			// Relies on the grouping also being an ICollection to size the array, which is then
			// filled in descending StartOffset order.
			var scenes = (ICollection<MovieFrameSpace>)group;
			var groupArray = new MovieFrameSpace[scenes.Count];
			int i = 0;
			foreach (var scene in scenes.OrderByDescending(mfs => mfs.StartOffset.Value))
			{
				groupArray[i++] = scene;
			}

			return groupArray;
		}

		#endregion .ctor

		#region events

		public event GenericObjectEventHandler<MovieFrameSpace> SceneChanged;

		#endregion events

		#region properties

		public DirectCommand TogglePlayCommand => this.togglePlayCommand;

		public bool IsSucessfullyOpened { get; private set; }

		public Exception Error => this.error;

		public int? VideoWidth => this.IsSucessfullyOpened ? this.player.NaturalVideoWidth : (int?)null;

		public int? VideoHeight => this.IsSucessfullyOpened ? this.player.NaturalVideoHeight : (int?)null;

		public TimeSpan? VideoDuration => this.IsSucessfullyOpened && this.player.NaturalDuration.HasTimeSpan ? this.player.NaturalDuration.TimeSpan : (TimeSpan?)null;

		public TimeSpan? CurrentPosition => this.IsSucessfullyOpened ? this.player.Position : (TimeSpan?)null;

		/// <summary>
		/// Slider .Value binding (Unit: seconds!)
		/// </summary>
		public double CurrentPositionValue
		{
			get
			{
				return this.player.Position.TotalSeconds;
			}
			set
			{
				// The value arrives in seconds but the scene lookup works in minutes: 90 s becomes
				// 1.5. While playing, the timer raises the position notifications, so the setter
				// raises them only when paused.
				TimeSpan newPos = this.lastSeekPosition = TimeSpan.FromSeconds(value);
				this.player.Position = newPos;
				TrySelectSceneForPosition((value / 60.0));
				if (!this.IsPlaying)
					this.NotifyPositionChanged();
			}
		}

		/// <summary>
		/// Slider .Maximum binding (Unit: seconds!)
		/// </summary>
		public double VideoDurationValue
		{
			get
			{
				// Falls back to 1 until the duration is known, so the slider has a positive
				// maximum before the media opens.
				return !this.player.NaturalDuration.HasTimeSpan ? 1 : this.player.NaturalDuration.TimeSpan.TotalSeconds;
			}
		}

		/// <summary>
		/// Slider .SmallLarge currentscene Min
		/// </summary>
		public double CurrentSceneStart
		{
			get
			{
				var scene = this.View.SelectedDetail as MovieFrameSpace;
				// Example: a start of 2.5 minutes gives 150 s; no selection or a non-seekable one
				// gives 0.
				return IsSeekableScene(scene) ? scene.StartOffset.GetValueOrDefault() * 60 : 0;
			}
		}

		/// <summary>
		/// Slider .SmallLarge currentscene Max
		/// </summary>
		public double CurrentSceneStop
		{
			get
			{
				var scene = this.View.SelectedDetail as MovieFrameSpace;
				if (scene == null)
				{
					// With nothing selected, the range runs from 0 to the first scene's start,
					// which is the stretch before any scene.
					return this.firstScene.StartOffset.GetValueOrDefault() * 60;
				}
				else
				{
					return IsSeekableScene(scene)
						? scene.StopOffset.GetValueOrDefault() * 60
						: 0; //When selecting "Begin" or "End" scenes non Seekable Scene selection
				}
			}
		}

		/// <summary>
		/// Slider .SmallLarge IsEnabled binding
		/// </summary>
		public bool CanSeekInsideScene
		{
			get
			{
				var scene = this.View.SelectedDetail as MovieFrameSpace;
				// With nothing selected and the first scene at 0, this is true. With nothing
				// selected and the first scene at 3 minutes, IsSeekableScene(null) gives false.
				// With a selection, the result is whether that scene is seekable.
				return scene != null || this.firstScene.StartOffset.GetValueOrDefault() > 0
					? IsSeekableScene(scene)
					: true;
			}
		}

		public bool IsPlaying
		{
			get
			{
				return this.isPlaying;
			}
			set
			{
				// The early return avoids calling Play or Pause again and raising a second
				// notification.
				if (value == this.isPlaying)
					return;

				this.ChangeAndNotify(ref this.isPlaying, value, IsPlayingExpression);
				if (value)
				{

					// The position read before Play is written back after it, so playback starts
					// where the slider or scene seek left it.
					var now = this.player.Position;
					this.player.Play();
					this.hasBeenPlayed = true;
					this.player.Position = now;
				}
				else
				{
					this.player.Pause();
				}

				// The timer runs only while playing, which makes TimerOnTick the only polling
				// path.
				this.timer.IsEnabled = value;
			}
		}

		public bool AllowMagnify
		{
			get
			{
				return this.player.StretchDirection == StretchDirection.Both;
			}
			set
			{
				// Both lets the video scale up beyond its natural size; DownOnly only lets it
				// shrink.
				this.player.StretchDirection = value
					? StretchDirection.Both
					: StretchDirection.DownOnly;
				this.OnPropertyChanged(mdwc => mdwc.AllowMagnify);
			}
		}

		public bool SyncScenesWhenPlaying
		{
			get { return this.syncScenesWhenPlaying; }
			set { this.ChangeAndNotify(ref this.syncScenesWhenPlaying, value, mdwc => mdwc.SyncScenesWhenPlaying); }
		}

		public MovieFrameFileDetails View => this.view;

		#endregion properties

		#region methods

		#region public availability

		public void PlayScene([NotNull]MovieFrameSpace scene)
		{
			if (scene == null)
			{
				throw new ArgumentNullException(nameof(scene));
			}

			// Setting the selection already seeks through ViewOnSelectedDetailChanged. A
			// non-seekable scene stops here with only the selection changed.
			this.View.SelectedDetail = scene;
			if (!IsSeekableScene(scene))
				return;

			// Starting playback and then seeking again puts the player at the scene start, not at
			// the position that the IsPlaying setter restored.
			this.IsPlaying = true;
			this.SetPlayerPosition(scene);

		}

		public void RestoreLastSeekPositionIfNotPlayedYet()
		{
			if (!this.hasBeenPlayed)
				this.player.Position = this.lastSeekPosition;
		}

		#endregion public availability

		private void SetPlayerPosition(MovieFrameSpace scene)
		{
			double minutesOffset;
			if (scene == null)
			{
				// A null scene seeks to the beginning of the video.
				minutesOffset = 0;
			}
			else
			{
				if (IsSeekableScene(scene))
					minutesOffset = scene.StartOffset.Value;
				else
					return; // play/pause with current position
			}

			// StartOffset is in minutes, so 2.5 becomes 00:02:30.
			TimeSpan newPos = this.lastSeekPosition = TimeSpan.FromMinutes(minutesOffset);
			logger.Trace("setting position by scene #{0} : {1}", (scene == null ? -1 : scene.SceneNumberStart), newPos);
			this.player.Position = newPos;
			this.NotifyPositionChanged();
			this.NotifySceneChanged();
		}

		private void NotifySceneChanged()
		{
			this.OnPropertyChanged(CurrentSceneStartExpression);
			this.OnPropertyChanged(CurrentSceneStopExpression);
		}

		private void NotifyPositionChanged()
		{
			this.OnPropertyChanged(CurrentPositionExpression);
			this.OnPropertyChanged(CurrentPositionValueExpression);
			this.OnPropertyChanged(CanSeekInsideSceneExpression);
		}

		private void ViewOnSelectedDetailChanged(object sender, GenericObjectEventArgs<IMovieframeRootitem> e)
		{
			// Warning: Danger of endless recursion 
			if (this.isSeeking)
				return;
			// Selections made by playback tracking arrive here with isSeeking set and are ignored
			// above; only user or PlayScene selections seek.
			this.SetPlayerPosition(e.Data as MovieFrameSpace);
		}

		private void TimerOnTick(object sender, EventArgs e)
		{
			// The timer is disabled whenever isPlaying is false, so a tick in that state only
			// triggers a debugger break.
			if (!this.isPlaying)
				DebuggerTools.Break("timer-event while !playing");
			this.TrySelectSceneForPosition(this.player.Position.TotalMinutes);
			this.NotifyPositionChanged();
		}

		private MovieFrameSpace TrySelectSceneForPosition(double minutesPosition)
		{
			// Does nothing when there are no seekable scenes, or while playing with scene syncing
			// turned off.
			if (this.sceneDictionary.Count == 0 || this.IsPlaying && !this.SyncScenesWhenPlaying)
				return null;
			var currentScene = this.View.SelectedDetail as MovieFrameSpace;

			// While the position stays inside the selected scene's range, that scene is kept
			// without a lookup. A null offset makes these lifted comparisons false.
			if (currentScene != null && minutesPosition >= currentScene.StartOffset && minutesPosition <= currentScene.StopOffset)
				return currentScene;
			// Before the first scene's start, any selection is cleared.
			if (minutesPosition < this.firstScene.StartOffset.GetValueOrDefault())
			{
				if (currentScene != null)
					this.SelectScene(null);
				return null;
			}

			logger.Debug("try select scene for pos {0:n1}s", minutesPosition * 60);
			// Walks the minute buckets downward from the floor minute until one yields a scene,
			// stepping over minutes with no scene. Example: at 12.5 minutes, if bucket 12 holds
			// only a scene starting at 12.7, the search moves on to bucket 11.
			int minutes = (int)minutesPosition;
			MovieFrameSpace scene;
			do
			{
				scene = this.TrySelectSceneForPosition(minutesPosition, this.sceneDictionary.TryGetValue(minutes--).Value);
			} while (scene == null && minutes >= 0);

			return scene;
		}

		private MovieFrameSpace TrySelectSceneForPosition(double minutesPosition, IEnumerable<MovieFrameSpace> scenes)
		{
			foreach (var scene in scenes ?? Enumerable.Empty<MovieFrameSpace>())
			{
				// Each bucket is sorted by latest start first, so the first scene starting at or
				// before the position is the latest such scene. Example: at 12.5 in [12.7, 12.3],
				// 12.7 is skipped and 12.3 is chosen.
				if (minutesPosition >= scene.StartOffset || minutesPosition == scene.StopOffset)
				{
					this.SelectScene(scene);
					return scene;
				}
			}

			return null;
		}

		private void SelectScene(MovieFrameSpace scene)
		{
			// The flag suppresses the seek-back while the view and the SceneChanged handlers
			// react. The finally block clears the flag and refreshes the scene bounds even if a
			// handler throws.
			if (scene != null)
			{
				logger.Trace("selecting scene #{0}", scene.SceneNumberStart);
			}
			else
			{
				logger.Debug("deselecting scene (before 1st scene)");
			}

			try
			{
				this.isSeeking = true;
				this.View.SelectedDetail = scene;
				this.SceneChanged.Fire(this, scene);
			}
			finally
			{
				this.isSeeking = false;
				this.NotifySceneChanged();
			}
		}

		private void PlayerOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
		{
			logger.Trace("PlayerOnUnloaded");
			this.timer.IsEnabled = false;
			this.view.SelectedDetailChanged -= this.ViewOnSelectedDetailChanged;
			this.player.MediaOpened -= this.PlayerOnMediaOpened;
			this.player.MediaFailed -= this.PlayerOnMediaFailed;
			this.player.MediaEnded -= this.PlayerOnMediaEnded;
			this.player.ScriptCommand -= this.PlayerOnScriptCommand;
			this.player.Unloaded -= this.PlayerOnUnloaded;
			this.timer.Tick -= this.TimerOnTick;

			// The references are dropped at ContextIdle priority, so dispatcher work already
			// queued at a higher priority still finds them.
			this.player.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
			{
				logger.Trace("detach");
				this.timer = null;
				this.view = null;
				this.player = null;
				this.sceneDictionary = null;
			}));
		}

		private void PlayerOnScriptCommand(object sender, MediaScriptCommandRoutedEventArgs e)
		{
			logger.Warn("PlayerOnScriptCommand: {0} -> {1}", e.ParameterType, e.ParameterValue);
		}

		private void PlayerOnMediaEnded(object sender, RoutedEventArgs e)
		{
			logger.Debug(nameof(this.PlayerOnMediaEnded));
			this.IsPlaying = false;
		}

		private void PlayerOnMediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
			logger.Warn(e.ErrorException, nameof(this.PlayerOnMediaFailed));
			this.ChangeAndNotify(ref this.error, e.ErrorException, mdwc => mdwc.Error);
			// Clearing Source after storing and announcing the error leaves the player with no
			// media.
			this.player.Source = null;
		}

		private void PlayerOnMediaOpened(object sender, RoutedEventArgs e)
		{
			//Media is opened, so you can require it's properties like size (The size maybe changed at the first time)
			this.IsSucessfullyOpened = true;
			this.OnPropertyChanged(mdwc => mdwc.IsSucessfullyOpened);
			this.OnPropertyChanged(mdwc => mdwc.VideoWidth);
			this.OnPropertyChanged(mdwc => mdwc.VideoHeight);
			this.OnPropertyChanged(mdwc => mdwc.VideoDurationValue);
			this.OnPropertyChanged(mdwc => mdwc.VideoDuration);
			// Lets the toggle command re-query CanExecute now that IsSucessfullyOpened is true.
			this.togglePlayCommand.OnCanExecuteChanged();
			// Seeks to the selected scene, or to 0 when none is selected.
			this.SetPlayerPosition(this.View.SelectedDetail as MovieFrameSpace);
		}

		#endregion methods
	}
}
