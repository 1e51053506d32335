/*
 * Defines data-transfer types for RabbitMq messages. FileData nests the requests for file status,
 * upload progress and extracts, and MPI nests the request for creating a master ID. Separate
 * classes carry the organisation workflow tracing events. The types hold only settable properties
 * and a few default values, with no behaviour of their own.
 */
using System.Collections.Generic;
using CommonTypes;

namespace RabbitMq.DataModel.Request
{
    /// <summary>
    /// Serves only as a container, so the nested types are referred to as
    /// FileData.FileProgressStatusRequest and so on.
    /// </summary>
    public class FileData
    {
        public FileData()
        {
        }

        /// <summary>
        /// Every property is nullable or a reference type, so a message may leave any of them
        /// unset; Status is a short here while the other status requests use int.
        /// </summary>
        public class FileProgressStatusRequest
        {
            public short? Status { get; set; }
            public int? FileId { get; set; }
            public string FileType { get; set; }
            public int? UserId { get; set; }
            public string Message { get; set; }
        }

        public class UpdateFileDataStatusRequest
        {
            public int FileId { get; set; }
            
            public int Status { get; set; }
            
            /// <summary>
            /// Loại trừ nếu trùng với trạng thái này cũng return true
            /// </summary>
            public int ExcludeStatus { get; set; }
        }

        /// <summary>
        /// Has the same three members as UpdateFileDataStatusRequest, so the two carry identical
        /// data and differ only in type name.
        /// </summary>
        public class SyncFileDataStatusRequest
        {
            public int FileId { get; set; }
            
            public int Status { get; set; }
            
            /// <summary>
            /// Loại trừ nếu trùng với trạng thái này cũng return true
            /// </summary>
            public int ExcludeStatus { get; set; }
        }
        
        public class RequestEmbedFileRequest
        {
            public int FileId { get; set; }
            public int? UserId { get; set; }
        }
        
        public class GetFileStatusRequest
        {
            public int FileId { get; set; }
            public int? UserId { get; set; }
            public short SourceType { get; set; }
        }
        
        public class IncreaseUploadProgressRequest
        {
            public int UploadId { get; set; }
            public int IncreaseCount { get; set; }
            public string ErrorKey { get; set; }
        }

        public class CreateFileExtractRequest
        {
            public List<int> FileIds { get; set; }
            public int ExtractId { get; set; }
            public int UserId { get; set; }
            public string UniqueId { get; set; }
            public string QueueName { get; set; }
            /// <summary>
            /// Defaults to 1,800,000 milliseconds, which is 30 minutes, when the sender does not
            /// set it.
            /// </summary>
            public long TtlMilliseconds { get; set; } = 1800_000;
        }
    }

    /// <summary>
    /// Like FileData, serves only as a container for the nested request types.
    /// </summary>
    public class MPI
    {
        public MPI()
        {
        }
        
        public class CreateMPIRequest
        {
            public IdMappingSourceSystem? SourceSystem { get; set; }
            public string SourceId { get; set; }
            public MasterIdAccessType? AccessType { get; set; }
            public int? UserId { get; set; }
            
            public IDUserInfoInput UserInfo { get; set; }
        }

        public class IDUserInfoInput
        {
            public string FullName { get; set; }
            public string NationalId { get; set; }
            public long? DOB { get; set; }
            public string Address { get; set; }
            public Gender? Gender { get; set; }
            public string Phone { get; set; }
        }
    }

    /// <summary>
    /// OrgTracingEvent
    /// </summary>
    public class OrgWorkflowTracingEvent
    {
        /// <summary>
        /// Defaults to WorkflowUpdate, while StartOrgWorkflowTracingEvent defaults to WorkflowInit,
        /// so the two message shapes carry different type tags unless a sender overrides them.
        /// </summary>
        public TracingMessageType MessageType { get; set; } = TracingMessageType.WorkflowUpdate;
        public int OrgId { get; set; }
        public AuditWorkflowStep Step { get; set; }
        public string Name { get; set; }
        public AuditWorkflowStatus Status { get; set; }
        public string Message { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public long StartedAt { get; set; }
    }

    public class StartOrgWorkflowTracingEvent
    {
        public TracingMessageType MessageType { get; set; } = TracingMessageType.WorkflowInit;
        /// <summary>
        /// A batch of step events sent together with the start message, each carrying its own OrgId
        /// and StartedAt.
        /// </summary>
        public IEnumerable<OrgWorkflowTracingEvent> Events { get; set; }
        public int OrgId { get; set; }
        public long StartedAt { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public long TimeoutMs { get; set; }
    }
}
