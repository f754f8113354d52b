using LORDALIX.HTTP;
using System.Linq;
using System.Runtime.CompilerServices;

namespace LORDALIX.MsGraph
{
    /// <summary>
    /// Azure token request info for username / password authentication
    /// </summary>
    public class cMsGraphLogonInfo : cOAuthLogonInfo
    {
        public cMsGraphLogonInfo()
        {
            // The ".default" scope requests the Graph permissions already granted to the app
            // registration.
            Scope = "https://graph.microsoft.com/.default";
        }
    }
    /// <summary>
    /// MS GRAPH base info. cannot use base class or static class as result, must derive from this
    /// </summary>
    public class cMsGraphResultBase
    {
        /// <summary>
        /// ID of the result (if exists, not all results have an id property defined)
        /// </summary>
        public string ID { get; private set; } = null;
        /// <summary>
        /// OData id of the result, falls back to the directory object url built from the ID
        /// </summary>
        public string ODataId { get; private set; } = null;

        /// <summary>
        /// Value of the id's name, request-specific
        /// </summary>
        public string DisplayName { get; private set; } = null;                           // best label value (if not null)
        /// <summary>
        /// Optional: Context of the value
        /// </summary>
        public string Context { get; private set; } = null;                               // @OData.Context

        /// <summary>
        /// The result object
        /// </summary>
        public dynamic Result { get; private set; } = null;                               // raw result dynamic created from JSON

        /// <summary>
        /// Inits result from a given dynamic JSON value
        /// </summary>
        /// <param name="Result">The result</param>
        /// <param name="namePropery">Optional: Property name of the result object that represents it's name (e.g. userPrincipalName)</param>
        public cMsGraphResultBase(dynamic Result, string namePropery = null)
        {
            this.Result = Result;
            // A missing id or a non-JSON result throws and is ignored, so ID stays null.
            try { ID = Result.id; } catch { }
            try
            {
                // "displayName" is the default label; the "name" fallback below is tried only when
                // the chosen property is absent.
                if (namePropery == null)
                    namePropery = "displayName";
                // TryGetValue assumes a JObject; any other dynamic throws here and is swallowed,
                // leaving DisplayName null.
                if (Result.TryGetValue(namePropery, out Newtonsoft.Json.Linq.JToken dValue))
                {
                    var dType = dValue.GetType().ToString();

                    // Only a scalar JValue sets DisplayName; an object or array under the name
                    // property leaves it null.
                    if (dValue as Newtonsoft.Json.Linq.JValue is var name && name != null)
                        DisplayName = name.Value?.ToString();
                }
                else if (Result.TryGetValue("name", out Newtonsoft.Json.Linq.JToken qValue))
                    DisplayName = Result.name;

            }
            catch { } // some objects don't have a name property or proper values
            // Context stays null when the result has no @odata.context value.
            try { Context = Result["@odata.context"]; } catch { }
            ODataId = GetStringFromDynamic(Result, "@odata.id");
            // Without an @odata.id, the address is built from ID; if ID is also null, it ends at
            // "directoryObjects/".
            if (string.IsNullOrEmpty(ODataId)) ODataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + ID;
        }
        /// <summary>
        /// Inits result from an existing result
        /// </summary>
        /// <param name="Result">The result</param>
        public cMsGraphResultBase(cMsGraphResultBase Result)
        {
            // A null source leaves every property null, matching a result with no fields.
            if (Result == null) return;
            this.Result = Result.Result;
            ID = Result.ID;
            ODataId = Result.ODataId;
            DisplayName = Result.DisplayName;
            Context = Result.Context;
        }
        /// <summary>
        /// Retrieves string result value from dynamic if exists
        /// </summary>
        /// <param name="O">Source object</param>
        /// <param name="ProperyName">Name of the property</param>
        /// <returns>Result value if property exists, otherway null</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetStringFromDynamic(dynamic O, string ProperyName)
        {
            // Any failure, such as a non-indexable object or a value that cannot be cast to
            // string, returns null instead of throwing.
            try { return (string)O[ProperyName]; } catch { } return null;
        }
    }
}
