/*
 * Agent API reply that carries a remote connection status along with the inherited error list.
 */
using Newtonsoft.Json;

namespace LORDALIX.FASD.Communication.Agent {
    public class AgentRemoteConnectionStatusDto : AgentApiResult {
        [JsonProperty( "status" )]
        public AgentRemoteConnectionStatus Status { get; set; }
    }
}
