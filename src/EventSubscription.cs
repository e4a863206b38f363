/*
 * Pairs one connection with one entity it listens to; EventBroker indexes it under both ids, and
 * its JSON names are camelCase.
 */
namespace Pulse.IO
{
    #region Namespaces

    using Newtonsoft.Json;

    #endregion

    public class EventSubscription
    {
        #region Properties

        [JsonProperty("entityId")]
        public string EntityId { get; set; }

        [JsonProperty("connectionId")]
        public string ConnectionId { get; set; }

        #endregion
    }
}
