/*
 * Runs FastReport reports over report roots (TRoot). Each root class carries a data source
 * attribute (TAttr) naming its report type; the report gets the roots as the data source named
 * after that type and the version holder as the data source "Version". A design comes from one of
 * two stores: a storage object whose byte[] property an expression picks (user designs: read
 * through the getter, written through the setter after the designer ran; an empty one falls back
 * to the attribute's factory design), or the resources of the roots' assembly, looked up by the
 * name "<report type>_<LANGUAGE ID>", as "SearchResult_DE".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;
using FastReport;
using FastReport.Export.Pdf;
using SolriNix.Public.Basics;

namespace SolriNix.ReportTools
{
	public class GenericReportDesignHelper<TType, TRoot, TAttr>
		where TRoot : class, IDataSourceWithDemoData
		where TAttr : Attribute, IDataSourceAttribute<TType>
	{
		private const string VersionDataSourceName = "Version";

		private readonly IVersionHolder versionHolder;

		public GenericReportDesignHelper(IVersionHolder versionHolder)
		{
			this.versionHolder = versionHolder;
		}

		/// <summary>
		/// With fallBackToAttributeDesign, a language without its own resource design uses the
		/// design the root's attribute names; without it, a missing design throws.
		/// </summary>
		public FactoryResourceStorageController GetFactoryResourceStorageController(string languageId, bool fallBackToAttributeDesign)
		{
			return new FactoryResourceStorageController(this, languageId, fallBackToAttributeDesign);
		}

		public PureObjectDesignStorageController<T> GetDesignStorageController<T>(T storage)
		{
			return new PureObjectDesignStorageController<T>(this, storage);
		}

		private static TAttr GetAttribute(Type rootType)
		{
			return rootType.GetCustomAttribute<TAttr>()
				?? throw new ArgumentException($"{rootType} is not marked as a report data source.", nameof(rootType));
		}

		private static Type FindRootType(TType type)
		{
			var rootType = typeof(TRoot).Assembly.GetTypes().FirstOrDefault(
				t => !t.IsAbstract && typeof(TRoot).IsAssignableFrom(t)
					&& t.GetCustomAttribute<TAttr>() is TAttr attribute
					&& EqualityComparer<TType>.Default.Equals(attribute.DataSource, type)
			);

			return rootType ?? throw new ArgumentException($"No report root is the data source of {type}.", nameof(type));
		}

		private Report CreateReport(byte[] design, TType type, IEnumerable data)
		{
			var report = new Report();

			using (var stream = new MemoryStream(design))
			{
				report.Load(stream);
			}

			report.RegisterData(data, type.ToString());
			report.RegisterData(new[] { versionHolder }, VersionDataSourceName);

			return report;
		}

		public sealed class FactoryResourceStorageController
		{
			private readonly GenericReportDesignHelper<TType, TRoot, TAttr> helper;
			private readonly string languageId;
			private readonly bool fallBackToAttributeDesign;

			internal FactoryResourceStorageController(
				GenericReportDesignHelper<TType, TRoot, TAttr> helper,
				string languageId,
				bool fallBackToAttributeDesign
			)
			{
				this.helper = helper;
				this.languageId = languageId;
				this.fallBackToAttributeDesign = fallBackToAttributeDesign;
			}

			public void PreviewReport(TType type, TRoot root)
			{
				using (var report = helper.CreateReport(LoadDesign(type), type, new[] { root }))
				{
					report.Show();
				}
			}

			private byte[] LoadDesign(TType type)
			{
				const string extension = ".resources";
				var name = type + "_" + languageId.ToUpperInvariant();
				var assembly = typeof(TRoot).Assembly;

				foreach (var resourceName in assembly.GetManifestResourceNames().Where(n => n.EndsWith(extension, StringComparison.Ordinal)))
				{
					var resources = new ResourceManager(resourceName.Substring(0, resourceName.Length - extension.Length), assembly);

					if (resources.GetObject(name) is byte[] design)
					{
						return design;
					}
				}

				if (!fallBackToAttributeDesign)
				{
					throw new MissingManifestResourceException($"No factory report design {name} in {assembly.GetName().Name}.");
				}

				return GetAttribute(FindRootType(type)).FactoryReportDesign;
			}
		}

		/// <summary>
		/// Keeps designs in the byte[] properties of one storage object; a getter returning null
		/// means no design is stored.
		/// </summary>
		public sealed class PureObjectDesignStorageController<T>
		{
			private readonly GenericReportDesignHelper<TType, TRoot, TAttr> helper;
			private readonly T storage;

			internal PureObjectDesignStorageController(GenericReportDesignHelper<TType, TRoot, TAttr> helper, T storage)
			{
				this.helper = helper;
				this.storage = storage;
			}

			public void PreviewReport<TData>(Expression<Func<T, byte[]>> designProperty, params TData[] data)
				where TData : TRoot
			{
				using (var report = CreateReport(designProperty, data))
				{
					report.Show();
				}
			}

			/// <summary>
			/// The PDF comes back as a stream positioned at its start; the caller disposes it.
			/// </summary>
			public Stream CreatePdfFromReport<TData>(Expression<Func<T, byte[]>> designProperty, params TData[] data)
				where TData : TRoot
			{
				var result = new MemoryStream();

				using (var report = CreateReport(designProperty, data))
				{
					report.Prepare();
					report.Export(new PDFExport(), result);
				}

				result.Position = 0;

				return result;
			}

			/// <summary>
			/// Opens the stored design (or the factory design) on demo roots in the designer; a
			/// design the designer reports as changed is written back through the property, and
			/// only then true is returned.
			/// </summary>
			public bool DesignReport(Expression<Func<T, byte[]>> designProperty, TType type)
			{
				var rootType = FindRootType(type);
				var attribute = GetAttribute(rootType);
				var random = new Random();
				var demoData = new List<TRoot>();

				for (var i = 0; i < attribute.DemoEntryCount; i++)
				{
					var root = (TRoot) Activator.CreateInstance(rootType);

					root.PrepareDemoData(random);
					demoData.Add(root);
				}

				var design = designProperty.Compile()(storage) ?? attribute.FactoryReportDesign;

				using (var report = helper.CreateReport(design, type, demoData))
				{
					if (!report.Design())
					{
						return false;
					}

					using (var stream = new MemoryStream())
					{
						report.Save(stream);
						((PropertyInfo) ((MemberExpression) designProperty.Body).Member).SetValue(storage, stream.ToArray());
					}
				}

				return true;
			}

			private Report CreateReport<TData>(Expression<Func<T, byte[]>> designProperty, TData[] data)
				where TData : TRoot
			{
				var attribute = GetAttribute(typeof(TData));
				var design = designProperty.Compile()(storage) ?? attribute.FactoryReportDesign;

				return helper.CreateReport(design, attribute.DataSource, data);
			}
		}
	}
}
