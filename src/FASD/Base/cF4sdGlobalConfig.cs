/*
 * Holds the global client settings, with nested ticket and Intune settings, and a registry path.
 * The members carry RegConfig attributes, and Load, Save and GetPropertyPolicy each pass the whole
 * object to cConfigRegistryHelper. Load reads from the registry path and the optional central
 * parameters. Save writes back to the path only. The static helpers map horizontal alignments to
 * the positions 0, 1 and 2 and back, so Left, Center and Right survive a round trip.
 */
using LORDALIX.Configuration;

using System;
using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
	public class cF4sdGlobalConfig
	{
		[RegConfig(_ValueType: false)]
		public bool ShouldSkipSlimView { get; set; }

		[RegConfig(_ValueType: false)]
		public enumF4sdHorizontalAlignment SmallViewAlignment { get; set; }

		[RegConfig(_ValueType: false)]
		public enumF4sdHorizontalAlignment FavouriteBarAlignment { get; set; }

		[RegConfig(_ValueType: false)]
		public bool UseGamification { get; set; }

		[RegConfigSubItem()]
		public cF4sdTicketConfig TicketConfiguration = new cF4sdTicketConfig();

		/// <summary>
		/// Stored as a sub-item under the global path, like TicketConfiguration.
		/// </summary>
		[RegConfigSubItem()]
		public cF4sdIntuneConfig IntuneConfiguration = new cF4sdIntuneConfig();

		/// <summary>
		/// The default search order runs User, Computer, VirtualSession, Ticket, MobileDevice; it
		/// applies until a Load replaces it.
		/// </summary>
		[RegConfig(_ValueType: true)]
		public List<enumFasdInformationClass> InformationClassSearchPriority = new List<enumFasdInformationClass>() { enumFasdInformationClass.User, enumFasdInformationClass.Computer, enumFasdInformationClass.VirtualSession, enumFasdInformationClass.Ticket, enumFasdInformationClass.MobileDevice };

		[RegConfig(_ValueType: false)]
		public bool UseAiAnalyzer { get; set; } = false;

		[RegConfigMetaInformation]
		object ConfigMetaInformation = null;
		/// <summary>
		/// A null path makes Save do nothing, and Load then runs only when central parameters are
		/// given.
		/// </summary>
		string regPath = null;

		public cF4sdGlobalConfig(string regPath = null)
		{
			if (ConfigMetaInformation != null) { }
			this.regPath = regPath;
		}

		public void Load(cConfigHelperParameterList CentralParameters = null)
		{
			// With no path and no central parameters, Load does nothing and every member keeps its
			// initializer default.
			if (regPath != null || CentralParameters != null)
				cConfigRegistryHelper.Load(regPath, this, true, CentralParameters: CentralParameters);
		}

		public void Save(string fullPropertyName = null)
		{
			// fullPropertyName is passed through unchanged, including null.
			if (regPath != null)
				cConfigRegistryHelper.Save(regPath, this, fullPropertyName);
		}

		public enumConfigPolicy GetPropertyPolicy(string PropertyName)
		{
			return cConfigRegistryHelper.GetPropertyPolicy(PropertyName, this);
		}

		/// <summary>
		/// Example: Center gives 1; an enum value outside the three cases gives Default, which is 0
		/// unless the caller passes another.
		/// </summary>
		public static int ConvertHorizontalAlignmentToPosition(enumF4sdHorizontalAlignment Align, int Default = 0)
		{
			switch (Align)
			{
				case enumF4sdHorizontalAlignment.Left:
					return 0;
				case enumF4sdHorizontalAlignment.Center:
					return 1;
				case enumF4sdHorizontalAlignment.Right:
					return 2;
				default:
					return Default;
			}
		}
		/// <summary>
		/// This is the inverse of the method above; example: 1 gives Center, while 5 or -1 falls
		/// back to Default, which is Right.
		/// </summary>
		public static enumF4sdHorizontalAlignment ConvertPositionToHorizontalAlignment(int Position, enumF4sdHorizontalAlignment Default = enumF4sdHorizontalAlignment.Right)
		{
			switch (Position)
			{
				case 0:
					return enumF4sdHorizontalAlignment.Left;
				case 1:
					return enumF4sdHorizontalAlignment.Center;
				case 2:
					return enumF4sdHorizontalAlignment.Right;
				default:
					return Default;
			}

		}
	}

	/// <summary>
	/// Ticket handling settings, kept as a sub-item of the global configuration.
	/// </summary>
	public class cF4sdTicketConfig
	{
		/// <summary>
		/// These constants seed the two polling property initializers below, so the defaults are
		/// defined in one place.
		/// </summary>
		public const int DefaultOverviewPollingPersonal = 10;
		public const int DefaultOverviewPollingRole = 5;

		[RegConfig(_ValueType: true)]
		public bool DisableAutomaticTimeTracking { get; set; }

		[RegConfig(_ValueType: true)]
		public bool NotesMandatory { get; set; }

		[RegConfig(_ValueType: true)]
		public enumShowDocumentCaseDialog CompletitionPolicy { get; set; }

		[RegConfig(_ValueType: true)]
		public bool ShowOverview { get; set; }

		[Obsolete("This property is no longer used and will be removed in future versions.")]
		[RegConfig(_ValueType: true)]
		public bool OpenActivitiesExternally { get; set; }

		[RegConfig(_ValueType: true)]
		public enumTicketProcessing DefaultProcessing { get; set; } = enumTicketProcessing.Both;

		/// <summary>
		/// By default ServiceRequest is handled Extern and the other three listed ticket types
		/// Both.
		/// </summary>
		[RegConfig(_ValueType: true)]
		public Dictionary<enumTicketType, enumTicketProcessing> TicketProcessing { get; set; } =
			new Dictionary<enumTicketType, enumTicketProcessing>() 
			{ 
				{ enumTicketType.Ticket, enumTicketProcessing.Both }, 
				{ enumTicketType.UnclassifiedTicket, enumTicketProcessing.Both },
				{ enumTicketType.Incident, enumTicketProcessing.Both },
				{ enumTicketType.ServiceRequest, enumTicketProcessing.Extern }
			};

		[Obsolete("This property is no longer used and will be removed in future versions.")]
		[RegConfig(_ValueType: true)]
		public List<string> OpenActivitiesExternallyOverrides { get; set; } = new List<string>();

		[RegConfig(_ValueType: true)]
		public int OverviewPollingPersonal { get; set; } = DefaultOverviewPollingPersonal;

		[RegConfig(_ValueType: true)]
		public int OverviewPollingRole { get; set; } = DefaultOverviewPollingRole;
	}

	/// <summary>
	/// Intune settings; by default a TAP lasts 60 minutes and can be used once.
	/// </summary>
	public class cF4sdIntuneConfig
	{
		public const int DefaultTAPLifeTimeInMinutes = 60;
		public const bool DefaultTAPIsUsableOnce = true;

		[RegConfig(_ValueType: true)]
		public int TAPLifeTimeInMinutes { get; set; } = DefaultTAPLifeTimeInMinutes;
		[RegConfig(_ValueType: true)]
		public bool TAPIsUsableOnce { get; set; } = DefaultTAPIsUsableOnce;
	}
}
