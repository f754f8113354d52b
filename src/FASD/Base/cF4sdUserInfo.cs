/*
 * Holds public fields describing a logged-on user: identity, logon time, an optional validity
 * window, AD account data, roles, the token, and any additional logons with a validity period for
 * each type. cF4SDAdditionalUserInfo describes one extra authentication.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
	public class cF4sdUserInfo
	{
		public Guid Id = Guid.Empty;
		public string Name = null;

		public DateTime LogonTime = DateTime.MinValue;

		public DateTime? ValidUntil = null;
		public DateTime? RenewUntil = null;

		/// <summary>
		/// Inside this class, the nested enum hides any outer type with the same name.
		/// </summary>
		public enum enumAccountType
		{
			unknown = 0,
			AdUser
		}
		public enumAccountType AccountType = enumAccountType.unknown;

		public string AdAccount = null;
		public string AdSid = null;

		public List<string> Roles = null;

		public string Token = null;

		public List<enumAdditionalAuthentication> additionalLogons = null;
		public List<enumAdditionalAuthentication> possibleLogons = null;

		/// <summary>
		/// Keyed by authentication type; the field stays null until it is assigned.
		/// </summary>
		public Dictionary<enumAdditionalAuthentication,cF4SDTokenValidityPeriod> ValidLogonsUntil = null;

		public string Language = null;

	}

	public class cF4SDAdditionalUserInfo
	{
		public enumAdditionalAuthentication Type;
		public string Name;
		public string Name2;
		public string internalID;
		public DateTime ValidUntil;
	}

}
