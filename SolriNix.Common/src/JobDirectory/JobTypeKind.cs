/*
 * What a job type means to the job directory: still being transferred, a database update, work to
 * do, finished, a status message, or failed.
 */
namespace SolriNix.Common.JobDirectory
{
	public enum JobTypeKind
	{
		Incoming,
		Update,
		Working,
		Done,
		Status,
		Failed,
		FinalOutcomeFailure
	}
}
