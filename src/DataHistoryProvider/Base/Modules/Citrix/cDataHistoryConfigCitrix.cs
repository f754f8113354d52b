/*
 * Reads the Citrix section of an XML configuration into a scan timing and a list of Citrix
 * systems, each bound to a named credential. cDataHistoryConfigCitrix finds the Citrix child
 * element and gathers systems from three element kinds: Citrix-Cloud-Tenant and
 * Citrix-OnPrem-System through the cloud tenant loader, and Citrix-OnPrem through the on-prem
 * loader. Every system constructor runs the cDataHistoryCitrixSystem checks (base named-node
 * result, SiteID, credential) before its subclass checks its own required attribute, and only
 * systems left with IsValid true are kept. Each constructor and loader catches and logs
 * exceptions, so failures surface as IsValid false or a shorter list, never as thrown errors.
 */
using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using static LORDALIX.Logging.cLogManager;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
	#region Configuration
	public class cDataHistoryConfigCitrix : IConfigNodeValidation
	{
		#region properties
		/// <summary>
		/// True only when a Citrix element exists and loading finished without an exception;
		/// systems dropped for bad attributes do not make this false.
		/// </summary>
		public bool IsValid { get; private set; } = false;
		public cDataHistoryScanTiming ScanTiming { get; private set; } = null;
		#endregion properties

		#region collections
		/// <summary>
		/// Holds cloud tenants and on-prem systems together; stays null if no Citrix element is
		/// found.
		/// </summary>
		public List<cDataHistoryCitrixSystem> Systems { get; private set; } = null;
		#endregion collections

		#region constructor
		public cDataHistoryConfigCitrix(
			XmlElement XNode
			, Dictionary<string, cCredential> Credentials
			, cXmlParser Parser
			)
		{
			if (cLogManager.DefaultLogger.IsDebug) LogMethodBegin(MethodBase.GetCurrentMethod());
			try
			{
				// A missing Citrix element is not an error here: the constructor returns with
				// IsValid false, ScanTiming null and Systems null.
				XmlNode xCitrix = XNode.SelectSingleNode("Citrix");
				if (!(xCitrix is XmlElement xmlCitrix))
					return;

				// Enter and Leave are paired in try/finally so the parser's element path is
				// restored even when a loader throws.
				Parser.EnterElement("Citrix");
				try
				{
					// The two time spans are passed as the defaults used when the element does not
					// give its own timing.
					ScanTiming = new cDataHistoryScanTiming(xmlCitrix, TimeSpan.FromHours(24), TimeSpan.FromMinutes(10), Parser);

					// Example: two Citrix-Cloud-Tenant elements, one lacking Domain, plus one
					// Citrix-OnPrem with a Server yield two systems: one tenant from this call and
					// one on-prem system from the next.
					Systems = cDataHistoryCitrixCloudTenant.LoadFromXml(xmlCitrix, Credentials, Parser);
					// Ensures a list exists so the on-prem results below can always be appended.
					if (Systems == null) Systems = new List<cDataHistoryCitrixSystem>();
					List<cDataHistoryCitrixSystem> srOnPremSystems = cDataHistoryCitrixOnPrem.LoadFromXml(xmlCitrix, Credentials, Parser);
					if (srOnPremSystems != null) Systems.AddRange(srOnPremSystems);

					IsValid = true;
				}
				finally
				{
					Parser.LeaveElement("Citrix");
				}
			}
			catch (Exception _Exception)
			{
				LogException(_Exception);
			}
			finally
			{
				if (cLogManager.DefaultLogger.IsDebug) LogMethodEnd(MethodBase.GetCurrentMethod());
			}
		}
		#endregion constructor
	}
	#endregion Configuration

	#region System
	/// <summary>
	/// Shared base for both system kinds; subclasses rely on IsValid being true here before adding
	/// their own checks.
	/// </summary>
	public abstract class cDataHistoryCitrixSystem : cConfigNodeNamed
	{
		#region properties
		public cCredential Credential { get; private set; } = null;
		public Guid SiteID { get; set; } = Guid.Empty;
		#endregion properties

		#region constructor
		public cDataHistoryCitrixSystem(
			XmlElement XNode
			, Dictionary<string, cCredential> Credentials
			, cXmlParser Parser
			)
			: base(XNode, Parser)
		{
			if (cLogManager.DefaultLogger.IsDebug) LogMethodBegin(MethodBase.GetCurrentMethod());
			try
			{
				// The base named-node constructor has already validated the node; if it failed,
				// nothing more is read.
				if (!this.IsValid)
					return;
				// Cleared first so any early return or exception below leaves the system invalid;
				// it is set true only after every check passes.
				IsValid = false;

				SiteID = cXmlParser.GetGuidFromXmlAttribute(XNode, "SiteID");

				// The attribute names an entry in the Credentials dictionary; a blank name or one
				// not found both leave Credential null and produce an error entry.
				string szCredential = cXmlParser.GetStringFromXmlAttribute(XNode, "Credential");
				if (!String.IsNullOrWhiteSpace(szCredential))
				{
					cCredential ctheCredential;
					if (Credentials.TryGetValue(szCredential, out ctheCredential))
						Credential = ctheCredential;
				}
				if (Credential == null)
				{
					Parser.AddInvalidAttribute(XNode, null, "Credential", LogLevels.Error);
					return;
				}

				IsValid = true;
			}
			catch (Exception _Exception)
			{
				LogException(_Exception);
			}
			finally
			{
				if (cLogManager.DefaultLogger.IsDebug) LogMethodEnd(MethodBase.GetCurrentMethod());
			}
		}
		#endregion constructor
	}

	public class cDataHistoryCitrixCloudTenant : cDataHistoryCitrixSystem
	{
		#region properties
		public string Domain { get; private set; } = "";
		public string TenantID { get; private set; } = String.Empty;
		#endregion properties

		#region constructor
		/// <summary>
		/// Runs after the base constructor, so a tenant with a missing credential is already
		/// invalid and skips these checks.
		/// </summary>
		internal cDataHistoryCitrixCloudTenant(
			XmlElement XNode
			, Dictionary<string, cCredential> Credentials
			, cXmlParser Parser
			)
			: base(XNode, Credentials, Parser)
		{
			if (cLogManager.DefaultLogger.IsDebug) LogMethodBegin(MethodBase.GetCurrentMethod());
			try
			{
				if (!this.IsValid)
					return;
				IsValid = false;

				// Domain is required and also used to label the TenantID error below.
				Domain = cXmlParser.GetStringFromXmlAttribute(XNode, "Domain");
				if (string.IsNullOrWhiteSpace(Domain))
				{
					Parser.AddInvalidAttribute(XNode, null, "Domain", LogLevels.Error);
					return;
				}
				TenantID = cXmlParser.GetStringFromXmlAttribute(XNode, "TenantID", null);
				if (TenantID == String.Empty)
				{
					Parser.AddInvalidAttribute(XNode, Domain, "TenantID", LogLevels.Error);
					return;
				}

				IsValid = true;
			}
			catch (Exception _Exception)
			{
				LogException(_Exception);
			}
			finally
			{
				if (cLogManager.DefaultLogger.IsDebug) LogMethodEnd(MethodBase.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Loads cloud tenants and also Citrix-OnPrem-System elements, returning both as base-typed
		/// entries in one list.
		/// </summary>
		internal static List<cDataHistoryCitrixSystem> LoadFromXml(
			XmlElement XNode
			, Dictionary<string, cCredential> Credentials
			, cXmlParser Parser
			)
		{
			if (cLogManager.DefaultLogger.IsDebug) LogMethodBegin(MethodBase.GetCurrentMethod());

			List<cDataHistoryCitrixSystem> lCloudTenants = new List<cDataHistoryCitrixSystem>();
			try
			{
				XmlNodeList xmlCloudTenants = XNode.SelectNodes("Citrix-Cloud-Tenant");
				if (xmlCloudTenants != null &&
					xmlCloudTenants.Count > 0
					)
				{
					Parser.EnterElement("Citrix-Cloud-Tenant");
					try
					{
						// Nodes that are not elements are skipped without advancing the parser;
						// each element advances it once, valid or not.
						foreach (object _Node in xmlCloudTenants)
						{
							XmlElement xmlCloudTenant = _Node as XmlElement;
							if (xmlCloudTenant == null)
								continue;

							cDataHistoryCitrixCloudTenant cloudTenantConfig = new cDataHistoryCitrixCloudTenant(xmlCloudTenant, Credentials, Parser);

							if (cloudTenantConfig.IsValid)
								lCloudTenants.Add(cloudTenantConfig);

							Parser.SelectElementNext();
						}
					}
					finally
					{
						Parser.LeaveElement("Citrix-Cloud-Tenant");
					}
				}

				// The same list and loop pattern is reused for on-prem systems given under this
				// second element name.
				xmlCloudTenants = XNode.SelectNodes("Citrix-OnPrem-System");
				if (xmlCloudTenants != null &&
					xmlCloudTenants.Count > 0
					)
				{
					Parser.EnterElement("Citrix-OnPrem-System");
					try
					{
						foreach (object _Node in xmlCloudTenants)
						{
							XmlElement xmlCloudTenant = _Node as XmlElement;
							if (xmlCloudTenant == null)
								continue;

							cDataHistoryCitrixOnPrem onPremConfig = new cDataHistoryCitrixOnPrem(xmlCloudTenant, Credentials, Parser);

							if (onPremConfig.IsValid)
								lCloudTenants.Add(onPremConfig);

							Parser.SelectElementNext();
						}
					}
					finally
					{
						Parser.LeaveElement("Citrix-OnPrem-System");
					}
				}
			}
			catch (Exception _Exception)
			{
				// On an exception the systems loaded so far are still returned.
				LogException(_Exception);
			}
			finally
			{
				if (cLogManager.DefaultLogger.IsDebug) LogMethodEnd(MethodBase.GetCurrentMethod());
			}
			return lCloudTenants;
		}
		#endregion constructor
	}

	/// <summary>
	/// On-prem system configuration; its only extra requirement beyond the base checks is a
	/// non-blank Server.
	/// </summary>
	public class cDataHistoryCitrixOnPrem : cDataHistoryCitrixSystem
	{
		#region properties
		public string Server { get; private set; } = String.Empty;
		#endregion properties

		#region constructor
		internal cDataHistoryCitrixOnPrem(
			XmlElement XNode
			, Dictionary<string, cCredential> Credentials
			, cXmlParser Parser
			)
			: base(XNode, Credentials, Parser)
		{
			if (cLogManager.DefaultLogger.IsDebug) LogMethodBegin(MethodBase.GetCurrentMethod());
			try
			{
				if (!this.IsValid)
					return;
				// Same pattern as the base: invalid unless the Server check below succeeds.
				IsValid = false;
				Server = cXmlParser.GetStringFromXmlAttribute(XNode, "Server");
				if (string.IsNullOrWhiteSpace(Server))
				{
					Parser.AddInvalidAttribute(XNode, null, "Server", LogLevels.Error);
					return;
				}
				IsValid = true;
			}
			catch (Exception _Exception)
			{
				LogException(_Exception);
			}
			finally
			{
				if (cLogManager.DefaultLogger.IsDebug) LogMethodEnd(MethodBase.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Reads only Citrix-OnPrem elements; Citrix-OnPrem-System elements are handled by the
		/// cloud tenant loader.
		/// </summary>
		internal static List<cDataHistoryCitrixSystem> LoadFromXml(
			XmlElement XNode
			, Dictionary<string, cCredential> Credentials
			, cXmlParser Parser
			)
		{
			if (cLogManager.DefaultLogger.IsDebug) LogMethodBegin(MethodBase.GetCurrentMethod());

			List<cDataHistoryCitrixSystem> lCloudTenants = new List<cDataHistoryCitrixSystem>();
			try
			{
				XmlNodeList xmlCloudTenants = XNode.SelectNodes("Citrix-OnPrem");
				if (xmlCloudTenants != null &&
					xmlCloudTenants.Count > 0
					)
				{
					Parser.EnterElement("Citrix-OnPrem");
					try
					{
						foreach (object _Node in xmlCloudTenants)
						{
							XmlElement xmlCloudTenant = _Node as XmlElement;
							if (xmlCloudTenant == null)
								continue;

							cDataHistoryCitrixOnPrem cloudTenantConfig = new cDataHistoryCitrixOnPrem(xmlCloudTenant, Credentials, Parser);

							if (cloudTenantConfig.IsValid)
								lCloudTenants.Add(cloudTenantConfig);

							// Called for every element, including invalid ones, matching the cloud
							// tenant loader.
							Parser.SelectElementNext();
						}
					}
					finally
					{
						Parser.LeaveElement("Citrix-OnPrem");
					}
				}
			}
			catch (Exception _Exception)
			{
				LogException(_Exception);
			}
			finally
			{
				if (cLogManager.DefaultLogger.IsDebug) LogMethodEnd(MethodBase.GetCurrentMethod());
			}
			// Never null: the list is created before the try block, so a failure yields an empty
			// or partial list.
			return lCloudTenants;
		}
		#endregion constructor
	}
	#endregion Basic types
}
