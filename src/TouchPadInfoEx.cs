using System;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins
{
	/// <summary>
	/// Internal service-only
	/// </summary>
	public class TouchPadInfoEx
	{
		/// <summary>
		/// Touch Pad Device item id
		/// </summary>
		public string ItemId { get; init; }

		/// <summary>
		/// Execution date
		/// </summary>
		public DateTimeOffset CollectionTime { get; init; }

		/// <summary>
		/// Indicates whatever we can run test or not
		/// </summary>
		public bool IsTestable { get; init; }

		/// <summary>
		/// Raw Data info
		/// </summary>
		public TouchPadDeviceInfo Info { get; init; }
	}
}
