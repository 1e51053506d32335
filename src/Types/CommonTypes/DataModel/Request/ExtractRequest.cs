/*
 * Plain request bodies for extract work: file status checks and updates, extract data creation,
 * queue creation and folder-path nodes.
 */
namespace RabbitMq.DataModel.Request
{
    public class Extract
    {
        public class RequestSyncFileStatusRequest
        {
            public int ExtractId { get; set; }
            public int FileId { get; set; }
        }
        public class UpdateFileStatusRequest
        {
            public int ExtractId { get; set; }
            public int FileId { get; set; }
            /// <summary>
            /// Nullable, so a message that leaves the status out still deserializes instead of
            /// reading as zero.
            /// </summary>
            public short? Status { get; set; }
        }
        public class UpdateRefFileStatusRequest
        {
            /// <summary>
            /// Both ids and the status are optional in this request.
            /// </summary>
            public int? RefFileId { get; set; }
            public short? RefType { get; set; }
            public short? Status { get; set; }
        }
        public class CreateExtractDataRequest
        {
            public int ExtractId { get; set; }
            public string FileData { get; set; }
            public int UserId { get; set; }
            public string? UniqueId { get; set; }
        }
        public class CreateNewQueueRequest
        {
            public string QueueName { get; set; }
            public string QueueType { get; set; }
            /// <summary>
            /// Defaults to 1800000 ms, thirty minutes, when the sender gives no value.
            /// </summary>
            public long TtlMilliseconds { get; set; } = 1800000;
        }
        public class CreateExtractDataNodeWithPathFolderRequest
        {
            public int ExtractId { get; set; }
            public string Path { get; set; }
            public int UserId { get; set; }
            public short? ExtractType { get; set; }
            public int? DataId { get; set; }
        }
    }
}
