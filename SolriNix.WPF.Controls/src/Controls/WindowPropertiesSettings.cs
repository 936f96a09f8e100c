/*
 * Serializable record of a window's left, top, width, height and state. Without arguments it
 * describes a window three quarters the size of the primary screen, centred on it. ApplyTo pushes
 * the values onto a window unless it is marked uninitialized. LoadFrom reads them back from the
 * window's restore bounds, which also clears that mark.
 */
#region Using Directives

using System;
using System.Runtime.Serialization;
using System.Windows;
using SolriNix.Common;
using JetBrains.Annotations;
using NLog;

#endregion

namespace SolriNix.WPF.Controls {
	/// <summary>
	///   Define a simple class which will hold the
	///   position and size of the window.
	/// </summary>
	[Serializable()]
	[DataContract(Namespace = "urn:schemas-solrinix-de:common")]
	public class WindowPropertiesSettings {
		private const double InitWidthFactor = 0.75;
		private const double InitHeightFactor = 0.75;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		public WindowPropertiesSettings()
			: this(false) {
		}

		/// <summary>
		/// Uninitialized is only set to true here; otherwise it stays null, which ApplyTo treats
		/// like false.
		/// </summary>
		public WindowPropertiesSettings(bool uninitialized)
			: this(new Point(GetInitX(), GetInitY())) {
			if (uninitialized) {
				Uninitialized = true;
			}
		}

		/// <summary>
		/// The argument scales the screen size directly: 0.5 on a 1920×1080 primary screen gives
		/// 960×540, centred at 480, 270.
		/// </summary>
		public WindowPropertiesSettings(double percentPrimaryScreen)
			: this(
				SystemParameters.PrimaryScreenWidth * percentPrimaryScreen,
				SystemParameters.PrimaryScreenHeight * percentPrimaryScreen) {
		}

		/// <summary>
		/// Default size is 75% of the primary screen: 1920×1080 gives 1440×810, placed at the given
		/// point.
		/// </summary>
		public WindowPropertiesSettings(Point initLocation)
			: this(initLocation.X,
				   initLocation.Y,
				   SystemParameters.PrimaryScreenWidth * InitWidthFactor,
				   SystemParameters.PrimaryScreenHeight * InitHeightFactor) {
		}

		public WindowPropertiesSettings(double initWidth, double initHeight)
			: this(GetInitX(initWidth), GetInitY(initHeight), initWidth, initHeight) {
		}

		public WindowPropertiesSettings(Rect initLocation)
			: this(initLocation.Left, initLocation.Top, initLocation.Width, initLocation.Height) {
		}

		public WindowPropertiesSettings(double initLeft, double initTop, double initWidth, double initHeight) {
			Left = initLeft;
			Top = initTop;
			Width = initWidth;
			Height = initHeight;
		}

		[DataMember]
		public double Left {
			get; set;
		}

		[DataMember]
		public double Top {
			get; set;
		}

		[DataMember]
		public double Width {
			get; set;
		}

		[DataMember]
		public double Height {
			get; set;
		}

		[DataMember]
		public WindowState WindowState {
			get; set;
		}

		[DataMember]
		public bool? Uninitialized {
			get; set;
		}

		public void ApplyTo([NotNull] Window window) {
			if (window == null) {
				throw new ArgumentNullException("window");
			}

			// Only an explicit true skips; null and false both apply.
			if (Uninitialized == true) {
				return;
			}

			// WindowState is set after the bounds. If a setter throws, the values set before it
			// stay on the window, and the error is reported asynchronously instead of being
			// rethrown.
			try {
				window.Left = Left;
				window.Top = Top;
				window.Width = Width;
				window.Height = Height;
				window.WindowState = WindowState;
			}
			catch (Exception e) {
				ExceptionReporting.LogExceptionAsync(e, request => {
					request.SetForcedReportApplicationDetails("WindowPropertiesSettings.ApplyTo " + window.GetType().FullName);
					request.primaryConnection = String.Format("L({0}),T({1}),W({2}),H({3}),WS({4})", Left, Top, Width, Height, WindowState);
				});
			}
		}

		public void LoadFrom(Window window) {
			var restore = window.RestoreBounds;

			// An empty rectangle leaves every stored value unchanged, including Uninitialized.
			if (restore == Rect.Empty) {
				logger.Warn("Restorebounds for window '{0}' is Rect.Empty!", window);
				if (window.IsActive) {
					DebuggerTools.Break("RestoreBounds sollte nur Rect.Empty zurückliefern, wenn das Window nicht aktiviert wurde");
				}
				return;
			}

			WindowState = window.WindowState;
			Left = restore.Left;
			Top = restore.Top;
			Width = restore.Width;
			Height = restore.Height;
			Uninitialized = false;
		}

		/// <summary>
		/// Centres the default 75% size: on 1920×1080, (1920 − 1440) / 2 = 240 left and (1080 −
		/// 810) / 2 = 135 top.
		/// </summary>
		private static double GetInitX() {
			return GetInitX(SystemParameters.PrimaryScreenWidth * InitWidthFactor);
		}

		private static double GetInitY() {
			return GetInitY(SystemParameters.PrimaryScreenHeight * InitHeightFactor);
		}

		private static double GetInitX(double width) {
			return (SystemParameters.PrimaryScreenWidth - width) / 2;
		}

		private static double GetInitY(double height) {
			return (SystemParameters.PrimaryScreenHeight - height) / 2;
		}
	}
}
