/*
 * Captures the compare options, the chosen query optimizer and the pattern's identifier from a
 * pattern controller, so they can be written and read back with a data contract serializer. The
 * serializer is built with known types gathered from every available pattern and optimizer,
 * because Options and Optimizer are declared as base or interface types. Pattern is not a data
 * member, so after reading back only PatternGuid remains, and TryAssignPattern must be called once
 * with a lookup of controllers to restore it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using SolriNix.Common;
using SolriNix.DoublePics.AppState.Search.Optimizers;
using SolriNix.DoublePics.AppState.Search.Preparation;
using SolriNix.DoublePics.Core;
using SolriNix.DoublePics.LogicalModel;

namespace SolriNix.DoublePics.AppState.Search.Storage
{
	[DataContract(Namespace = "http://schemas.vendor.example/doublepics")]
	public sealed class StoredOptions : PureExtensibleDataObject
	{
		private IImageSearchQueryOptimizer optimizer;

		[CLSCompliant(false)]
		public StoredOptions(GenericPatternController patternController)
		{
			Options = patternController.Options;
			Optimizer = patternController.SelectedQueryOptimizer;
			PatternGuid = patternController.PatternGuid;

			Pattern = patternController;
		}

		public StoredOptions()
		{}

		[DataMember]
		public CompareOptionsBase Options {get; internal set;}

		[DataMember]
		[CLSCompliant(false)]
		public IImageSearchQueryOptimizer Optimizer
		{
			get
			{
				// A null backing field means "no optimizer", so readers always get the singleton
				// and never null.
				return optimizer ?? NoOptimizer.Singleton;
			}

			internal set
			{
				// Any NoOptimizer instance, including one produced by deserialization, is kept as
				// null, so the getter's fallback always hands out the one singleton.
				optimizer = (value is NoOptimizer) ? null : value;
			}
		}

		[DataMember]
		public Guid? PatternGuid {get; internal set;}

		public Boolean IsAdvancedOptimizer
		{
			get
			{
				return (Optimizer is IAdvancedImageSearchQueryOptimizer);
			}
		}

		public Boolean ImagesCanOccurInMultipleGroups
		{
			get
			{
				// Missing options count as true; otherwise the options must allow it, and so must
				// the optimizer unless there is none. Example: options allow it but the optimizer
				// reports false, so the result is false.
				return (Options == null) || (Options.ImagesCanOccurInMultipleGroups && ((Optimizer is NoOptimizer) || Optimizer.ImagesCanOccurInMultipleGroups));
			}
		}

		internal static DataContractSerializer CreateSerializer(ImageBasedSearchSetup ibss)
		{
			// Distinct drops the repeats that arise when several patterns share an options or
			// optimizer type.
			IEnumerable<Type> knownTypes = GetKnownTypes(ibss).Distinct();

			return new DataContractSerializer(typeof(StoredOptions), knownTypes);
		}

		public INotifyPropertyChanged AdvancedOptimizerViewModel
		{
			get
			{
				return (Optimizer as IAdvancedImageSearchQueryOptimizer)?.ViewModel;
			}
		}

		[CLSCompliant(false)]
		public GenericPatternController Pattern {get; private set;}

		internal void TryAssignPattern(Dictionary<Guid, GenericPatternController> patterns)
		{
			// Pattern set by the first constructor or by an earlier call makes this throw, so it
			// suits only an object built by the parameterless constructor.
			if (Pattern != null)
			{
				throw new InvalidOperationException("Pattern already assigned!");
			}

			if (PatternGuid.HasValue)
			{
				// Without a PatternGuid, Pattern stays null.
				Pattern = patterns.TryGetValue(PatternGuid.Value).Value;
			}
		}

		/// <summary>
		/// Yields the concrete types the serializer must know for the base- and interface-typed
		/// members: each pattern's options type and fixed default optimizer type, NoOptimizer, and
		/// every optimizer type.
		/// </summary>
		private static IEnumerable<Type> GetKnownTypes(ImageBasedSearchSetup ibss)
		{
			foreach (GenericPatternController pattern in ibss.AvailablePatterns)
			{
				yield return pattern.Options.GetType();

				IImageSearchQueryOptimizer fdqo = pattern.FixedDefaultQueryOptimizer;

				if (fdqo != null)
				{
					yield return fdqo.GetType();
				}
			}

			yield return typeof(NoOptimizer);

			foreach (IImageSearchQueryOptimizer optimizer in ibss.AllOptimizers)
			{
				yield return optimizer.GetType();
			}
		}
	}
}
