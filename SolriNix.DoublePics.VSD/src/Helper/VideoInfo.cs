/*
 * What ffprobe tells about the first video stream of a file: container and codec names, frame size
 * and rate, and the length in frames (counted by the container, or else computed from the duration
 * and the frame rate).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace SolriNix.DoublePics.VSD.Helper
{
	internal sealed class VideoInfo
	{
		public string Mnemonic { get; private set; }

		public int Width { get; private set; }

		public int Height { get; private set; }

		public double FramesPerSecond { get; private set; }

		public double Duration { get; private set; }

		public double Frames { get; private set; }

		/// <summary>
		/// Null when ffprobe finds no video stream in the file.
		/// </summary>
		public static VideoInfo Probe(string path)
		{
			var startInfo = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name,width,height,avg_frame_rate,r_frame_rate,nb_frames,duration:format=format_name,duration -of flat=s=_ \"" + path + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true
			};
			var values = new Dictionary<string, string>();
			using (var ffprobe = Process.Start(startInfo))
			{
				ffprobe.ErrorDataReceived += (sender, e) => { };
				ffprobe.BeginErrorReadLine();
				string line;
				while ((line = ffprobe.StandardOutput.ReadLine()) != null)
				{
					var split = line.IndexOf('=');
					if (split > 0)
					{
						values[line.Substring(0, split)] = line.Substring(split + 1).Trim('"');
					}
				}
				ffprobe.WaitForExit();
				if (ffprobe.ExitCode != 0 || !values.ContainsKey("streams_stream_0_codec_name"))
				{
					return null;
				}
			}
			var info = new VideoInfo
			{
				Mnemonic = values["format_format_name"] + "/" + values["streams_stream_0_codec_name"],
				Width = (int) Number(values, "streams_stream_0_width"),
				Height = (int) Number(values, "streams_stream_0_height"),
				FramesPerSecond = Number(values, "streams_stream_0_avg_frame_rate"),
				Duration = Number(values, "streams_stream_0_duration")
			};
			if (info.FramesPerSecond <= 0)
			{
				info.FramesPerSecond = Number(values, "streams_stream_0_r_frame_rate");
			}
			if (info.Duration <= 0)
			{
				info.Duration = Number(values, "format_duration");
			}
			info.Frames = Number(values, "streams_stream_0_nb_frames");
			if (info.Frames <= 0)
			{
				info.Frames = info.Duration * info.FramesPerSecond;
			}
			return info;
		}

		/// <summary>
		/// A number or a fraction such as "30000/1001"; 0 when missing or "N/A".
		/// </summary>
		private static double Number(Dictionary<string, string> values, string key)
		{
			string text;
			if (!values.TryGetValue(key, out text))
			{
				return 0;
			}
			var parts = text.Split('/');
			double numerator, denominator = 1;
			if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out numerator)
				|| (parts.Length > 1 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator))
				|| denominator == 0)
			{
				return 0;
			}
			return numerator / denominator;
		}
	}
}
