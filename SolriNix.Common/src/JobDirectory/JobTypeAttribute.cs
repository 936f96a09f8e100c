/*
 * Marks a member of a job type enum with a description and its kind. The member's name is the
 * extension of the job files of that type. A job type that produces a follow-up job names the
 * suffix of that successor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolriNix.Common.JobDirectory
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class JobTypeAttribute : Attribute
	{
		public JobTypeAttribute(string description, JobTypeKind kind)
		{
			Description = description;
			Kind = kind;
		}

		public string Description { get; }

		public JobTypeKind Kind { get; }

		public string SuccessorJobSuffix { get; set; }

		/// <summary>
		/// The attributed members of a job type enum in declaration order, keyed by member name.
		/// </summary>
		internal static IEnumerable<KeyValuePair<string, JobTypeAttribute>> ForEnum(Type jobTypeEnum)
		{
			foreach (var field in jobTypeEnum.GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				var attribute = field.GetCustomAttribute<JobTypeAttribute>();
				if (attribute != null) yield return new KeyValuePair<string, JobTypeAttribute>(field.Name, attribute);
			}
		}
	}
}
