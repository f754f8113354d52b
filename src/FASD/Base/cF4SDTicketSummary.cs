using System;

namespace LORDALIX.FASD.Base
{
	/// <summary>
	/// Flat summary of one ticket. The fields named after attributes take their values from the
	/// ticket attributes with the same names.
	/// </summary>
	public class cF4SDTicketSummary
	{

		/// <summary>
		/// GUID of the ticket
		/// </summary>
		public Guid TicketObjectId { get; set; }

		/// <summary>
		/// Attribute %Name%
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Class name of the ticket's object class - second line in tile
		/// </summary>
		public string ActivityType { get; set; }

		/// <summary>
		/// Attribute %Summary%
		/// </summary>
		public string Summary { get; set; }

		/// <summary>
		/// Attribute %Status%
		/// </summary>
		public string Status { get; set; }

		/// <summary>
		/// Attribute %StatusId%
		/// </summary>
		public int StatusId { get; set; }

		/// <summary>
		/// Attribute %Affected_CI%
		/// </summary>
		public string AssetCIName { get; set; }

		/// <summary>
		/// C#-Friendly version of %Affected_CI%
		/// </summary>
		public string AssetName { get; set; }

		/// <summary>
		/// Attribute %ServiceName%
		/// </summary>
		public string ServiceName { get; set; }

		/// <summary>
		/// Attribute %ServiceId% 
		/// </summary>
		public Guid ServiceId { get; set; }

		/// <summary>
		/// Internal property
		/// </summary>
		public Guid UserId { get; set; }

		/// <summary>
		/// Any SID associated to the ticket
		/// </summary>
		[Obsolete]
		public string Sid { get; set; }

		/// <summary>
		/// Determines wether %Caller_Sid% or any secondary SID has matched
		/// </summary>
		[Obsolete]
		public bool IsPrimaryAccount { get; set; }

		/// <summary>
		/// Attribute %TicketURL% - can be used to open ticket in webportal
		/// </summary>
		public string TicketUrl { get; set; } = null;
	}
}
