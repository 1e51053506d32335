/*
 * Request bodies for file data work: status updates and syncs, embedding, status and progress
 * queries, upload progress and file extract creation. Each is a property bag with no logic.
 */
using CommonTypes;

namespace RabbitMq.DataModel.Request
{
    public class FileData
    {
        public class UpdateFileDataStatusRequest
        {
            /// <summary>
            /// Nullable members let a message leave the id and status out rather than send zero.
            /// </summary>
            public int? Id { get; set; }
            public short? Status { get; set; }
            public string? Unkey { get; set; }
            public string? Note { get; set; }
        }
        public class SyncFileDataStatusRequest
        {
            public int SyncId { get; set; }
            public int FileId { get; set; }
            public short Status { get; set; }
            public string Unkey { get; set; }
            public string BucketName { get; set; }
        }
        public class RequestEmbedFileRequest
        {
            public int ExtractId { get; set; }
            public int FileId { get; set; }
        }

        public class GetFileStatusRequest
        {
            public int ExtractId { get; set; }
            public int FileId { get; set; }
        }
        public class IncreaseUploadProgressRequest
        {
            /// <summary>
            /// Every id here is optional, so a message may carry any subset of them.
            /// </summary>
            public int? FileId { get; set; }
            public int? FilePath { get; set; }
            public int? ExtractId { get; set; }
            public int? CloneId { get; set; }
        }

        public class CreateFileExtractRequest
        {
            public int ExtractId { get; set; }
            public short ExtractType { get; set; }
            public int FileId { get; set; }
            /// <summary>
            /// Path and ParentId are optional; the other ids are plain ints and read as zero when
            /// missing.
            /// </summary>
            public string? Path { get; set; }
            public int? ParentId { get; set; }
            public int DataId { get; set; }
            public int UserId { get; set; }
        }
        public class FileProgressStatusRequest
        {
            public int ExtractId { get; set; }
            public int FileId { get; set; }
        }
    }
}
