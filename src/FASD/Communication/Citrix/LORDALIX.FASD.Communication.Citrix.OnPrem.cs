/*
 * Connects to an on-prem Citrix system over HTTP in two ways. One connector logs on to the CVAD
 * REST API with Basic authentication and gets a token, a customer id and an expiry. The other
 * checks Windows credentials against the Monitor OData feed and then relies on those credentials
 * rather than a token. cCitrixCommunicationBase wraps either connector, resolves relative request
 * paths against its own base URI, and wraps the results in cCitrixApiResultBase or
 * cCitrixApiResultList. It follows next-page URLs for lists, and it logs failures and reports them
 * as null or false.
 */
using LORDALIX.HTTP;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.FASD.Communication.Citrix
{
	/// <summary>
	/// Token-based connector; the customer id and instance id it holds feed the headers built in
	/// GetRequestHeaders.
	/// </summary>
	public class cCitrixCommunicationOnPremCvad : cHttpApiBase, iCitrixCvadInfo
	{
		/// <summary>
		/// Relative path, so with a BaseAddress ending in "/cvad/" it resolves to
		/// ".../cvad/manage/Tokens".
		/// </summary>
		private const string constLogonUrl = "manage/Tokens";
		private string privCustomerId = null;
		/// <summary>
		/// Set only through SiteId; sent as the Citrix-InstanceId header while it is not null.
		/// </summary>
		private string InstanceId = null;

		public cCitrixCommunicationOnPremCvad(string baseUrl) : base("Citrix on-prem system", baseUrl, "Citrix API", baseUrl + "/cvad/")
		{
		}

		public string CustomerId => privCustomerId;

		public string SiteId 
		{ 
			get => InstanceId; 
			set => InstanceId = value; 
		}

		/// <summary>
		/// Login for on-prem CVAD (DaaS)
		/// </summary>
		private protected override async Task<cHttpApiBase.cCredentialLoginInfo> privLogonWithCredentialsAsync(NetworkCredential credentials)
		{
			System.Reflection.MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}
			try
			{
				// With domain "DOM" and user "alice" this becomes "DOM\alice"; with no domain the
				// plain user name is used.
				string _usr = credentials.UserName;
				if (!string.IsNullOrEmpty(credentials.Domain))  _usr = credentials.Domain + "\\" + _usr;

				// Basic credentials are the UTF-8 bytes of "user:password" encoded as Base64.
				string _auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(_usr + ":" + credentials.Password));

				using (var httpClient = new HttpClient())
				{
					httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", _auth);
					httpClient.BaseAddress = new Uri(this.RequestBaseUrl);
					// The token request is a POST with no body; only the Authorization header
					// carries the credentials.
					var _result = await httpClient.PostAsync(constLogonUrl, null);
					if (_result != null)
					{
						var content = await _result.Content.ReadAsStringAsync();
						if (_result.IsSuccessStatusCode)
						{
							JObject JO = JObject.Parse(content);

							string token = JO["Token"]?.ToString();
							string CustomerId = JO["CustomerId"]?.ToString();
							string strExpires = JO["ExpiresAt"]?.ToString();

							// All three fields are required; if any is missing or empty the logon
							// is reported as invalid.
							if ((string.IsNullOrEmpty(token) == false) && (string.IsNullOrEmpty(CustomerId) == false) && (string.IsNullOrEmpty(strExpires) == false))
							{
								DateTime expires;
								if (DateTime.TryParse(strExpires, out expires))
								{
									// SpecifyKind relabels the parsed time as UTC without shifting
									// it.
									expires = DateTime.SpecifyKind(expires, DateTimeKind.Utc);

									DateTime T_now = DateTime.UtcNow;
									TimeSpan T_expires = expires - T_now;
									// The expiry is shortened by RelogonFactor, so a token valid
									// for 3600 s with a factor of 0.9 is treated as expiring after
									// 3240 s, i.e. 54 minutes from now.
									double delta = T_expires.TotalSeconds * RelogonFactor;
									DateTime dtNewExpires = T_now + TimeSpan.FromSeconds(delta);

									// The customer id is stored only on a fully successful logon,
									// and GetRequestHeaders adds it from then on.
									privCustomerId = CustomerId;
									return new cHttpApiBase.cCredentialLoginInfo() { IsValid = true, Token = token, TokenExpiresIn = dtNewExpires };
								}
								else
								{
									LastErrorMessage = "CVAD Logon failed because no valid expiration information could be found in the logon result.";
									return new cHttpApiBase.cCredentialLoginInfo();
								}
							}
							else
							{
								LastErrorMessage = "CVAD Logon failed because no valid token information could be found in the logon result.";
								return new cHttpApiBase.cCredentialLoginInfo();
							}
						}
						else
						{
							// Falls through to the final return, so the caller gets an info
							// without IsValid set.
							LastErrorMessage = $"CVAD Logon failed with status code {(int)_result.StatusCode}: {_result.ReasonPhrase}";
						}
					}
					else LastErrorMessage = "CVAD Logon failed due to unknown reason.";
				}
			}
			catch (Exception E)
			{
				this.LastErrorMessage = "CVAD Logon failed with exception: " + E.Message;
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (CM != null)
				{
					cLogManager.LogMethodEnd(CM);
				}
			}
			// Reached after an HTTP failure, a null response or an exception, each of which has
			// already set LastErrorMessage.
			return new cHttpApiBase.cCredentialLoginInfo();
		}


		/// <summary>
		/// Every request carries the token as "CwsAuth Bearer=&lt;token&gt;".
		/// </summary>
		private protected override List<KeyValuePair<string, string>> GetRequestHeaders(cOAuthLogonInfo privLogonInfo)
		{
			List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>()
			{
				new KeyValuePair<string, string>("Authorization", "CwsAuth Bearer=" + AccessToken),
			};
            // Optional headers are added only once the values exist: the customer id after logon,
            // the instance id after SiteId is assigned.
            if (this.privCustomerId != null)
                headers.Add(new KeyValuePair<string, string>("Citrix-CustomerId", privCustomerId));

            if (this.InstanceId != null)
                headers.Add(new KeyValuePair<string, string>("Citrix-InstanceId", InstanceId));

            return headers;
		}
	}

	/// <summary>
	/// Credential-based connector for the Monitor OData v4 data feed.
	/// </summary>
	public class cCitrixCommunicationOnPremMonitor : cHttpApiBase
	{
		/// <summary>
		/// A cheap query that asks for the Id of at most one user, serving only to prove that the
		/// credentials are accepted.
		/// </summary>
		private const string constLogonUrl = "Users?$top=1&$select=Id";

		public cCitrixCommunicationOnPremMonitor(string baseUrl) : base("Citrix on-prem system", baseUrl, "Citrix API", baseUrl + String.Format("/Citrix/Monitor/OData/v4/Data/"))
		{
		}

		/// <summary>
		/// LogOn for Citrix DDC Monitor
		/// </summary>
		private protected override async Task<cHttpApiBase.cCredentialLoginInfo> privLogonWithCredentialsAsync(NetworkCredential credentials)
		{
			System.Reflection.MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}
			try
			{
				string _auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Domain + "\\" + credentials.UserName + ":" + credentials.Password));
				using (HttpClientHandler _handler = new HttpClientHandler())
				{
					// Authentication is left to the handler, which is given the NetworkCredential
					// and sends it with the first request because of PreAuthenticate.
					_handler.Credentials = credentials;
					_handler.PreAuthenticate = true;
					using (var httpClient = new HttpClient(_handler))
					{
						httpClient.BaseAddress = new Uri(this.RequestBaseUrl);
						httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
						var _result = await httpClient.GetAsync(constLogonUrl);
						if (_result != null)
						{
							var content = await _result.Content.ReadAsStringAsync();
							if (_result.IsSuccessStatusCode)
							{
								// No token is returned; the expiry is DateTime.MaxValue, so it
								// never runs out by time, and useAlwaysCredentials is set instead.
								return new cHttpApiBase.cCredentialLoginInfo() { IsValid = true, Token = null, TokenExpiresIn = DateTime.MaxValue, useAlwaysCredentials = true };
							}
							else
							{
								LastErrorMessage = $"Monitor Logon failed with status code {(int)_result.StatusCode}: {_result.ReasonPhrase}";
							}
						}
						else LastErrorMessage = "Monitor Logon failed due to unknown reason.";
					}
				}

			}
			catch (Exception E)
			{
				this.LastErrorMessage = "Monitor Logon failed with exception: " + E.Message;
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (CM != null)
				{
					cLogManager.LogMethodEnd(CM);
				}
			}
			return new cHttpApiBase.cCredentialLoginInfo();
		}

		/// <summary>
		/// No auth headers are added here, because this connector authenticates through credentials
		/// rather than a token.
		/// </summary>
		private protected override List<KeyValuePair<string, string>> GetRequestHeaders(cOAuthLogonInfo privLogonInfo)
		{
			List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
			return headers;
		}
	}

	public class cCitrixCommunicationBase
	{
		private cHttpApiBase HttpApi;

		public Uri baseUri { get; private set; }

		public string LastErrorMessage => HttpApi.LastErrorMessage;

		public cCitrixCommunicationBase(cHttpApiBase HttpApi, string baseUrl)
		{
			this.HttpApi = HttpApi;
			this.baseUri = new Uri(new Uri(HttpApi.RequestBaseUrl), baseUrl);
		}

		public async Task<cCitrixApiResultBase> RequestAsync(string Request, eHttpMethod httpMethod = eHttpMethod.get, object JsonData = null, string nameProperty = null, bool retryForbidden = false, bool noAutoRelogon = false, CancellationToken token = default(CancellationToken))
		{
			System.Reflection.MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}
			try
			{
				// A Request that starts with "/" resets the path to the host root instead of
				// appending to baseUri.
				Uri uriRequest = new Uri(baseUri, Request);

				// The result is dynamic: either a bool for body-less outcomes or parsed response
				// data.
				dynamic res = await HttpApi.privRequestAsync(uriRequest.OriginalString, httpMethod, JsonData, retryForbidden, noAutoRelogon, null, token);
				if (res != null)
				{
					// true becomes an empty result object and false becomes null, so callers can
					// only test success.
					if (res is bool)
					{
						bool isValid = (bool)res;
						if (isValid) return new cCitrixApiResultBase();
						else return null;
					}
					else
					{
						// nameProperty is passed through to cCitrixApiResultBase along with the
						// response data.
						cCitrixApiResultBase RetVal = new cCitrixApiResultBase(res, nameProperty);
						return RetVal;
					}
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (CM != null)
				{
					cLogManager.LogMethodEnd(CM);
				}
			}
			// null covers both a null response and any exception, which is logged but not
			// rethrown.
			return null;
		}

		public async Task<cCitrixApiResultList> RequestListAsync(string Request, bool loadPaged = false, bool retryForbidden = false, CancellationToken token = default(CancellationToken))
		{
			try
			{
				Uri uriRequest = new Uri(baseUri, Request);

				// Unlike RequestAsync, noAutoRelogon is not passed, so the connector's default
				// applies.
				dynamic res = await HttpApi.privRequestAsync(uriRequest.OriginalString, eHttpMethod.get, null, autoRetry: retryForbidden, token: token);
				if (res != null)
				{
					cCitrixApiResultList RetVal = new cCitrixApiResultList(retryForbidden);
					RetVal.AddResult(res);

					// With loadPaged false every remaining page is fetched here. With loadPaged
					// true only the first page is returned and the caller pages through it with
					// RequestNextAsync. A failed page ends the loop and the partial list is kept.
					while (RetVal.hasRemaining && !loadPaged)
					{
						if (!await RequestNextAsync(RetVal)) break;
					}
					return RetVal;
				}
			}
			catch (Exception E)
			{
				cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
			}
			return null;
		}

		/// <summary>
		/// Loads the next result page into the list.
		/// </summary>
		public async Task<bool> RequestNextAsync(cCitrixApiResultList List, CancellationToken token = default(CancellationToken))
		{
			try
			{
				// NextResultUrl is used as given, not resolved against baseUri, and the list's own
				// retryForbidden setting is reused.
				dynamic res = await HttpApi.privRequestAsync(List.NextResultUrl, eHttpMethod.get, null, autoRetry: List.retryForbidden, token: token);
				if (res != null)
				{
					List.AddResult(res);
					return true;
				}
			}
			catch (Exception E)
			{
				cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
			}
			// On a null response or an exception the list is left unchanged and false stops the
			// caller's paging loop.
			return false;
		}
	}
}
