/*
 * Carries one event between connections; JSON serialization uses the camelCase names connectionId,
 * entityId and data.
 */
namespace Pulse.IO
{
    #region Namespaces

    using Newtonsoft.Json;

    #endregion

    public class Event
    {
        #region Properties

        [JsonProperty("connectionId")]
        public string ConnectionId { get; set; }

        [JsonProperty("entityId")]
        public string EntityId { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        #endregion
    }
}
