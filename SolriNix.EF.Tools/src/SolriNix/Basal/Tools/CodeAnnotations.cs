/*
 * Annotation attributes of the SolriNix.Basal.Tools namespaces that System.Linq.ObjectQueryExtensions
 * puts on its members. They carry their arguments as metadata for code analysis and change nothing
 * when the code runs. Only this assembly uses them, so they are internal here.
 */
using System;

namespace SolriNix.Basal.Tools
{
	/// <summary>Whether static contract verification covers the member.</summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal sealed class ContractVerificationAttribute : Attribute
	{
		public ContractVerificationAttribute(bool value)
		{
			Value = value;
		}

		public bool Value { get; private set; }
	}

	/// <summary>Other names under which users look for the member.</summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	internal sealed class TypicalAliasesAttribute : Attribute
	{
		public TypicalAliasesAttribute(params string[] aliases)
		{
			Aliases = aliases;
		}

		public string[] Aliases { get; private set; }
	}

	/// <summary>A code inspection that is switched off for the member, with the reason.</summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	internal sealed class CodeInspectionIgnoredAttribute : Attribute
	{
		public CodeInspectionIgnoredAttribute(string inspection, string justification)
		{
			Inspection = inspection;
			Justification = justification;
		}

		public string Inspection { get; private set; }

		public string Justification { get; private set; }
	}
}

namespace SolriNix.Basal.Tools.Public
{
	internal static class Contracts
	{
		/// <summary>Marks a member as public API, with a note on why and how it is assured.</summary>
		[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
		internal sealed class APIAttribute : Attribute
		{
			public APIAttribute(string reason, string note = null)
			{
				Reason = reason;
				Note = note;
			}

			public string Reason { get; private set; }

			public string Note { get; private set; }
		}
	}
}
