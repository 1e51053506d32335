/*
 * Response body that returns the MPI creation request's fields unchanged.
 */
namespace RabbitMq.DataModel.Response
{
    public class MPI
    {
        public class CreateMPIResponse : Request.MPI.CreateMPIRequest
        {
        }
    }
}
