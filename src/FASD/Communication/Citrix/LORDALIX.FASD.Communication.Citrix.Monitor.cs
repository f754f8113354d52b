/*
 * Reads paged OData lists of machines, users and sessions from a Citrix monitoring endpoint,
 * reached either through a cloud connection or an on-premises monitor, and passes each returned
 * entry to a processor callback. The public scan methods build a query string and hand it to
 * RequestListAsync, which appends paging parameters, requests page after page and counts the
 * entries the processor accepts. Processors either only count entries that have a non-empty named
 * property or also collect that value into a list. Results use -1 for a failed request and 0 for
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MaterialIcons;
using Microsoft.CSharp.RuntimeBinder;

using LORDALIX.HTTP;
using LORDALIX.Logging;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.DirectoryServices.AccountManagement;

namespace LORDALIX.FASD.Communication.Citrix
{
	public class cCitrixCommunicationMonitor
	{
		/// <summary>
		/// Every list request goes through this wrapper, which is built once by whichever
		/// constructor is used.
		/// </summary>
		public cCitrixCommunicationBase Request { get; private set; } = null;
		/// <summary>
		/// Used both as $top and as the end-of-list test: with 250 entries the pages hold 100, 100
		/// and 50, and paging stops after the third; with exactly 200 a third request returns no
		/// entries and ends the loop.
		/// </summary>
		public int MaxPageSize { get; set; } = 100;
		/// <summary>
		/// The users of the last completed user scan, each with the site it was read from.
		/// </summary>
		public List<cCitrixUserInfo> UserList { get; set; } = new List<cCitrixUserInfo>();

		public class cCitrixUserInfo
		{
			public int UserId { get; set; }
			public cCitrixSiteInfo SiteInformation { get; set; }
		}

		public const string constCitrixCloudUrl = "monitorodata/";
		public const string constCitrixMachineNames = @"Machines/?$select=DnsName&$filter=DesktopGroupId+ne+null+and+Name+ne+null";
		public const string constCitrixUserList = @"Users?$select=Id,Sid,Upn,Domain&$filter=Domain ne ''";
		public const string constCitrixMachineList = @"Machines?$select=Id,Sid,DnsName&$filter=DesktopGroupId ne null and Name ne null";
		/// <summary>
		/// Each query already contains '?', so paging is appended with '&amp;'; {0} is a UTC
		/// timestamp, selecting sessions still open or ended after it.
		/// </summary>
		public const string constCitrixSessionListDetailed = @"Sessions?$select=SessionKey,StartDate,EndDate,ConnectionState, UserId, MachineId&$expand=Machine($select=Id,DnsName,Name)&$filter=EndDate eq null or EndDate gt {0}";

		public delegate Task<bool> ProcessScanEntryDelegate(object ScanEntry, CancellationToken token);

		public cCitrixCommunicationMonitor(cCitrixCommunicationCloudBase CitrixCloud)
		{
			// The cloud connection gets the monitor OData path prefix, while the on-premises
			// monitor is passed no prefix.
			Request = new cCitrixCommunicationBase(CitrixCloud, constCitrixCloudUrl);
		}
		public cCitrixCommunicationMonitor(cCitrixCommunicationOnPremMonitor OnPremMonitor)
		{
			Request = new cCitrixCommunicationBase(OnPremMonitor, null);
		}

		/// <summary>
		/// A DayOffset of -1 gives the current UTC time one day earlier, written with a trailing Z.
		/// </summary>
		private string getFormattedDateTime(int DayOffset = 0)
		{
			DateTime checkDate = DateTime.UtcNow.AddDays(DayOffset);
			string result = checkDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
			return result;
		}
		private string getFormattedGuid(Guid id)
		{
			return id.ToString("D");
		}

		public async Task<List<string>> GetMachineNamesAsync(CancellationToken token)
		{
			// Machine DNS names are collected in lower case.
			ScanEntryStringListProcessor _processor = new ScanEntryStringListProcessor(@"DnsName", true);
			int _count = await RequestListAsync(
				constCitrixMachineList,
				_processor.ProcessScannedItemAsync,
				token
			);
			// A failed request gives no list, as the CVAD variant does, rather than a partial one.
			if (_count < 0) return null;

			return _processor.Result;
		}

		/// <summary>
		/// Returns the number of entries the processor accepted, -1 if any page fails, lacks a
		/// value array or throws, and 0 on cancellation even when some entries were already
		/// processed.
		/// </summary>
		private async Task<int> RequestListAsync(string Url, ProcessScanEntryDelegate ProcessScanEntry, CancellationToken token)
		{
			MethodBase _methodBase = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				_methodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(_methodBase);
			}
			try
			{
				int _processed = 0;
				int _numEntries = 0;
				int _numOk = 0;
				while (true)
				{
					_numOk = 0;
					// The skip value counts every entry seen so far, accepted or not, so each
					// request moves forward by a whole page.
					string _url = string.Format("{0}&$top={1}&$skip={2}", Url, MaxPageSize, _numEntries);

					cCitrixApiResultBase _result = await Request.RequestAsync(_url, eHttpMethod.get, null, null, false, false, token);
					if (_result == null || _result.Result == null)
						return -1;

					IEnumerable<object> _entries = _result.Result?.value as IEnumerable<object>;
					if (_entries == null)
						return -1;

					int _numPage = 0;
					foreach (dynamic _entry in _entries)
					{
						_numPage++;
						try
						{
							// Cancellation is only checked after an entry has been handled, so an
							// entry in progress is finished first.
							var _isOk = await ProcessScanEntry(_entry, token);
							if (token.IsCancellationRequested)
								return 0;
							if (_isOk)
							{
								_numOk++;
								_processed++;
							}
						}
						catch (Exception E)
						{
							// A failing entry is logged and still counts toward the page size, but
							// not toward the processed total, and the loop goes on.
							cLogManager.LogException(E, LogLevels.Error);
						}
					}

					// Next Block of Entries, but only if page is full (otherwise we have the last block)
					_numEntries += _numPage;
					if (_numPage < MaxPageSize)
						break;
				}
				return _processed;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (_methodBase != null)
					cLogManager.LogMethodEnd(_methodBase);
			}
			return -1;
		}

		/// <summary>
		/// Only users whose Domain is not empty are requested.
		/// </summary>
		public async Task<int> ScanUsersAsync(ScanEntryProcessor _processor, CancellationToken token)
		{
			return await RequestListAsync(
				constCitrixUserList,
				_processor.ProcessScannedItemAsync,
				token
			);
		}
		public async Task<int> ScanMachinesAsync(ScanEntryProcessor _processor, CancellationToken token)
		{
			return await RequestListAsync(
				constCitrixMachineList,
				_processor.ProcessScannedItemAsync,
				token
			);
		}

		/// <summary>
		/// With DayOffset -7, sessions ended within the last seven days are returned along with
		/// those still open.
		/// </summary>
		public async Task<int> ScanSessionsAsync(ScanEntryProcessor _processor, int DayOffset, CancellationToken token)
		{
			string _url = string.Format(constCitrixSessionListDetailed, getFormattedDateTime(DayOffset));
			return await RequestListAsync(
				_url,
				_processor.ProcessScannedItemAsync,
				token
			);
		}

		/// <summary>
		/// A processor returns true for each entry it accepts, and RequestListAsync counts those.
		/// </summary>
		public abstract class ScanEntryProcessor
		{
			public abstract Task<bool> ProcessScannedItemAsync(object _node, CancellationToken token);
		}
		public class ScanEntryCountProcessor : ScanEntryProcessor
		{
			private string nameProperty = null;

			public ScanEntryCountProcessor(string nameProperty)
			{
				this.nameProperty = nameProperty;
			}

			/// <summary>
			/// Only checks that the named property is non-empty; nothing is stored.
			/// </summary>
			public override async Task<bool> ProcessScannedItemAsync(object _node, CancellationToken token)
			{
				try
				{
					string _prop = cCitrixApiResultBase.GetStringFromDynamic((dynamic)_node, nameProperty);
					if (!string.IsNullOrEmpty(_prop))
						return true;
				}
				catch (Exception E)
				{
					cLogManager.LogException(E, LogLevels.Error);
				}
				return false;
			}
		}
		public class ScanEntryStringListProcessor : ScanEntryProcessor
		{
			private string nameProperty = null;
			private bool toLowercase = false;
			/// <summary>
			/// Values accumulate across calls, so reusing one instance for a second scan appends to
			/// the first result.
			/// </summary>
			public List<string> Result = new List<string>();

			public ScanEntryStringListProcessor(string nameProperty, bool toLowercase = false)
			{
				this.nameProperty = nameProperty;
				this.toLowercase = toLowercase;
			}

			public override async Task<bool> ProcessScannedItemAsync(object _node, CancellationToken token)
			{
				try
				{
					// Exceptions while reading the property are logged and the entry is rejected.
					string _prop = cCitrixApiResultBase.GetStringFromDynamic((dynamic)_node, nameProperty);
					if (!string.IsNullOrEmpty(_prop))
					{
						if (toLowercase)
							_prop = _prop.ToLowerInvariant();
						Result.Add(_prop);
						return true;
					}
				}
				catch (Exception E)
				{
					cLogManager.LogException(E, LogLevels.Error);
				}
				return false;
			}
		}

	}
}
