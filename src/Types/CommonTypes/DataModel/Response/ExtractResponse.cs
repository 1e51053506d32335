/*
 * Response bodies derived from the matching request classes, so each reply carries the request's
 * fields; Request. is qualified because the same class names exist here.
 */
namespace RabbitMq.DataModel.Response
{
    public class Extract
    {
        public class RequestSyncFileStatusResponse : Request.Extract.RequestSyncFileStatusRequest
        {
        }
        public class UpdateFileStatusResponse : Request.Extract.UpdateFileStatusRequest
        {
        }
        public class UpdateRefFileStatusResponse : Request.Extract.UpdateRefFileStatusRequest
        {
        }
        public class CreateExtractDataResponse : Request.Extract.CreateExtractDataRequest
        {
        }
        public class CreateNewQueueResponse : Request.Extract.CreateNewQueueRequest
        {
            /// <summary>
            /// The one field a reply adds; it is nullable, so it may be absent.
            /// </summary>
            public long? ExpiredTime { get; set; }
        }
        public class CreateExtractDataNodeWithPathFolderResponse : Request.Extract.CreateExtractDataNodeWithPathFolderRequest
        {
        }
    }
}
