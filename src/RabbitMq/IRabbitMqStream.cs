/*
 * Declares consuming typed messages from a named stream with an optional timeout, and closing all
 * streams or one.
 */
using System;
using System.Threading.Tasks;

namespace RabbitMq
{
    public interface IRabbitMqStream
    {
        Task ReceiveStreamMessages<T, TH>(string streamName, Func<T, string, TH> func, TimeSpan? timeout = null);
        
        Task Close();
        Task Close(string streamName);
    }
}
