using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace SolriNix.DoublePics.LogicalModel
{
	/// <summary>
	/// vergangener Zugrif auf einer nicht mehr verfügbaren Datenbank wird gekapselt
	/// </summary>
	[Serializable]
	public class DongleRemovedException : ObjectDisposedException
	{
		/// <summary>
		///		general contructor
		/// </summary>
		/// <param name="objectName">zu entsorgendes Objekt; nur für allgemeine Übersicht</param>
		public DongleRemovedException(string objectName)
			: base(objectName)
		{ }


		/// <summary>
		/// general contructor
		/// </summary>
		/// <param name="objectName">zu entsorgendes Objekt; nur für allgemeine Übersicht</param>
		/// <param name="message">Fehlermeldung; formatstring "{0}... {1}.."</param>
		public DongleRemovedException(string objectName, string message) : base(objectName, message) { }

		/// <summary>
		/// general contructor
		/// </summary>
		/// <param name="message">Fehlermeldung</param>
		/// <param name="innerException"></param>
		public DongleRemovedException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// general contructor
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected DongleRemovedException([NotNull] SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}
}
