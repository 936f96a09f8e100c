/*
 * Names the files a job worker keeps in a job's extraction directory: the marker written once
 * extraction is complete, the job's details XML and the progress text.
 */
using System;
using System.Reflection;

namespace SolriNix.Common.JobDirectory
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class JobWorkerWithDetailsXmlFileAttribute : Attribute
	{
		public JobWorkerWithDetailsXmlFileAttribute(string extractionDoneFile, string detailsFile, string progressFile)
		{
			ExtractionDoneFile = extractionDoneFile;
			DetailsFile = detailsFile;
			ProgressFile = progressFile;
		}

		public string ExtractionDoneFile { get; }

		public string DetailsFile { get; }

		public string ProgressFile { get; }

		internal static JobWorkerWithDetailsXmlFileAttribute Of(Type workerType)
		{
			return workerType.GetCustomAttribute<JobWorkerWithDetailsXmlFileAttribute>(true)
				?? throw new ArgumentException(workerType + " carries no " + nameof(JobWorkerWithDetailsXmlFileAttribute), nameof(workerType));
		}
	}
}
