/*
 * Provides an abstract base for clients of OAuth-protected HTTP APIs: a derived class supplies the
 * login URL and can override how logon parameters, credential logons and request headers are
 * built. LogonAsync or LogonWithCredentialsAsync stores the token, its expiry and the data used to
 * obtain it. privRequestAsync later reuses that data through privRelogon to renew the token once
 * the expiry has passed. Logons and requests share per-tenant semaphores held in static
 * dictionaries, so instances using the same tenant name throttle each other. Exceptions in the
 * HTTP exchanges are caught and recorded in LastException, LastErrorMessage and LastHttpErrorCode,
 * and the methods return false or null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Web;
using System.Threading;
using System.Reflection;

using LORDALIX.Logging;
using System.Runtime.CompilerServices;

namespace LORDALIX.HTTP
{
	/// <summary>
	/// Client-credentials data passed to LogonAsync. Tenant also keys the shared semaphores and
	/// replaces {Tenant} in the login URL, and Scope is sent only when it is non-empty.
	/// </summary>
	public class cOAuthLogonInfo
	{
		public String Tenant;
		public String ClientID;
		public String ClientSecret;
		public String Scope = null;
	}

	public abstract class cHttpApiBase
	{
		public String LogonTenantName { get; private set; }
		public String RequestProviderName { get; private set; }
		public String LoginUrl { get; private set; }

		/// <summary>
		/// Fraction of the server's expires_in used as the token lifetime. With 0.8 and expires_in
		/// 3600, TokenExpiresIn is set 2880 seconds ahead, so renewal happens before the server's
		/// own expiry.
		/// </summary>
		public Double RelogonFactor { get; private protected set; } = 0.8;

		public String RequestBaseUrl { get; private set; } = null;
		public Boolean IsOnline { get; private protected set; } = false;
		public String AccessToken { get; private protected set; } = null;

		/// <summary>
		/// Scheme put in the Authorization header, used only when GetRequestHeaders returns null.
		/// </summary>
		public String AccessTokenName { get; set; } = "Bearer";
		/// <summary>
		/// When true, a failed request returns the deserialized error body instead of null.
		/// </summary>
		public Boolean AlwaysReturnContent { get; private protected set; } = false;

		/// <summary>
		/// UTC time, already scaled by RelogonFactor, that privRelogon compares with
		/// DateTime.UtcNow to decide whether to log on again.
		/// </summary>
		public DateTime TokenExpiresIn { get; private protected set; } = DateTime.MinValue;

		public Exception LastException { get; private protected set; } = null;
		public String LastErrorMessage { get; private protected set; } = null;
		
		[field: System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public HttpStatusCode? LastHttpErrorCode { get; private protected set; } = null;

		/// <summary>
		/// After a successful logon only one of privLogonInfo and logonCredentials is kept, and
		/// privRelogon renews with whichever is non-null.
		/// </summary>
		private protected cOAuthLogonInfo privLogonInfo = null;
		private NetworkCredential logonCredentials = null;
		private Boolean useCredentialsAlways = false;
		
		/// <summary>
		/// Static, keyed by tenant name and guarded by a lock on the dictionary itself, so every
		/// instance logged on to the same tenant shares one semaphore. The instance field holds the
		/// semaphore picked up in LogonAsync.
		/// </summary>
		private static Dictionary<String, SemaphoreSlim> loginSemaphores = new Dictionary<String, SemaphoreSlim>();
		private SemaphoreSlim loginSemaphore = null;
		
		/// <summary>
		/// Same scheme for request throttling; a tenant's entry is looked up only when
		/// MaxConcurrentRequests is above zero.
		/// </summary>
		private static Dictionary<String, SemaphoreSlim> requestSemaphores = new Dictionary<String, SemaphoreSlim>();
		private SemaphoreSlim requestSemaphore = null;
		/// <summary>
		/// Initial and maximum count of a tenant's semaphores when they are first created. Later
		/// instances for the same tenant reuse the existing semaphores whatever their own value.
		/// </summary>
		private protected int MaxConcurrentRequests { get; set; } = 1;

		/// <summary>
		/// Default for privRequestAsync's autoRetry. Retries cover only status codes in
		/// KnownAutoRetryErrors, at most autoRetryCount times, with autoRetryDelay milliseconds
		/// between attempts: with 2 and 100, a request may be sent three times, waiting 100 ms
		/// before each repeat.
		/// </summary>
		private protected Boolean autoRetryOnKnownErrors { get; set; } = false;
		private protected List<HttpStatusCode> KnownAutoRetryErrors = new List<HttpStatusCode>();
		private protected int autoRetryCount { get; set; } = 2;
		private protected int autoRetryDelay { get; set; } = 100;

		/// <summary>
		/// The request provider name used in error messages falls back to the tenant name when none
		/// is given.
		/// </summary>
		private protected cHttpApiBase(String logonTenantName, String LoginUrl, String requestProviderName = null, string RequestBaseUrl = null)
		{
			LogonTenantName = logonTenantName;
			this.RequestBaseUrl = RequestBaseUrl;
			this.LoginUrl = LoginUrl;
			if (requestProviderName == null) RequestProviderName = logonTenantName;
			else RequestProviderName = requestProviderName;
		}

		/// <summary>Builds the login url from the tenant information</summary>
		private protected String GetLoginUrl(cOAuthLogonInfo LogonInfo)
		{
			// A URL without the {Tenant} placeholder is returned unchanged.
			return LoginUrl.Replace("{Tenant}", LogonInfo.Tenant);
		}

		#region Tools

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ResetError()
		{
			LastException = null;
			LastErrorMessage = null;
			LastHttpErrorCode = null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetErrorException(String Action, Exception E, LogLevels lev = LogLevels.Error)
		{
			// Only the action text is written to the log here, so callers log the exception
			// separately.
			LastException = E;
			LastErrorMessage = Action+": "+E.Message;
			cLogManager.LogEntry(Action, lev);
		}

		#endregion

		/// <summary>Tries to log into the API.</summary>
		/// <remarks>This function is called by the public LogonAsync and also internally by the Relogon function. Different servers may
		/// name the parameters differently, so this function is declared virtual. Derived classes may override it to allow any
		/// grant type and credentials. This base class can only log into OAuth servers with the client_credentials grant type.</remarks> 
		private protected virtual async Task<Boolean> privLogonAsync(cOAuthLogonInfo LogonInfo)
		{
			// The MethodBase is looked up only when debug logging is on, and a null value later
			// skips the begin and end log calls.
			MethodBase CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null;
			if (CM != null) cLogManager.LogMethodBegin(CM);
			try
			{
				// Clears the previous error and marks the instance offline, so a failed attempt
				// leaves IsOnline false.
				ResetError();
				IsOnline = false;

				var postData = GetLogonParams(LogonInfo);

				var formData = new FormUrlEncodedContent(postData);
				var strUrl = GetLoginUrl(LogonInfo);

				var request = new HttpRequestMessage(HttpMethod.Post, strUrl)
				{
					Content = formData
				};

				using (var httpClient = new HttpClient())
				{
					var response = await httpClient.SendAsync(request);
					// The status is stored on success too, so LastHttpErrorCode holds the last
					// response code and not only errors.
					LastHttpErrorCode = response.StatusCode;
					if (!response.IsSuccessStatusCode)
					{
						var errContent = await response.Content.ReadAsStringAsync();
						LastErrorMessage = $"HTTP request error {response.StatusCode} while {LogonTenantName} login: {response.ReasonPhrase}";
						return false;
					}
					var content = await response.Content.ReadAsStringAsync();
					// access_token, expires_in and token_type are read by name from the dynamic
					// JSON object.
					dynamic iToken = JsonConvert.DeserializeObject(content);

					AccessToken = iToken.access_token;
					int ExpiresIn = iToken.expires_in;
					TokenExpiresIn = DateTime.UtcNow+TimeSpan.FromSeconds(ExpiresIn*RelogonFactor);

					var TokenType = iToken.token_type;
					// Only the Bearer token type, in either spelling, is accepted. For any other
					// type the new token and expiry stay stored, but IsOnline remains false.
					if ((TokenType != "Bearer") && (TokenType != "bearer")) return false;
				}

				if (AccessToken != null)
				{
					IsOnline = true;
					return true;
				}
			}
			catch (Exception E)
			{
				// Logon exceptions are recorded at debug level.
				SetErrorException("HTTP exception error while "+LogonTenantName+" login", E, LogLevels.Debug);
				cLogManager.LogException(E, LogLevels.Debug);
			}
			finally
			{
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
			return false;
		}

		/// <summary>
		/// Renews the token only after it has expired, serialised by the tenant's login semaphore.
		/// Concurrent requests that hit an expired token therefore trigger one logon, and the
		/// others wait, see the fresh TokenExpiresIn and return true.
		/// </summary>
		private async Task<Boolean> privRelogon()
		{
			MethodBase CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null;
			if (CM != null) cLogManager.LogMethodBegin(CM);
			Guid logID = Guid.NewGuid();
			// loginSemaphore is set only by LogonAsync, so after a credentials-only logon renewals
			// run without this wait.
			if (loginSemaphore != null)
			{
				await loginSemaphore.WaitAsync();
			}
			try
			{
				if (DateTime.UtcNow < TokenExpiresIn)
				{
					return true;
				}
				// Without stored logon data nothing can be renewed, and the caller's request is
				// abandoned.
				if (privLogonInfo == null && logonCredentials == null)
				{
					return false;
				}
				Boolean RetVal = false;
				if (privLogonInfo != null)
					RetVal = await privLogonAsync(privLogonInfo);
				else if (logonCredentials != null)
				{
					// LogonWithCredentialsAsync does not take the login semaphore, which is
					// already held here.
					RetVal = await LogonWithCredentialsAsync(logonCredentials);
				}
				return RetVal;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				// Released in finally so that early returns and exceptions do not leave the
				// tenant's logon blocked.
				if (loginSemaphore != null)
				{
					loginSemaphore.Release();
				}
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
			return false;
		}

		/// <summary>Generates Login parameter</summary>
		private protected virtual List<KeyValuePair<string, string>> GetLogonParams(cOAuthLogonInfo LogonInfo)
		{
			// Builds the form fields of a client_credentials grant; derived classes override this
			// for other grant types.
			var RetVal = new List<KeyValuePair<String, String>>();
			RetVal.Add(new KeyValuePair<String, String>("grant_type", "client_credentials"));
			RetVal.Add(new KeyValuePair<String, String>("client_id", LogonInfo.ClientID));
			RetVal.Add(new KeyValuePair<String, String>("client_secret", LogonInfo.ClientSecret));
			if (!String.IsNullOrEmpty(LogonInfo.Scope))
				RetVal.Add(new KeyValuePair<String, String>("scope", LogonInfo.Scope));
			return RetVal;
		}

		#region Logon by Token

		/// <summary>Tries to log into an API.</summary>
		/// <remarks>This is just the public interface, which retrieves the crucial semaphores. To facilitate different
		/// versions of logon parameters, the actual logon is done in the private privLogonAsync function,
		/// which is virtual in cHttpApiBase and therefore may be overridden in derived classes.
		/// This function will just pass on its LogonInfo data and capture the result.</remarks>
		public async Task<Boolean> LogonAsync(cOAuthLogonInfo LogonInfo)
		{
			// Both lookups run under a lock on the static dictionary because instances can log on
			// concurrently, and each tenant's semaphore is created once and then shared.
			lock (loginSemaphores)
			{
				if (!loginSemaphores.TryGetValue(LogonInfo.Tenant, out loginSemaphore))
				{
					loginSemaphore = new SemaphoreSlim(MaxConcurrentRequests, MaxConcurrentRequests);
					loginSemaphores.Add(LogonInfo.Tenant, loginSemaphore);
				}

			}
			lock (requestSemaphores)
			{
				if (MaxConcurrentRequests > 0)
				{
					if (!requestSemaphores.TryGetValue(LogonInfo.Tenant, out requestSemaphore))
					{
						requestSemaphore = new SemaphoreSlim(MaxConcurrentRequests, MaxConcurrentRequests);
						requestSemaphores.Add(LogonInfo.Tenant, requestSemaphore);
					}
				}
			}
			
			// Logon data is stored only after success, so a failed LogonAsync leaves the earlier
			// renewal data untouched.
			Boolean RetVal = await privLogonAsync(LogonInfo);
			if (RetVal)
			{
				privLogonInfo = LogonInfo;
				logonCredentials = null;
				useCredentialsAlways = false;
			}
			return RetVal;
		}
		#endregion

		#region Logon by Credentials

		#pragma warning disable CS0169, CS0649
		/// <summary>
		/// Result of privLogonWithCredentialsAsync. Only when IsValid is set does
		/// LogonWithCredentialsAsync copy the token and expiry and switch to credential-based
		/// renewal.
		/// </summary>
		private protected class cCredentialLoginInfo
		{
			internal Boolean IsValid = false;
			/// <summary>
			/// Copied into useCredentialsAlways. Requests attach the NetworkCredential to the
			/// handler only when this is set and AccessToken is empty.
			/// </summary>
			internal Boolean useAlwaysCredentials = false;
			internal String Token = null;
			internal DateTime TokenExpiresIn = DateTime.MinValue;
		}
		#pragma warning restore CS0169, CS0649
		
		/// <summary>Tries to log into an API.</summary>
		/// <remarks>This is just the public interface. To facilitate different
		/// versions of logon parameters, the actual logon is done in the private privLogonWithCredentialsAsync function,
		/// which is virtual in cHttpApiBase and therefore may be overridden in derived classes.
		/// This function will just pass on its credentials and capture the result.</remarks>
		public async Task<Boolean> LogonWithCredentialsAsync(NetworkCredential credentials)
		{
			MethodBase CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null;
			if (CM != null) cLogManager.LogMethodBegin(CM);
			try
			{
				var _logonResult = await privLogonWithCredentialsAsync(credentials);
				// A null or invalid result leaves the previous token and logon data in place and
				// returns false.
				if (_logonResult != null && _logonResult.IsValid)
				{
					AccessToken = _logonResult.Token;
					TokenExpiresIn = _logonResult.TokenExpiresIn;
					IsOnline = true;
					privLogonInfo = null;
					logonCredentials = credentials;
					useCredentialsAlways = _logonResult.useAlwaysCredentials;
					return _logonResult.IsValid;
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
			return false;
		}

		/// <summary>Login an API func link.</summary>
		/// <returns>Tokens ,TokenExpiresIn</returns>
		private protected virtual async Task<cCredentialLoginInfo> privLogonWithCredentialsAsync(NetworkCredential credentials)
		{
			// The base result has IsValid false, so a credential logon fails unless a derived
			// class overrides this method.
			await Task.CompletedTask;
			return new cCredentialLoginInfo { };

		}
		#endregion

		/// <summary>
		/// Returning null makes privRequestAsync send an Authorization header built from
		/// AccessTokenName and AccessToken. A non-null list replaces that header with the given
		/// headers.
		/// </summary>
		private protected virtual List<KeyValuePair<String,String>> GetRequestHeaders(cOAuthLogonInfo privLogonInfo)
		{
			return null;
		}

		/// <summary>
		/// Sendet einen Request mit wechselndem Body
		/// </summary>
		/// <param name="Url">Zu lesende/schreibende Ressource. Bei PUT sollte der URL-String mit "/" enden.</param>
		/// <param name="httpMethod">HTTP Methode: GET, POST, PUT, DELETE</param>
		/// <param name="JsonData">Object model, welches als nativer Json-Body gesendet wird.</param>
		/// <param name="autoRetry">Null, wenn der Default entweder global ausgelesen werden soll, oder true/false.</param>
		/// <param name="noAutoRelogon">Wenn gesetzt, dann wird auf kein Re-Login überprüft.</param>
		/// <param name="CustomHeaders">Wenn der Request Header Infomationen benötigt, so können diese hier übergeben werden.</param>
		/// <returns>Leer, wenn nichts vom Server zurückkommt.</returns>
		internal protected async Task<Object> privRequestAsync(
			string Url, eHttpMethod httpMethod = eHttpMethod.get, object JsonData = null,
			bool? autoRetry = null, Boolean noAutoRelogon = false,
			List<KeyValuePair<string,string>> CustomHeaders = null,
			CancellationToken token = default
			)
		{
			MethodBase CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null;
			if (CM != null) cLogManager.LogMethodBegin(CM);
			Guid logID = Guid.NewGuid();
			try
			{
				// A null autoRetry takes the instance default.
				if (autoRetry == null) { autoRetry = autoRetryOnKnownErrors; }
				ResetError();
				// Requests need a prior successful logon; while offline, null is returned without
				// contacting the server.
				if (!IsOnline) return null;
				if (!noAutoRelogon)
				{
					// Renewal happens before the request semaphore is taken, so a slow logon does
					// not hold a request slot.
					Boolean privLogonRes = await privRelogon();
					if (privLogonRes == false)
					{
						return null;
					}
				}
				// With the default MaxConcurrentRequests of 1, requests to the same tenant run one
				// at a time.
				if (requestSemaphore != null)
				{
					await requestSemaphore.WaitAsync();
				}
				try
				{
					Int32 retryCount = 0;
					Int32 dbgCount = 0;
					// Each pass builds a new handler and client. The loop ends only by a return or
					// an exception, and a retry simply runs it again.
					while (true)
					{
						dbgCount++;
						using (var handler = new HttpClientHandler())
						{
							if(logonCredentials != null && string.IsNullOrEmpty(AccessToken) && useCredentialsAlways)
							{
								handler.Credentials = logonCredentials;
								handler.PreAuthenticate = true;
							}
							using (var client = new HttpClient(handler))
							{
								client.DefaultRequestHeaders.Accept.Clear();
								client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
								var _customHeaders = GetRequestHeaders(privLogonInfo);
								if (_customHeaders != null) {
									foreach (var _header in _customHeaders){
										client.DefaultRequestHeaders.Add(_header.Key, _header.Value);
									}
								} 
								else client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(AccessTokenName, AccessToken);
								// Caller headers are added on top of the authorization or provider
								// headers.
								if(CustomHeaders != null) { 
									foreach (var header in CustomHeaders)
										client.DefaultRequestHeaders.Add(header.Key, header.Value);
								}
								client.DefaultRequestHeaders.UserAgent.ParseAdd("F4SD");
								StringContent CO = null;
								// Only POST and PUT send the body; GET and DELETE ignore JsonData.
								if (JsonData != null)
								{
									var strJson = JsonConvert.SerializeObject(JsonData);
									CO = new StringContent(strJson, System.Text.Encoding.UTF8, "application/json");
								}
								HttpResponseMessage response;
								switch (httpMethod)
								{
									case eHttpMethod.get: response = await client.GetAsync(Url, token); break;
									case eHttpMethod.post: response = await client.PostAsync(Url, CO, token); break;
									case eHttpMethod.delete: response = await client.DeleteAsync(Url, token); break;
									case eHttpMethod.put:
										response = await client.PutAsync(Url, CO, token);
										break;
									// An unknown method returns null, and the finally still
									// releases the semaphore.
									default: return null;
								}
								LastHttpErrorCode = response.StatusCode;
								if (!response.IsSuccessStatusCode)
								{
									// Retries only if retrying is enabled, the status is listed
									// and retries remain. After autoRetryCount retries, the
									// failure falls through to the error branch.
									if (autoRetry.Value && KnownAutoRetryErrors.Contains(response.StatusCode) && retryCount < autoRetryCount)
									{
										retryCount++;
										await Task.Delay(autoRetryDelay);
									}
									else
									{
										var content = await response.Content.ReadAsStringAsync();
										LastErrorMessage = $"HTTP request error {(int)response.StatusCode} while {RequestProviderName} request '{Url}': {response.ReasonPhrase}";
										if (cLogManager.DefaultLogger.IsDebug) cLogManager.DefaultLogger.LogEntry(LogLevels.Warning, LastErrorMessage);
										if (AlwaysReturnContent) return JsonConvert.DeserializeObject(content);
										else return null;
									}
								}
								else
								{
									// A 204 returns true. A 202 returns the Location header value,
									// or null when there is none. Any other success returns the
									// body deserialized by JsonConvert.
									if (response.StatusCode == HttpStatusCode.NoContent)
									{
										return true;
									}
									else if (response.StatusCode == HttpStatusCode.Accepted)
									{
										if (response.Headers.TryGetValues("Location", out var locationValues))
										{
											string location = locationValues.FirstOrDefault();
											return location;
										}
										return null;
									}
									else
									{	
										var content = await response.Content.ReadAsStringAsync();
										var jsonData = JsonConvert.DeserializeObject(content);
										return jsonData;
									}
								}
							}
						}

					}
				}
				catch (Exception E)
				{
					// Exceptions, including cancellation through token, are recorded here and the
					// method returns null.
					SetErrorException("HTTP exception error while " + RequestProviderName + " request '" + Url + "'", E, LogLevels.Error);
					cLogManager.LogException(E);
				}
				finally
				{
					if (requestSemaphore != null)
					{
						requestSemaphore.Release();
					}
				}
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex);
			}
			finally
			{
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
			// Null is the result for being offline, a failed renewal, HTTP errors and exceptions,
			// so callers inspect LastErrorMessage, LastException and LastHttpErrorCode for any
			// recorded cause.
			return null;
		}
	}
}
