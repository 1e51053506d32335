/*
 * Request body for creating an MPI item, carrying the user, file, sender, recipients, subject,
 * send date, copy lists and an optional template folder.
 */
using CommonTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RabbitMq.DataModel.Request
{
    public class MPI
    {
        public class CreateMPIRequest
        {
            public int UserId { get; set; }
            public string? FilePath { get; set; }
            public int FileType { get; set; }
            /// <summary>
            /// Recipients is read and written through JsonConverterInt, and only by
            /// Newtonsoft.Json; other serializers ignore this attribute.
            /// </summary>
            [JsonConverter(typeof(JsonConverterInt))]
            public ICollection<int> Recipients { get; set; }
            public string Subject { get; set; }
            public string Sender { get; set; }
            public DateTime? SendDate { get; set; }
            public int? MailType { get; set; }
            public string? Message { get; set; }
            public string? CCRecipients { get; set; }
            public string? BCCRecipients { get; set; }
            public short? CCHeaderTag { get; set; }
            public short? BCCHeaderTag { get; set; }
            public string? TemplateFolderPath { get; set; }
            public User2MPI _User2MPI { get; set; }
        }
    }
}
