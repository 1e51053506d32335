/*
 * Response bodies for file data work. Most reuse a request shape unchanged; CloudIngestStatus
 * pairs a clone id with a status, and the two clone progress classes carry counts and a
 * percentage, the second adding a node id and a typed status that CopyFrom fills in.
 */
using CommonTypes;

namespace RabbitMq.DataModel.Response
{
    public class CloudIngestStatus
    {
        public int CloneId { get; set; }
        public short Status { get; set; }
    }
    public class FileData
    {
        public class UpdateFileDataStatusResponse : Request.FileData.UpdateFileDataStatusRequest 
        {
        }
        public class SyncFileDataStatusResponse : Request.FileData.SyncFileDataStatusRequest
        {
        }
        public class RequestEmbedFileResponse : Request.FileData.RequestEmbedFileRequest
        {
        }

        public class GetFileStatusResponseResponse : Request.FileData.GetFileStatusRequest
        {
        }
        public class IncreaseUploadProgressResponse : Request.FileData.IncreaseUploadProgressRequest
        {
        }
        
        public class CreateFileExtractResponse : Request.FileData.CreateFileExtractRequest
        {
        }
        public class FileProgressStatusResponse : Request.FileData.FileProgressStatusRequest
        {
        }
        public class CloneProgressStatusInfrastructureResponse
        {
            public int RequestId { get; set; }
            public decimal Percent { get; set; }
            public int TotalRecord { get; set; }
            public int TotalRecordProcessed { get; set; }
            public int TotalRecordSuccess { get; set; }
            public int TotalRecordFailed { get; set; }
            public short Status { get; set; }
        }
        /// <summary>
        /// Holds the same progress counts as the class above, plus NodeId and a typed CloneStatus.
        /// </summary>
        public class ClonseProgressStatusResponse
        {
            public long NodeId { get; set; }
            public int RequestId { get; set; }
            public decimal Percent { get; set; }
            public int TotalRecord { get; set; }
            public int TotalRecordProcessed { get; set; }
            public int TotalRecordSuccess { get; set; }
            public int TotalRecordFailed { get; set; }
            public short Status { get; set; }
            public CloneStatus CloneStatus { get; set; }
            /// <summary>
            /// Copies every field from the infrastructure reply and adds the caller's node id, e.g.
            /// a reply for request 7 with Status 2 gives RequestId 7, Status 2 and CloneStatus cast
            /// from 2.
            /// </summary>
            public void CopyFrom(CloneProgressStatusInfrastructureResponse model, long nodeId)
            {
                NodeId = nodeId;
                RequestId = model.RequestId;
                Percent = model.Percent;
                TotalRecord = model.TotalRecord;
                TotalRecordProcessed = model.TotalRecordProcessed;
                TotalRecordSuccess = model.TotalRecordSuccess;
                TotalRecordFailed = model.TotalRecordFailed;
                Status = model.Status;
                // A cast from short to an enum never throws, so a status number with no named
                // CloneStatus member is kept as an unnamed value.
                CloneStatus = (CloneStatus)model.Status;
            }
        }
    }
}
