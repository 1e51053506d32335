/*
 * Response bodies that reuse the request shapes, so a reply carries exactly its request's fields.
 */
using Newtonsoft.Json;

namespace RabbitMq.DataModel.Response
{
    public class Atlantis
    {
        public class SendNotiMsgExtractResponse : Request.Atlantis.SendNotiMsgExtractRequest
        {
        }
        public class CreateNewStreamResponse : Request.Atlantis.CreateNewStreamRequest
        {
        }
    }
}
