/*
 * Partial collector code for Active Directory with several jobs: it maps configured domain FQDNs
 * to translated short names, hands out SIDs as ids and reads the AD scan timing. It also runs
 * well-known SQL statements that check, create and post-process the AD scan tables, and resolves
 * configured membership groups to SIDs. ResolveWinAuthenticationGroups drives TryProcessDomain,
 * which drives TryProcessMembershipGroup; the group SIDs are written back onto the config objects
 * and the overall outcome is stored in WinAuthenticationGropsResolved. Most methods log exceptions
 * and fall back to an empty, null or false result instead of rethrowing.
 */
using LORDALIX.FASD.Base;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.Logging;
using LORDALIX.DataHistoryProvider;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace LORDALIX.DataHistoryProvider
{
	public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
	{
		#region GetNT4DomainNames()
		/// <summary>
		/// Keys are the translated names and values the FQDNs; domains whose translation fails are
		/// skipped, and a duplicate translated name makes Add throw, which ends the loop and keeps
		/// only the entries added before it.
		/// </summary>
		public Dictionary<string, string> GetNT4DomainNames()
		{
			var CM = (cLogManager.DefaultLogger.IsDebug ? MethodInfo.GetCurrentMethod() : null);
			if (CM != null) cLogManager.LogMethodBegin(CM);

			var result = new Dictionary<string, string>();
			try
			{
				foreach (var Domain in Collector?.InfrastructureConfig?.ActiveDirectory?.Domains?.Values)
				{
					var NT4Name = GetNT4DomainName(Domain);
					if (!string.IsNullOrEmpty(NT4Name)) result.Add(NT4Name, Domain.FQDN);
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return result;
		}

		static string GetNT4DomainName(cDataHistoryAdDomain Domain)
		{
			var CM = (cLogManager.DefaultLogger.IsDebug ? MethodInfo.GetCurrentMethod() : null);
			if (CM != null) cLogManager.LogMethodBegin(CM);

			try
			{
				// Uses the ActiveDs name translation COM object, authenticated with the domain's
				// configured credential; any failure, including a missing credential, lands in the
				// catch and yields null, which the caller skips.
				var trans = (ActiveDs.IADsNameTranslate)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("274FAE1F-3626-11D1-A3A4-00C04FB950DC")));
				trans.InitEx(1, Domain.FQDN, Domain.Credential.User, Domain.Credential.Domain, Domain.Credential.NwCredential.Password);
				// Builds the distinguished-name path from the FQDN, e.g. "corp.example.com"
				// becomes "DC=corp,DC=example,DC=com".
				var parts = Domain.FQDN.Split('.');
				string ADpath = "";
				foreach (string part in parts)
				{
					if (ADpath != "") ADpath += ",";
					ADpath += "DC=" + part;
				}
				trans.Set(8, ADpath);
				var result = trans.Get(3);
				// Backslashes are removed from the translated name, so a result such as "CORP\" is
				// stored as "CORP".
				result = result.Replace("\\", "");
				return result;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return null;
		}
		#endregion

		#region GetIds/GetScanTimeInfoAsync
		/// <summary>
		/// The await only makes the method asynchronous; the entry's SID is the single id returned,
		/// and a missing SID gives null rather than an empty list.
		/// </summary>
		public override async Task<List<object>> GetIds(cF4sdConnectorIds IdEntry, FASD.Base.enumFasdInformationClass InfoClass, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			await Task.CompletedTask;
			if (IdEntry.sid == null) return null;
			return new List<object>() { IdEntry.sid };
		}

		public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			// Delegates to the shared overload with the configured AD scan timing and the fixed
			// key "AdScan-all".
			return await GetScanTimeInfoAsync(Collector.InfrastructureConfig.ActiveDirectory.ScanTiming, "AdScan-all", requestInfo, LogDeep, Token);
		}
		#endregion

		#region ColumnUpatePostProcessingAsync()
		public override async Task<bool> ColumnUpatePostProcessingAsync(cDbConnection DbConn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			var CM = (cLogManager.DefaultLogger.IsDebug ? MethodInfo.GetCurrentMethod() : null);
			if (CM != null) cLogManager.LogMethodBegin(CM);

			if (cPerformanceLogger.IsActive && (requestInfo != null))
			{
				// The method info is fetched here even with debug logging off, so the performance
				// end record in the finally block has a method to report.
				if (CM == null) CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}
			var _startTime = DateTime.UtcNow;

			try
			{
				// A missing well-known statement returns false without executing anything; an
				// exception also ends in false after being logged.
				if (!DataHistorySqlHelper.GetWellKnownSqlStatement("PostColumnCreateActiveDirectory", out cDbQuery Query))
					return false;

				await DataHistorySqlHelper.ExecuteAsync(DbConn, Query, null, requestInfo, Token);

				return true;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && (requestInfo != null))
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return false;
		}
		#endregion

		#region ValidateMainTablesAsync()
		/// <summary>
		/// Counts the AD scan tables, creates them when the count is zero and counts again,
		/// returning true only if a count above zero is seen. A missing statement returns false
		/// straight from the try block and skips the fatal log entry below; only the
		/// failed-creation and exception paths reach it.
		/// </summary>
		public override async Task<bool> ValidateMainTablesAsync(cDbConnection DbConn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			var CM = (cLogManager.DefaultLogger.IsDebug ? MethodInfo.GetCurrentMethod() : null);
			if (CM != null) cLogManager.LogMethodBegin(CM);

			if (cPerformanceLogger.IsActive && (requestInfo != null))
			{
				if (CM == null) CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}
			var _startTime = DateTime.UtcNow;

			try
			{
				Collector.DoProcessUiMessage(1, "start validating the ad scan tables...", LogLevels.Info);

				cDbQuery Query;

				if (!DataHistorySqlHelper.GetWellKnownSqlStatement("Validate_AdScanTables", out Query))
					return false;

				int CountOfTables = await DataHistorySqlHelper.GetScalarResultAsync<int>(DbConn, Query, null, requestInfo, Token);

				if (CountOfTables > 0)
				{
					Collector.DoProcessUiMessage(1, "the validation of the ad scan tables finished successful.", LogLevels.Info);
					return true;
				}

				Collector.DoProcessUiMessage(2, "the ad scan tables are not complete, creating them...", LogLevels.Info);

				// Creation is followed by a fresh validation query, so success rests on the
				// recount and not on the execute result.
				if (!DataHistorySqlHelper.GetWellKnownSqlStatement("Create_AdScanTables", out Query))
					return false;

				int? Result = await DataHistorySqlHelper.ExecuteAsync(DbConn, Query, null, requestInfo, Token);

				if (!DataHistorySqlHelper.GetWellKnownSqlStatement("Validate_AdScanTables", out Query))
					return false;

				CountOfTables = await DataHistorySqlHelper.GetScalarResultAsync<int>(DbConn, Query, null, requestInfo, Token);

				if (CountOfTables > 0)
				{
					Collector.DoProcessUiMessage(2, "the ad scan tables were created sucessfull.", LogLevels.Info);
					return true;
				}

				Collector.DoProcessUiMessage(2, "An error occurred when creating the ad main tables.", LogLevels.Info);
			}
			catch (Exception E)
			{
				Collector.DoProcessUiMessage(1, "the validation of the ad scan tables aborted with an exceptional error.", LogLevels.Info);
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && (requestInfo != null))
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			cLogManager.LogEntry("the main tables could not be validated sucessfull.", LogLevels.Fatal);
			return false;
		}
		#endregion

		#region ResolveWinAuthenticationGroups
		/// <summary>
		/// Sets WinAuthenticationGropsResolved to true only if every configured domain reports
		/// success; an exception outside the per-domain handling resets it to false. When no group
		/// configuration exists, it returns early and leaves the flag unchanged.
		/// </summary>
		public void ResolveWinAuthenticationGroups()
		{
			var CM = (cLogManager.DefaultLogger.IsDebug ? MethodInfo.GetCurrentMethod() : null);
			if (CM != null) cLogManager.LogMethodBegin(CM);
			try
			{
				if (Collector?.InfrastructureConfig?.Authorisation?.MembershipGroups?.GroupsAd == null) return;
				cLogManager.LogEntry("Resolving AD groups SIDs...", LogLevels.Debug);
				var domains = Collector.InfrastructureConfig.Authorisation.MembershipGroups.GroupsAd.Values;
				cLogManager.LogEntry("Resolving AD groups SIDs finished", LogLevels.Debug);
				var allProcessed = true;
				foreach (var domain in domains)
				{
					// Every domain is processed, even after an earlier domain failed.
					allProcessed = TryProcessDomain(domain) && allProcessed;
				}
				WinAuthenticationGropsResolved = allProcessed;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
				WinAuthenticationGropsResolved = false;
			}
			finally
			{
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
		}

		private bool TryProcessDomain(cF4SDMembershipGroupsAd domain)
		{
			try
			{
				var result = true;
				// A missing domain counts as success, so it does not make the overall resolution
				// fail.
				if (domain?.Domain == null) return result;
				cLogManager.LogEntry("Start processing domain", LogLevels.Debug);
				var domainName = domain.Domain.FQDN;
				cLogManager.LogEntry("Processing domain " + domainName, LogLevels.Debug);
				PrincipalContext principal;
				// Without a credential the context uses the process's own identity; otherwise the
				// configured user and password are passed.
				if (domain.Domain.Credential == null)
					principal = new PrincipalContext(ContextType.Domain, domainName);
				else
					principal = new PrincipalContext(ContextType.Domain, domainName, domain.Domain.Credential.User, domain.Domain.Credential.NwCredential.Password);
				cLogManager.LogEntry("Principal context successful created", LogLevels.Debug);
				foreach (var grp in domain.Values)
				{
					// Unlike the domain loop, the short-circuit here stops resolving the remaining
					// groups of this domain once one group fails.
					result = result && TryProcessMembershipGroup(grp, principal, domainName);
				}
				return result;
			}
			catch (Exception e)
			{
				cLogManager.LogException(e);
				return false;
			}
			finally
			{
				cLogManager.LogEntry("End processing domain", LogLevels.Debug);
			}
		}

		private bool TryProcessMembershipGroup(cF4SDMembershipGroupAd group, PrincipalContext principalContext, string domainName)
		{
			try
			{
				// A null group counts as success. The group is looked up by its SAM account name;
				// not finding it is only a warning and still returns true, while false comes
				// solely from an exception.
				if (group == null) return true;
				cLogManager.LogEntry("Start processing group.", LogLevels.Debug);
				cLogManager.LogEntry("Group: " + group.Name + ".", LogLevels.Debug);

				var groupPrincipal = GroupPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, group.Account);
				cLogManager.LogEntry("Group principal found", LogLevels.Debug);
				cLogManager.LogEntry(string.Format("GI.SID: {0}", groupPrincipal?.Sid), LogLevels.Debug);
				// The SID is only overwritten when the lookup finds one, so a SID set earlier
				// survives a failed lookup and suppresses the warning below.
				if (groupPrincipal?.Sid != null)
				{
					group.SID = groupPrincipal.Sid.ToString();
					cLogManager.LogEntry("AD group '" + group.Account + "' in domain '" + domainName + "' resolved. SID = " + group.SID, LogLevels.Debug);
				}
				if (group.SID == null)
					cLogManager.LogEntry("Could not resolve AD group '" + group.Account + "' in domain '" + domainName + "'", LogLevels.Warning);
				return true;
			}
			catch (Exception e)
			{
				cLogManager.LogException(e);
				return false;
			}
			finally
			{
				cLogManager.LogEntry("End processing group.", LogLevels.Debug);
			}
		}
		#endregion

		/// <summary>
		/// Only SIDs with the "S-1-12-1-" prefix are converted; every other prefix, a binary form
		/// that is not 28 bytes long, or any exception gives the empty Guid.
		/// </summary>
		public static Guid ConvertAzureSidToGuid(string sid)
        {
            if (!sid.StartsWith("S-1-12-1-")) return new Guid();

            try
            {
                byte[] sidBinary = GetByteArrayFromSid(sid);

                if (sidBinary == null || sidBinary.Length != 28) return new Guid();

                byte[] guidBytes = new byte[16];

                // In the standard binary SID layout, offset 12 skips the 8-byte header and the
                // first 4-byte sub-authority, so the last four sub-authorities supply the 16 GUID
                // bytes.
                Array.Copy(sidBinary, 12, guidBytes, 0, 16);

                Guid guid = new Guid(guidBytes);

				return guid;
			}
			catch (Exception) { return new Guid(); }
        }

	}
}
