/*
 * Holds two timestamps for a token, one for how long it is valid and one for how long it can be
 * renewed; Create is a static shortcut for the two-argument constructor.
 */
using System;

using Newtonsoft.Json;

namespace LORDALIX.FASD.Base
{
	public class cF4SDTokenValidityPeriod
	{
		public DateTime validUntil { get; set; }
		public DateTime renewUntil { get; set; }

		public cF4SDTokenValidityPeriod() { }

		public cF4SDTokenValidityPeriod(DateTime validUntil, DateTime renewUntil)
		{
			this.validUntil = validUntil;
			this.renewUntil = renewUntil;
		}

		public static cF4SDTokenValidityPeriod Create(System.DateTime validUntil, System.DateTime renewUntil)
		{
			return new cF4SDTokenValidityPeriod(validUntil, renewUntil);
		}

		/// <summary>
		/// Both times are DateTime.MinValue; the field is static and not readonly, and its
		/// properties have setters, so a change through it is seen by every user.
		/// </summary>
		public static cF4SDTokenValidityPeriod Default = new cF4SDTokenValidityPeriod(DateTime.MinValue, DateTime.MinValue);

	}
}
