/*
 * Describes one identified object by its information class, GUID, optional agent number and
 * account type. GetFromSearchResult maps a search result class to an information class. CreateCopy
 * builds an empty entry and fills it through CopyTo.
 */
using System;
using System.Diagnostics;

namespace LORDALIX.FASD.Base
{
	public class cF4sdIdentityEntry
	{
		/// <summary>
		/// Defines general class of the information
		/// </summary>
		public enumFasdInformationClass Class
		{
			get; set;
		}


		/// <summary>
		/// Phone and User both map to User; any value not listed leaves the result at Unknown.
		/// </summary>
		public static enumFasdInformationClass GetFromSearchResult(enumF4sdSearchResultClass searchResult)
		{
			enumFasdInformationClass rzClass = enumFasdInformationClass.Unknown;

			switch (searchResult)
			{
				case enumF4sdSearchResultClass.Computer:
					rzClass = enumFasdInformationClass.Computer;
					break;
				case enumF4sdSearchResultClass.Ticket:
					rzClass = enumFasdInformationClass.Ticket;
					break;
				case enumF4sdSearchResultClass.VirtualSession:
					rzClass = enumFasdInformationClass.VirtualSession;
					break;
				case enumF4sdSearchResultClass.MobileDevice:
					rzClass = enumFasdInformationClass.MobileDevice;
					break;
				case enumF4sdSearchResultClass.Phone:
				case enumF4sdSearchResultClass.User:
					rzClass = enumFasdInformationClass.User;
					break;
			}
			return rzClass;
		}



		public Guid Id
		{
			get; set;
		}

		public Guid Instance { get; set; } = Guid.Empty;



		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		int? _AgentId = null;
		/// <summary>
		/// Null means that no agent number is known; the backing field is hidden from the debugger,
		/// so only this property shows up.
		/// </summary>
		public int? agentId
		{
			get { return _AgentId; }
			set
			{
				_AgentId = value;
			}
		}

		public enumAccountType AccountType { get; set; } = enumAccountType.unknow;

		/// <summary>
		/// Copies the properties to another copy
		/// </summary>
		/// <param name="entry"></param>
		public void CopyTo(cF4sdIdentityEntry entry)
		{
			// The copy overwrites these four values on the target; Instance is not among them, so
			// an entry from CreateCopy keeps Instance at Guid.Empty.
			entry.Class = Class;
			entry.Id = Id;
			entry.agentId = agentId;
			entry.AccountType = AccountType;
		}
		/// <summary>
		/// Creates a copy
		/// </summary>
		/// <returns></returns>
		public cF4sdIdentityEntry CreateCopy()
		{
			cF4sdIdentityEntry newEntry = new cF4sdIdentityEntry();
			CopyTo(newEntry);
			return newEntry;
		}
	}
}
