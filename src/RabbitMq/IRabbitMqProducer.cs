using System.Collections.Generic;
using System.Threading.Tasks;

namespace RabbitMq
{
    /// <summary>
    /// RabbitMQ Producer interface
    /// </summary>
    public interface IRabbitMqProducer
    {
        /// <summary>
        /// Send message to queue
        /// </summary>
        Task<bool> SendMessage<T>(T message) where T : class;

        /// <summary>
        /// Send message to queue and set message autodelete after timeout or not delete after send
        /// </summary>
        Task<bool> SendMessage<T>(T message, bool autoDelete, Dictionary<string, object> arguments) where T : class;

        /// <summary>
        /// Returns void, so callers get no delivery result, unlike SendMessage's Task&lt;bool&gt;.
        /// </summary>
        void GetMessage<T>(T message) where T : class;
    }
}
