/*
 * Request bodies for notifying about an extract and for creating a stream whose lifetime defaults
 * to 3600000 ms, one hour.
 */
using Newtonsoft.Json;

namespace RabbitMq.DataModel.Request
{
    public class Atlantis
    {
        public class SendNotiMsgExtractRequest
        {
            public int ExtractId { get; set; }
        }
        public class CreateNewStreamRequest
        {
            [JsonProperty("stream")]
            public string StreamName { get; set; }
            public long TtlMilliseconds { get; set; } = 3600000;
        }
    }
}
