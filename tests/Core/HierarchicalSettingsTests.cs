/*
 * Checks HierarchicalSettingsBase with two settings classes. They share the class name and the app
 * name but register Color at different levels, one as roaming user and one as local user. A saved
 * value comes back after Reload, and a value saved at the local level overrides the roaming one
 * when the roaming instance reloads. The AppData folders point into a temporary folder for the
 * test and are restored in Dispose.
 */
using System;
using System.IO;
using SolriNix.HierarchicalSettings;
using Xunit;

namespace SolriNix.Tests.Core
{
	public class HierarchicalSettingsTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "HierarchicalSettingsTests_" + Guid.NewGuid().ToString("N"));
		private readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		private readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

		public HierarchicalSettingsTests()
		{
			// Mono takes the local and the roaming AppData folder from these variables.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "local"));
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "roaming"));
		}

		public void Dispose()
		{
			// Restores the earlier values, null included when they were unset, so later tests see
			// the environment as before.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void SavedValue_IsReadBackAndOverriddenByTheHigherPriorityFile()
		{
			var roaming = new Roaming.Settings();
			roaming.Color = "blue";
			roaming.Save();
			roaming.Reload();
			Assert.Equal("blue", roaming.Color);

			var local = new Local.Settings();
			local.Color = "red";
			local.Save();
			// The roaming instance never set red, so reading red after Reload shows that the local
			// file is read as well and wins over the roaming one.
			roaming.Reload();
			Assert.Equal("red", roaming.Color);
		}

		/// <summary>
		/// Both classes are named Settings and so share one file name; only their default priority
		/// differs.
		/// </summary>
		private static class Roaming
		{
			internal sealed class Settings : HierarchicalSettingsBase<Settings>
			{
				private readonly IConfig<string> color;

				public Settings() : base("SolriNixTests")
				{
					RegisterRoamingUser(out color, s => s.Color, "green");
				}

				public string Color
				{
					get => color.Value;
					set => color.Value = value;
				}
			}
		}

		private static class Local
		{
			internal sealed class Settings : HierarchicalSettingsBase<Settings>
			{
				private readonly IConfig<string> color;

				public Settings() : base("SolriNixTests")
				{
					RegisterLocalUser(out color, s => s.Color, "green");
				}

				public string Color
				{
					get => color.Value;
					set => color.Value = value;
				}
			}
		}
	}
}
