/*
 * Wraps an HTTP agent API: LogonAsync obtains an OAuth2 client-credentials token and keeps it, and
 * every other call goes through one of two RequestAsync overloads. Those overloads renew the token
 * when it has expired, build the URL and query string, send JSON, and wrap the answer in a
 * cAgentApiResult. The token lives in the static cAgentApiLogonInfo.Instance and so is shared by
 * all helpers. The configuration is per instance and is set only by a successful LogonAsync, so
 * that call must come first. The public methods map each endpoint's result to a return value and
 * fall back to null, Guid.Empty, false or an Unknown/Disconnected status on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using LORDALIX.Logging;
using Newtonsoft.Json;

namespace LORDALIX.FASD.Communication.Agent {
	/// <summary>
	/// Each public method logs its exceptions instead of throwing, so callers only see fallback
	/// values.
	/// </summary>
	public class cAgentApiHelper {
		/// <summary>
		/// Set only after a successful LogonAsync. ReLogonAsync reuses it to log on again, and the
		/// RequestAsync overloads take ApiUrl from it, so it must hold a configuration before any
		/// request is made.
		/// </summary>
		private LORDALIX.FASD.Base.cAgentApiConfiguration agentApiConfig = null;

		/// <summary>
		/// Returns true only when the token endpoint answers 200 OK and the token type is Bearer.
		/// Any other outcome, including exceptions, returns false and leaves the stored token and
		/// configuration unchanged.
		/// </summary>
		public async Task<bool> LogonAsync(LORDALIX.FASD.Base.cAgentApiConfiguration agentApiConfiguration) {
			try {
				// A missing configuration or logon URL fails at once, which is also how
				// ReLogonAsync fails when no logon has succeeded yet.
				if (agentApiConfiguration?.LogonUrl == null) return false;
				// Plain concatenation with no separator added, so the logon URL is expected to end
				// in a slash, as in ".../" + "connect/token".
				var apiPath = agentApiConfiguration.LogonUrl + @"connect/token";
				// Standard client-credentials grant, sent as form-encoded fields.
				var postData = new List<KeyValuePair<string, string>>
				{
								new KeyValuePair<string, string>("grant_type", "client_credentials"),
								new KeyValuePair<string, string>("client_id", agentApiConfiguration.ClientId),
								new KeyValuePair<string, string>("client_secret", agentApiConfiguration.ClientSecret)
				};
				var formData = new FormUrlEncodedContent(postData);
				var request = new HttpRequestMessage(HttpMethod.Post, apiPath) { Content = formData };
				using(var httpClient = new HttpClient()) {
					var response = await httpClient.SendAsync(request);
					if (response.StatusCode != HttpStatusCode.OK) {
						var responseMessage = await response.Content.ReadAsStreamAsync();
						cLogManager.LogEntry($"Logon failed. StatusCode: {response.StatusCode}", LogLevels.Debug);
						cLogManager.LogEntry($"Logon failed. Response: {responseMessage}", LogLevels.Debug);
						return false;
					}
					var responseContent = await response.Content.ReadAsStringAsync();
					var deserializedApiLogonInfo = JsonConvert.DeserializeObject<cAgentApiLogonInfo>(responseContent);
					// The token is later sent in a Bearer Authorization header, so any other token
					// type is refused here.
					if (!deserializedApiLogonInfo.TokenType.Equals("Bearer", StringComparison.OrdinalIgnoreCase)) {
						cLogManager.LogEntry("Access token is not of type 'Bearer'.", LogLevels.Debug);
						return false;
					}
					// Publishes the token to the static instance, which every helper reads from
					// then on.
					cAgentApiLogonInfo.Instance = deserializedApiLogonInfo;
				}

				// Stored only after the token has been accepted, so a failed logon keeps the
				// previous configuration.
				agentApiConfig = agentApiConfiguration;
				return true;
			} catch(Exception E) {
				cLogManager.LogException(E);
			}
			return false;
		}

		/// <summary>
		/// Returns true without any network call while the current token has not expired. A null
		/// instance makes the lifted comparison false, so it logs on.
		/// </summary>
		private async Task<bool> ReLogonAsync() {
			var timeNow = DateTime.UtcNow;
			if (timeNow < cAgentApiLogonInfo.Instance?.TokenExpireTime) return true;

			// Up to three attempts with a 5-second pause after each failure, including the last,
			// so giving up takes about 15 seconds plus request time.
			var sleepTime = TimeSpan.FromSeconds(5);
			for (int i = 0; i < 3; i++) {
				var logonSucceeded = await LogonAsync(agentApiConfig);
				if (logonSucceeded) return true;
				cLogManager.LogEntry("Logon to agent API failed.", LogLevels.Warning);
				await Task.Delay(sleepTime);
			}

			cLogManager.LogEntry("Could not logon to agent API after maximum number of retries.", LogLevels.Error);
			return false;
		}

		/// <summary>
		/// Returns null when logon fails or the method value is not handled. On an error status it
		/// returns a result with IsValid false and the status code. On success it returns the body
		/// deserialized into T as Result. On an exception it returns the result object as created,
		/// without the fields this method sets.
		/// </summary>
		private async Task<cAgentApiResult> RequestAsync<T>(string RequestUrl, Dictionary<string, object> RequestParameters = null, enumHttpMethod HttpMethod = enumHttpMethod.get, object JsonData = null, bool RetryForbidden = false) where T : new() {
			var output = new cAgentApiResult();
			try {
				var logonSucceded = await ReLogonAsync();
				if (!logonSucceded) {
					cLogManager.LogEntry("Api logon failed.", LogLevels.Debug);
					return null;
				}

				// The relative path is appended to ApiUrl as is, so paths here start with a slash.
				RequestUrl = agentApiConfig.ApiUrl + RequestUrl;

				var parameterString = "";
				// Null values are skipped, which lets callers pass optional codes unconditionally.
				// Values are written with their default string form, so { orgCode = 5, deviceCode
				// = null } gives "&orgCode=5" and the URL suffix "?&orgCode=5".
				if (RequestParameters != null) {
					foreach (var requestParameter in RequestParameters) {
						if (requestParameter.Value == null) continue;
						parameterString += $"&{requestParameter.Key}={requestParameter.Value}";
					}
				}
				if (!string.IsNullOrWhiteSpace(parameterString)) RequestUrl += "?" + parameterString;

				// The body is serialized once, before the loop, and stays null for calls without
				// JSON data; GET and DELETE never send it.
				StringContent requestContent = null;
				if (JsonData != null) {
					var serializedJsonData = JsonConvert.SerializeObject(JsonData);
					requestContent = new StringContent(serializedJsonData, Encoding.UTF8, "application/json");
				}

				// With RetryForbidden set, a 403 is retried while retryCount is below 2, after 100
				// ms each time, so at most three attempts are made. Every other error status
				// returns at once.
				int retryCount = 0;
				while (true) {
					// A new client per attempt, so the headers below are set fresh each time from
					// the shared token.
					using (var client = new HttpClient()) {
						client.DefaultRequestHeaders.Accept.Clear();
						client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
						client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cAgentApiLogonInfo.Instance.AccessToken);

						HttpResponseMessage response;
						switch(HttpMethod) {
							case enumHttpMethod.get:
								response = await client.GetAsync(RequestUrl);
								break;
							case enumHttpMethod.put:
								response = await client.PutAsync(RequestUrl, requestContent);
								break;
							case enumHttpMethod.post:
								response = await client.PostAsync(RequestUrl, requestContent);
								break;
							case enumHttpMethod.delete:
								response = await client.DeleteAsync(RequestUrl);
								break;
							default:
								return null;
						}

						if (!response.IsSuccessStatusCode) {
							if (RetryForbidden && response.StatusCode == HttpStatusCode.Forbidden && retryCount < 2) {
								retryCount++;
								await Task.Delay(100);
							} else {
								output.IsValid = false;
								output.StatusCode = response.StatusCode;
								return output;
							}
						} else {
							if (response.StatusCode == HttpStatusCode.NoContent) output.IsValid = true;
							var responseContent = await response.Content.ReadAsStringAsync();
							// T decides the shape: an object type for records, List<T> for
							// collections, or int, bool or an enum for bare JSON values.
							output.Result = JsonConvert.DeserializeObject<T>(responseContent);
							output.StatusCode = response.StatusCode;
							output.IsValid = true;
							return output;
						}
					}
				}
			} catch(Exception E) {
				cLogManager.LogException(E);
			}
			return output;
		}

		/// <summary>
		/// Same flow as the generic overload, but the body is never deserialized. Success is judged
		/// from the status code alone, and Result is not set.
		/// </summary>
		private async Task<cAgentApiResult> RequestAsync(string RequestUrl, Dictionary<string, object> RequestParameters = null, enumHttpMethod HttpMethod = enumHttpMethod.get, object JsonData = null, bool RetryForbidden = false) {
			var output = new cAgentApiResult();
			try {
				var logonSucceded = await ReLogonAsync();
				if (!logonSucceded) {
					cLogManager.LogEntry("Api logon failed.", LogLevels.Debug);
					return null;
				}

				RequestUrl = agentApiConfig.ApiUrl + RequestUrl;

				var parameterString = "";
				if (RequestParameters != null) {
					foreach (var requestParameter in RequestParameters) {
						if (requestParameter.Value == null) continue;
						parameterString += $"&{requestParameter.Key}={requestParameter.Value}";
					}
				}
				if (!string.IsNullOrWhiteSpace(parameterString)) RequestUrl += "?" + parameterString;

				StringContent requestContent = null;
				if (JsonData != null) {
					var serializedJsonData = JsonConvert.SerializeObject(JsonData);
					requestContent = new StringContent(serializedJsonData, Encoding.UTF8, "application/json");
				}

				int retryCount = 0;
				while (true) {
					using (var client = new HttpClient()) {
						client.DefaultRequestHeaders.Accept.Clear();
						client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
						client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cAgentApiLogonInfo.Instance.AccessToken);

						HttpResponseMessage response;
						switch(HttpMethod) {
							case enumHttpMethod.get:
								response = await client.GetAsync(RequestUrl);
								break;
							case enumHttpMethod.put:
								response = await client.PutAsync(RequestUrl, requestContent);
								break;
							case enumHttpMethod.post:
								response = await client.PostAsync(RequestUrl, requestContent);
								break;
							case enumHttpMethod.delete:
								response = await client.DeleteAsync(RequestUrl);
								break;
							default:
								return null;
						}

						if (!response.IsSuccessStatusCode) {
							if (RetryForbidden && response.StatusCode == HttpStatusCode.Forbidden && retryCount < 2) {
								retryCount++;
								await Task.Delay(100);
							} else {
								output.IsValid = false;
								output.StatusCode = response.StatusCode;
								return output;
							}
						} else {
							if (response.StatusCode == HttpStatusCode.NoContent) output.IsValid = true;
							var responseContent = await response.Content.ReadAsStringAsync();
							output.StatusCode = response.StatusCode;
							output.IsValid = true;
							return output;
						}
					}
				}
			} catch(Exception E) {
				cLogManager.LogException(E);
			}
			return output;
		}

		/// <summary>
		/// Returns null for a failed request, an invalid result or an unexpected result type. The
		/// Error entry is written only when RequestAsync returned null.
		/// </summary>
		public async Task<cAgentOnlineStatus> GetOnlineStatusAsync(int OrgCode, int DeviceCode, int? DeviceAccountCode = null) {
			cAgentOnlineStatus agentOnlineStatus = null;
			cAgentOnlineStatus output = null;
			try {
				// The account segment is optional: DeviceCode 7 with account 3 gives
				// "/lordalix/endpoints/7/accounts/3/status", and without an account it gives
				// "/lordalix/endpoints/7/status".
				var deviceAccountString = DeviceAccountCode.HasValue ? $"accounts/{DeviceAccountCode}/" : null;
				var requestUrl = $"/lordalix/endpoints/{DeviceCode}/{deviceAccountString}status";
				var requestParameters = new Dictionary<string, object> { { "orgCode", OrgCode } };

				// The organization is passed as the orgCode query parameter rather than in the
				// path.
				var apiResult = await RequestAsync<cAgentOnlineStatus>(requestUrl, requestParameters, enumHttpMethod.get, null, false);
				if (apiResult != null) {
					if (apiResult.IsValid && apiResult.Result is cAgentOnlineStatus) agentOnlineStatus = (cAgentOnlineStatus) apiResult.Result;
					if (agentOnlineStatus != null) output = agentOnlineStatus;
				} else {
					cLogManager.LogEntry($"No valid online status was returned for DeviceCode: {DeviceCode} - DeviceAccountCode: {DeviceAccountCode}", LogLevels.Error);
				}
			} catch(Exception E) {
				cLogManager.LogException(E);
			}
			return output;
		}

		/// <summary>
		/// Returns the Id of the direct connection opened for the device, or Guid.Empty when the
		/// call fails or returns no usable result.
		/// </summary>
		public async Task<Guid> ActivateDirectConnection(int OrgCode, int DeviceId) {
			var CM = System.Reflection.MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			var output = Guid.Empty;
			try {
				var requestUrl = $"/lordalix/directconnections/begin";

				var jsonData = new {
					orgCode = OrgCode,
					deviceCode = DeviceId
				};

				// Declared dynamic, so IsValid and Result below are resolved at runtime.
				dynamic result = await RequestAsync<cAgentDirectConnectionResult>(requestUrl, null, enumHttpMethod.post, jsonData);
				if (result != null) {
					if (result.IsValid) {
						var directConnectionResult = result.Result as cAgentDirectConnectionResult;
						if (directConnectionResult != null) output = directConnectionResult.Id;
					}
				} else {
					cLogManager.LogEntry($"No valid direct connection Id was returned for DeviceCode: {DeviceId}", LogLevels.Error);
				}
			} catch(Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"ActivateDirectConnection");
			} finally {
				cLogManager.LogMethodEnd(CM);
			}
			return output;
		}

		/// <summary>
		/// True only when the end request answers with a success status; no response body is read
		/// into the result.
		/// </summary>
		public async Task<bool> StopDirectConnection(Guid DirectConnectionId) {
			var CM = System.Reflection.MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			var output = false;
			try {
				var requestUrl = $"/lordalix/directconnections/{DirectConnectionId}/end";

				var apiResult = await RequestAsync(requestUrl, null, enumHttpMethod.post);
				if (apiResult != null) {
					if (apiResult.IsValid) output = true;
				} else {
					cLogManager.LogEntry($"Couldn't deactivate direct connection: {DirectConnectionId}", LogLevels.Warning);
				}
			} catch(Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"StopDirectConnection");
			} finally {
				cLogManager.LogMethodEnd(CM);
			}
			return output;
		}

		/// <summary>
		/// Disconnected is returned when no valid answer arrives, while Unknown marks a valid
		/// answer whose code is not 1, 2 or 3 (for example 0 or 4).
		/// </summary>
		public async Task<enumDirectConnectionStatus> GetDirectConnectionStatus(Guid DirectConnectionId) {
			int directConnectionStatusId = 0;
			enumDirectConnectionStatus output = enumDirectConnectionStatus.Disconnected;

			try {
				var requestUrl = $"/lordalix/directconnections/{DirectConnectionId}/status";
				// The endpoint answers with a bare JSON integer, deserialized as int.
				var apiResult = await RequestAsync<int>(requestUrl);
				if (apiResult != null) {
					if (apiResult.IsValid && apiResult.Result is int) {
						directConnectionStatusId = (int) apiResult.Result;
						switch (directConnectionStatusId)
						{
							case 1:
								output = enumDirectConnectionStatus.Connecting;
								break;
							case 2:
								output = enumDirectConnectionStatus.Connected;
								break;
							case 3:
								output = enumDirectConnectionStatus.ClosingConnection;
								break;
							default:
								output = enumDirectConnectionStatus.Unknown;
								break;
						}
					}
				} else {
					cLogManager.LogEntry($"No valid direct connection status was returned for direct connection: {DirectConnectionId}", LogLevels.Error);
				}
			} catch(Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"GetDirectConnectionStatus");
			} finally {
			}
			return output;
		}

		/// <summary>
		/// Returns the boolean the server sends back. A failed call or a non-boolean result gives
		/// false.
		/// </summary>
		public async Task<bool> DirectConnectionExtendDuration(Guid DirectConnectionId, int TimeoutInSeconds) {
			var output = false;
			try {
				var requestUrl = $"/lordalix/directconnections/{DirectConnectionId}/keepalive";

				// The new timeout is sent as whole seconds in the "timeout" field of a PUT body.
				dynamic jsonData = new {
					timeout = TimeoutInSeconds
				};

				dynamic result = await RequestAsync<bool>(requestUrl, null, enumHttpMethod.put, jsonData);
				if (result != null) {
					if (result.IsValid && result.Result is bool) output = result.Result;
				} else {
					cLogManager.LogEntry($"Couldn't extend direct connection for: {DirectConnectionId}", LogLevels.Error);
				}
			} catch(Exception E) {
				cLogManager.LogException(E, LogLevels.Error,"DirectConnectionExtendDuration");
			}
			return output;
		}

		/// <summary>
		/// Returns the Id of the actualize job, which GetActualizeStatus takes, or Guid.Empty on
		/// failure.
		/// </summary>
		public async Task<Guid> ActualizeData(int OrgCode, int DeviceCode, int? DeviceAccountCode = null) {
			var CM = System.Reflection.MethodInfo.GetCurrentMethod();
			cLogManager.LogMethodBegin(CM);
			var output = Guid.Empty;

			try {
				// Unlike GetOnlineStatusAsync, the optional segment carries the leading slash:
				// DeviceCode 7 with account 3 gives "/lordalix/endpoints/7/accounts/3/actualize",
				// and without one "/lordalix/endpoints/7/actualize".
				var deviceAccountString = DeviceAccountCode.HasValue ? $"/accounts/{DeviceAccountCode}" : null;
				var requestUrl = $"/lordalix/endpoints/{DeviceCode}{deviceAccountString}/actualize";

				dynamic jsonData = new {
					orgCode = OrgCode
				};

				var apiResult = await RequestAsync<cAgentActualizeResult>(requestUrl, null, enumHttpMethod.post, jsonData);
				// IsValid is not checked here; RequestAsync sets Result only on a success status,
				// so the type test is what filters out failures.
				if (apiResult != null) {
					var actualizeResult = apiResult.Result as cAgentActualizeResult;
					if (actualizeResult != null) output = actualizeResult.Id;
				}
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"ActualizeData");
			} finally {
				cLogManager.LogMethodEnd(CM);
			}
			return output;
		}

		/// <summary>
		/// Returns Unknown unless a valid status arrives.
		/// </summary>
		public async Task<enumAgentActualizeStatus> GetActualizeStatus(System.Guid actualizeId, LORDALIX.FASD.Base.enumFasdInformationClass informationClass) {
			enumAgentActualizeStatus actualizeStatus = 0;
			int actualizeStatusId = 0;
			enumAgentActualizeStatus output = enumAgentActualizeStatus.Unknown;
			try {
				var actualizeType = string.Empty;
				// Any information class other than Computer or User leaves the type empty, which
				// produces "/lordalix//actualize/{id}/status".
				switch(informationClass) {
					case LORDALIX.FASD.Base.enumFasdInformationClass.Computer:
						actualizeType = "endpoints";
						break;
					case LORDALIX.FASD.Base.enumFasdInformationClass.User:
						actualizeType = "accounts";
						break;
				}

				var requestUrl = $"/lordalix/{actualizeType}/actualize/{actualizeId}/status";
				// Deserializing straight into the enum accepts a JSON number.
				var apiResult = await RequestAsync<enumAgentActualizeStatus>(requestUrl);
				if (apiResult != null) {
					if (apiResult.IsValid) {
						// The enum branch is the expected case; the int branch casts a raw number
						// into the enum without checking it against the defined values.
						if (apiResult.Result is enumAgentActualizeStatus) {
							actualizeStatus = (enumAgentActualizeStatus)apiResult.Result;
							output = actualizeStatus;
						} else if (apiResult.Result is int) {
							actualizeStatusId = (int)apiResult.Result;
							output = (enumAgentActualizeStatus)actualizeStatusId;
						}
					}
				}
			} catch(Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"GetActualizeStatus");
			}
			return output;
		}

		/// <summary>
		/// Returns the script with the given code, or null when it is not returned or any exception
		/// occurs.
		/// </summary>
		public async Task<LORDALIX.FASD.Communication.Agent.cAgentGetScriptResult> GetScript(int ScriptId) {
			cAgentGetScriptResult agentScriptResult = null;
			cAgentGetScriptResult output = null;

			try {
				// A ScriptId of 42 gives "/lordalix/scripts/42".
				var requestUrl = $"/lordalix/scripts/" + ScriptId.ToString();

				var apiResult = await RequestAsync<cAgentGetScriptResult>(requestUrl);
				if (apiResult.IsValid && apiResult.Result is cAgentGetScriptResult) agentScriptResult = (cAgentGetScriptResult)apiResult.Result;
				if (agentScriptResult != null) output = agentScriptResult;

				return output;
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"GetScript");
			}
			return null;
		}

		/// <summary>
		/// Lists the scripts of the organization named in the stored configuration, so it returns
		/// null before a successful LogonAsync or when that configuration has no organization code.
		/// </summary>
		public async Task<List<cAgentGetScriptResult>> GetScripts() {
			var CM = System.Reflection.MethodInfo.GetCurrentMethod();
			// Method begin and end are logged only when the default logger is at debug level.
			if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogMethodBegin(CM);

			try {
				if (agentApiConfig?.OrganizationCode == null) return null;

				var organizationId = agentApiConfig.OrganizationCode.Value;
				List<cAgentGetScriptResult> agentScriptResults = null;
				List<cAgentGetScriptResult> output = null;

				var requestUrl = $"/lordalix/scripts";

				var requestParameters = new Dictionary<string, object> { { "orgCode", organizationId } };

				var apiResult = await RequestAsync<List<cAgentGetScriptResult>>(requestUrl, requestParameters);
				if (apiResult != null) {
					if (apiResult.IsValid && apiResult.Result is List<cAgentGetScriptResult>) agentScriptResults = (List<cAgentGetScriptResult>)apiResult.Result;
					if (agentScriptResults != null) output = agentScriptResults;
				} else {
					cLogManager.LogEntry($"No valid script result was returned for OrganisationId {organizationId}", LogLevels.Error);
				}
				return output;
			} catch (Exception E) {
				cLogManager.LogException(E, LogLevels.Error,"GetScripts");
			} finally {
				if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogMethodEnd(CM);
			}
			return null;
		}

		/// <summary>
		/// Sends a one-element run request for one script on one device or device account and
		/// returns the first entry of the answer. It returns null when the answer is invalid, empty
		/// or fails.
		/// </summary>
		public async Task<cAgentRunScriptResult> RunSingleScript(int ScriptCode, int OrgCode, int DeviceCode, int? DeviceAccountCode = null, string Parameter = null) {
			List<cAgentRunScriptResult> scriptResults = null;
			cAgentRunScriptResult output = null;
			try {
				var requestUrl = $"/lordalix/scripts/run";
				// The run endpoint takes a list, so the single script is wrapped in one.
				var jsonData = new List<cAgentApiScriptParameter>
				{
					new cAgentApiScriptParameter(ScriptCode, new cAgentApiScriptParameter.cAgentApiScriptEndPoint(DeviceCode, DeviceAccountCode), Parameter)
				};

				var requestParameters = new Dictionary<string, object> { { "orgCode", OrgCode } };

				var apiResult = await RequestAsync<List<cAgentRunScriptResult>>(requestUrl, requestParameters, enumHttpMethod.post, jsonData);
				if (apiResult.IsValid && apiResult.Result is List<cAgentRunScriptResult> && ((List<cAgentRunScriptResult>)apiResult.Result).Count > 0) scriptResults = (List<cAgentRunScriptResult>)apiResult.Result;
				if (scriptResults != null && scriptResults.Count > 0) output = scriptResults[0];
				return output;
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"RunSingleScript");
			}
			return null;
		}

		/// <summary>
		/// Builds a fresh request from the given parameter. Only its script code and first endpoint
		/// are used, and its parameter is replaced by the Parameter argument. An empty Endpoints
		/// list throws, which is logged and gives null.
		/// </summary>
		public async Task<cAgentRunScriptResult> RunSingleScript(int OrgCode, cAgentApiScriptParameter scriptParameter, string Parameter = null) {
			List<cAgentRunScriptResult> scriptResults = null;
			cAgentRunScriptResult output = null;
			try {
				var requestUrl = $"/lordalix/scripts/run";
				var jsonData = new List<cAgentApiScriptParameter>
				{
					new cAgentApiScriptParameter(scriptParameter.ScriptCode, new cAgentApiScriptParameter.cAgentApiScriptEndPoint(scriptParameter.Endpoints[0].DeviceCode, scriptParameter.Endpoints[0].DeviceAccountCode), Parameter)
				};

				var requestParameters = new Dictionary<string, object> { { "orgCode", OrgCode } };

				var apiResult = await RequestAsync<List<cAgentRunScriptResult>>(requestUrl, requestParameters, enumHttpMethod.post, jsonData);
				if (apiResult.IsValid && apiResult.Result is List<cAgentRunScriptResult> && ((List<cAgentRunScriptResult>)apiResult.Result).Count > 0) scriptResults = (List<cAgentRunScriptResult>)apiResult.Result;
				if (scriptResults != null && scriptResults.Count > 0) output = scriptResults[0];
				return output;
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"RunSingleScript");
			}
			return null;
		}

		/// <summary>
		/// Sends all script parameters in one request and returns the whole result list, or null on
		/// failure.
		/// </summary>
		public async Task<List<cAgentRunScriptResult>> RunScripts(int OrgCode, List<cAgentApiScriptParameter> scriptParameters) {
			List<cAgentRunScriptResult> scriptResults = null;
			List<cAgentRunScriptResult> output = null;
			try {
				var requestUrl = $"/lordalix/scripts/run";

				var requestParameters = new Dictionary<string, object> { { "orgCode", OrgCode } };

				var apiResult = await RequestAsync<List<cAgentRunScriptResult>>(requestUrl, requestParameters, enumHttpMethod.post, scriptParameters);
				if (apiResult.IsValid && apiResult.Result is List<cAgentRunScriptResult>) scriptResults = (List<cAgentRunScriptResult>)apiResult.Result;
				if (scriptResults != null) output = scriptResults;
				return output;
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"RunScripts");
			}
			return null;
		}

		/// <summary>
		/// Lists revisions for an organization, optionally narrowed to a device, an account and a
		/// time window.
		/// </summary>
		public async Task<List<cAgentApiRevision>> GetRevisions(DateTime? From, DateTime? To, int OrgCode, int? DeviceCode = null, int? DeviceAccountCode = null) {
			List<cAgentApiRevision> agentApiRevision = null;
			List<cAgentApiRevision> output = null;
			try {
				var requestUrl = $"/lordalix/revision";

				// Device and account codes are always added; when they are null, RequestAsync
				// leaves them out of the query string.
				var requestParameters = new Dictionary<string, object> {
					{ "orgCode", OrgCode },
					{ "deviceCode", DeviceCode },
					{ "deviceAccountCode", DeviceAccountCode }
				};
				// The "s" pattern gives yyyy-MM-ddTHH:mm:ss, and the appended Z marks it as UTC.
				// The value is not converted, so From and To are expected to be in UTC already.
				if (From != null) requestParameters.Add("from", From.Value.ToString("s") + "Z");
				if (To != null) requestParameters.Add("to", To.Value.ToString("s") + "Z");

				var apiResult = await RequestAsync<List<cAgentApiRevision>>(requestUrl, requestParameters);
				if (apiResult.IsValid && apiResult.Result is List<cAgentApiRevision>) agentApiRevision = (List<cAgentApiRevision>)apiResult.Result;
				if (agentApiRevision != null) output = agentApiRevision;

				return output;
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"GetRevisions");
			}
			return null;
		}

		/// <summary>
		/// Fetches a single revision from its output endpoint, scoped by organization; returns null
		/// on failure.
		/// </summary>
		public async Task<cAgentApiRevision> GetRevision(int RevisionId, int OrganisationId) {
			cAgentApiRevision revision = null;
			cAgentApiRevision output = null;
			try {
				var requestUrl = $"/lordalix/revision/{RevisionId}/output";

				var requestParameters = new Dictionary<string, object> { { "orgCode", OrganisationId } };

				var apiResult = await RequestAsync<cAgentApiRevision>(requestUrl, requestParameters);
				if (apiResult.IsValid && apiResult.Result is cAgentApiRevision) revision = (cAgentApiRevision)apiResult.Result;
				if (revision != null) output = revision;

				return output;
			} catch (Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"GetRevision");
			}
			return null;
		}

		/// <summary>
		/// Returns the status carried in the task result, or Unknown when the call fails or the
		/// result is not a task result.
		/// </summary>
		public async Task<enumAgentTaskStatus> GetTaskStatus(int TaskId) {
			cAgentTaskResult taskResult = null;
			try {
				var requestUrl = $"/lordalix/tasks/{TaskId}/status";

				var apiResult = await RequestAsync<cAgentTaskResult>(requestUrl);
				if (apiResult.IsValid && apiResult.Result is cAgentTaskResult) taskResult = (cAgentTaskResult)apiResult.Result;
				if (taskResult != null) return taskResult.Status;
			} catch(Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"GetTaskStatus");
			}
			return enumAgentTaskStatus.Unknown;
		}
		/// <summary>
		/// Posts to the status endpoint with no body and reports only whether the server answered
		/// with a success status.
		/// </summary>
		public async Task<bool> CancelTask(int TaskId) {
			try {
				var requestUrl = $"/lordalix/tasks/{TaskId}/status/{5}"; //5=Cancel task

				// The type argument only sets how a success body is read; the method uses just
				// IsValid.
				var apiResult = await RequestAsync<cAgentApiResult>(requestUrl, null, enumHttpMethod.post);
				return apiResult.IsValid;
			} catch(Exception E) {
				cLogManager.LogException(E,LogLevels.Error,"CancelTask");
			}
			return false;
		}
	}
}
