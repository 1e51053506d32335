using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RabbitMQ.Client;

namespace RabbitMq
{
    /// <summary>
    /// RabbitMQ Consumer interface
    /// </summary>
    public interface IRabbitMqConsumer
    {
        /// <summary>
        /// Connection factory
        /// </summary>
        ConnectionFactory Factory { get;}
        
        /// <summary>
        /// Connection
        /// </summary>
        IConnection Connetion { get; }
        
        /// <summary>
        /// Set queue or exchange name
        /// </summary>
        /// <param name="queueName">Queue Name</param>
        void WithQueueName(string queueName);
        
        /// <summary>
        /// Create queue
        /// </summary>
        /// <param name="queueName">Queue name</param>
        /// <param name="settingArguments">Arguments</param>
        void ConsumerQueueConfig(string queueName, Dictionary<string, object> settingArguments);

        /// <summary>
        /// Create Exchange with Header config for headers
        /// </summary>
        void ConsumerExchangeConfig(string exchangeName, string exchangeType,string exchangeRoutingKey, Dictionary<string, object> exchangeHeaders);

        /// <summary>
        /// Create Exchange with routingkey config for direct
        /// </summary>
        void ConsumerExchangeConfig(string exchangeName, string exchangeType, string exchangeRoutingKey);

        /// <summary>
        /// Create Exchange with Header config for headers
        /// </summary>
        void ConsumerExchangeConfig(string exchangeName, string exchangeType, Dictionary<string, object> exchangeHeaders);

        /// <summary>
        /// Receive and return message
        /// </summary>
        /// <returns>string</returns>
        Task<string> ReceiveMessage();
        
        /// <summary>
        /// Receive and send message to function
        /// </summary>
        /// <param name="func">function</param>
        /// <typeparam name="T">params</typeparam>
        /// <typeparam name="TH">return</typeparam>
        Task ReceiveMessage<T, TH>(Func<T, TH> func);

        /// <summary>
        /// Receive queue with the number of messages in the queue will be processed first
        /// </summary>
        Task ReceiveMessageChannels(string queueName);

        /// <summary>
        /// Receive queue with the number of messages in the queue will be processed first
        /// </summary>
        /// <typeparam name="T">params</typeparam>
        /// <typeparam name="TH">return</typeparam>
        Task ReceiveMessageChannels<T, TH>(string queueName, Func<T, TH> func);

        /// <summary>
        /// Receive queue with the number of messages in the queue will be processed first and delete queue after x time.
        /// </summary>
        Task ReceiveMessageChannels<T, TH>(string queueName, Func<T, TH> func, bool autoDelete, Dictionary<string, object> args);

        /// <summary>
        /// Receive queue with the number of messages in the queue will be processed first and delete queue when cancellation.
        /// </summary>
        Task ReceiveMessageChannels<T, TH>(string queueName, Func<T, TH> func, TimeSpan timeOut, Dictionary<string, object> args);

        /// <summary>
        /// Close connection
        /// </summary>
        Task Close();
    }
}
