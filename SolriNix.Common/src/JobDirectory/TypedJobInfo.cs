/*
 * A job seen through its job type enum. It shares the file of the job it was made from, so a type
 * change made through the job's lock shows in both.
 */
using System;

namespace SolriNix.Common.JobDirectory
{
	public class TypedJobInfo<TJobType> : JobInfo
		where TJobType : struct, Enum
	{
		public TypedJobInfo(JobInfo job) : base(job)
		{
		}

		public TJobType Type => (TJobType)Enum.Parse(typeof(TJobType), JobType, true);
	}
}
