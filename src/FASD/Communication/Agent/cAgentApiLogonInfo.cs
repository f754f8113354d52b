/*
 * JSON shapes for talking to the agent API: a result wrapper, the logon token, online status,
 * status replies for connection, actualize and task calls, the request body for running a script,
 * and script, run and revision results. Json.NET maps each property through its JsonProperty name.
 * JsonIgnore members hold client-side state only, such as validity, HTTP status and the token
 * deadline. When a token response is deserialized, the expires_in setter also works out
 * TokenExpireTime. The static Instance is where a logon can be kept.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace LORDALIX.FASD.Communication.Agent
{
    /// <summary>
    /// A caller fills this after an API call. IsValid starts false, and IsValid and StatusCode
    /// never go to or come from JSON. Only Result, which has no attribute, is serialized under its
    /// own name.
    /// </summary>
    public class cAgentApiResult
    {
        [JsonIgnore]
        public bool IsValid { get; set; } = false;

        [JsonIgnore]
        public System.Net.HttpStatusCode StatusCode { get; set; }
        
        public object Result { get; set; }
    }

    public class cAgentApiLogonInfo
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; protected set; }

        /// <summary>
        /// Setting this also moves TokenExpireTime to now plus 70% of the lifetime, so the token
        /// counts as expired early. For expires_in 3600 the deadline is 2520 seconds ahead.
        /// Json.NET calls this setter when it reads a token response.
        /// </summary>
        [JsonProperty("expires_in")]
        public int SecondsTillTokenExpires { 
            internal get
            {
                return secondsTillTokenExpires;
            }
            set
            {
                secondsTillTokenExpires = value;
                TokenExpireTime = DateTime.UtcNow.AddSeconds(value * 0.7);
            }
      }
      private int secondsTillTokenExpires;

        [JsonProperty("token_type")]
        public string TokenType { get; protected set; }

        /// <summary>
        /// Static slot for the current logon. It holds null until something assigns it.
        /// </summary>
        [JsonIgnore]
        public static cAgentApiLogonInfo Instance { get; set; }

        /// <summary>
        /// Starts at DateTime.MinValue, so before any expiry is set the deadline already lies in
        /// the past. The value is in UTC, as the setter uses UtcNow.
        /// </summary>
        [JsonIgnore]
        public DateTime TokenExpireTime { get; private set; } = DateTime.MinValue;
    }

    public class cAgentOnlineStatus
    {
        [JsonProperty("isOnline")]
        public bool IsOnline { get; set; }

        [JsonProperty("lastAction")]
        public DateTime? LastAction { get; set; }
    }

    /// <summary>
    /// Reply body for a direct connection call. Unlike the actualize and task replies below, its
    /// status is a raw int and not an enum.
    /// </summary>
    class cAgentDirectConnectionResult
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }

    class cAgentActualizeResult
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("status")]
        public Base.enumActualizeStatus Status { get; set; }
    }

    class cAgentTaskResult
    {
        [JsonProperty("status")]
        public enumAgentTaskStatus Status { get; set; }
    }

    /// <summary>
    /// Request body for running a script. The JSON names are the API's own, so Parameters is sent
    /// as commandLineParameters.
    /// </summary>
    public class cAgentApiScriptParameter 
    {
        [JsonProperty("scriptCode")]
        public int ScriptCode { get; set; }

        [JsonProperty("endpoints")]
        public List<cAgentApiScriptEndPoint> Endpoints { get; set; }

        [JsonProperty("commandLineParameters")]
        public string Parameters { get; set; }

        /// <summary>
        /// Leaves Endpoints null, for code that sets the properties one by one afterwards.
        /// </summary>
        public cAgentApiScriptParameter()
        {
        }

        /// <summary>
        /// Shortcut for a single target: the one endpoint is wrapped in a list with one item.
        /// </summary>
        public cAgentApiScriptParameter(int scriptCode, cAgentApiScriptEndPoint endPoint, string parameters)
        {
            ScriptCode = scriptCode;
            Endpoints = new List<cAgentApiScriptEndPoint>() { endPoint };
            Parameters = parameters;
        }

        public class cAgentApiScriptEndPoint
        {
            [JsonProperty("deviceCode")]
            public int DeviceCode { get; set; }

            [JsonProperty("deviceAccountCode")]
            public int? DeviceAccountCode { get; set; }

            /// <summary>
            /// This is the only constructor. Under Json.NET's default settings, a null account code
            /// is written as a JSON null.
            /// </summary>
            public cAgentApiScriptEndPoint(int deviceCode, int? deviceAccountCode )
            {
                DeviceCode = deviceCode;
                DeviceAccountCode = deviceAccountCode;
            }
        }
    }

    /// <summary>
    /// Script catalogue entry. The API's "code" goes into Id, and "orgCode" may be null.
    /// </summary>
    public class cAgentGetScriptResult
    {
        [JsonProperty("code")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("type")]
        public enumScriptType Type { get; set; }

        [JsonProperty("orgCode")]
        public int? OrganisationId { get; set; }

        [JsonProperty("createDate")]
        public DateTime CreateDate { get; set; }

        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; set; }

        [JsonProperty("level")]
        public int PersmissionLevel { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("isShared")]
        public bool IsShared { get; set; }
    }

    /// <summary>
    /// Run reply that links script, revision, task and device codes. The account code is null when
    /// the JSON leaves it out or sends null.
    /// </summary>
    public class cAgentRunScriptResult
    {
        [JsonProperty("scriptCode")]
        public int Id { get; set; }

        [JsonProperty("revisionCode")]
        public int RevisionId { get; set; }

        [JsonProperty("taskCode")]
        public int TaskId { get; set; }

        [JsonProperty("deviceCode")]
        public int DeviceId { get; set; }

        [JsonProperty("deviceAccountCode")]
        public int? DeviceAccountId { get; set; }
    }

    /// <summary>
    /// Revision record with its output and measures. Each measure pairs a definition with a value
    /// and a post value.
    /// </summary>
    public class cAgentApiRevision
    {
        [JsonProperty("code")]
        public int Id { get; set; }

        [JsonProperty("account")]
        public string Account{ get; set; }

        [JsonProperty("device")]
        public string device { get; set; }

        [JsonProperty("script")]
        public string ScriptName { get; set; }

        [JsonProperty("createDate")]
        public DateTime CreateDate { get; set; }

        [JsonProperty("status")]
        public enumRevisionStatus Status { get; set; }

        [JsonProperty("output")]
        public string Output { get; set; }

        [JsonProperty("measures")]
        public List<cRevisionMeasure> Measures { get; set; }

        public class cRevisionMeasure
        {
            [JsonProperty("measure")]
            public cRevisionMeasureDefinition Measure { get; set; }

            [JsonProperty("value")]
            public cRevisionMeasureValue Value { get; set; }

            [JsonProperty("postValue")]
            public cRevisionMeasureValue PostValue { get; set; }
        }

        public class cRevisionMeasureDefinition
        {
            [JsonProperty("code")]
            public int MeasureId { get; set; }

            [JsonProperty("name")]
            public string MeasureName { get; set; }
        }

        /// <summary>
        /// Data is untyped, so Json.NET fills it with a primitive or a JToken, depending on the
        /// JSON value.
        /// </summary>
        public class cRevisionMeasureValue
        {
            [JsonProperty("data")]
            public object Data { get; set; }
        }
    }
}
