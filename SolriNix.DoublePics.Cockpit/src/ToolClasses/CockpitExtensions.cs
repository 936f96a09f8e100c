/*
 * Small extensions the Cockpit's code calls as instance methods: usage tracking of a window,
 * an animated move of a window property, disposing a property's value through its setter, and an
 * eager ForEach (the library's ForEach is lazy and marked obsolete). They live in the program's
 * root namespace, so every file of the program finds them without a using directive.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;
using SolriNix.WPF.Controls;

namespace SolriNix.DoublePics.Cockpit
{
	internal static class CockpitExtensions
	{
		public static void TrackWindow(this Window window)
		{
			AnonymousWpfAppUsageCollector.TrackWindow(window);
		}

		/// <summary>
		/// Moves the property from its current value to the given one over a quarter second; the
		/// animation is released at the end, so the property keeps the new value as its own.
		/// </summary>
		public static void AnimateToValue(this UIElement element, DependencyProperty property, double value)
		{
			var animation = new DoubleAnimation(value, new Duration(TimeSpan.FromSeconds(0.25)))
			{
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
				FillBehavior = FillBehavior.Stop
			};
			animation.Completed += (sender, args) => element.SetValue(property, value);
			element.BeginAnimation(property, animation);
		}

		/// <summary>
		/// Sets the property to null through the setter first, then disposes the old value when it
		/// is disposable.
		/// </summary>
		public static void DisposeIfDisposableAndSetNull<T>(this T value, Action<T> setter) where T : class
		{
			setter(null);
			(value as IDisposable)?.Dispose();
		}

		public static void ForEach<T>(this IEnumerable<T> source, Action<T> codePerItem)
		{
			foreach (var item in source)
			{
				codePerItem(item);
			}
		}
	}
}
