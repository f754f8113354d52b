/*
 * Base for agent API replies: each subclass inherits the "errors" array, where each entry pairs a
 * code with a message.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace LORDALIX.FASD.Communication.Agent {

    public abstract class AgentApiResult {
        [JsonProperty( "errors" )]
        public List<AgentErrorDto> Errors { get; set; }
    }

    public class AgentErrorDto {
        [JsonProperty( "code" )]
        public string Code { get; set; }

        [JsonProperty( "message" )]
        public string Message { get; set; }
    }
}
