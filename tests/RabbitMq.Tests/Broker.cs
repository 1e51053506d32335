/*
 * Helpers shared by the broker tests. One static connection reads queues directly, names are made
 * unique per test, and Until polls a condition because deliveries arrive asynchronously.
 */
using CommonTypes;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text;

namespace RabbitMq.Tests
{
    /// <summary>
    /// Reads the test broker directly with RabbitMQ.Client, and sends through the producer
    /// </summary>
    internal static class Broker
    {
        /// <summary>
        /// Built from host, port and credentials only; AMQPUrlRabbitMq is not read here.
        /// </summary>
        private static readonly IConnection connection = new ConnectionFactory()
        {
            HostName = Settings.HostNameRabbitMq,
            Port = Settings.PortRabbitMq ?? 5672,
            UserName = Settings.UserNameRabbitMq,
            Password = Settings.PasswordRabbitMq,
        }.CreateConnection();

        public static string NewName()
        {
            // The Guid suffix keeps the queues, exchanges and streams of concurrent tests apart.
            return "test-" + Guid.NewGuid();
        }

        public static IModel OpenChannel()
        {
            return connection.CreateModel();
        }

        /// <summary>
        /// autoAck true removes the message it returns; null means the queue was empty at that
        /// moment.
        /// </summary>
        public static string Get(string queueName)
        {
            using var channel = connection.CreateModel();
            var result = channel.BasicGet(queueName, autoAck: true);
            return result == null ? null : Encoding.UTF8.GetString(result.Body.ToArray());
        }

        /// <summary>
        /// Polls Get until a message comes, so a missing message fails the Until assertion after
        /// its timeout instead of returning null.
        /// </summary>
        public static async Task<string> Next(string queueName)
        {
            string body = null;
            await Until(() => (body = Get(queueName)) != null);
            return body;
        }

        /// <summary>
        /// A passive declare fails when the queue is missing, and the broker then closes that
        /// channel, which is why each check uses a fresh one.
        /// </summary>
        public static bool QueueExists(string queueName)
        {
            using var channel = connection.CreateModel();
            try
            {
                channel.QueueDeclarePassive(queueName);
                return true;
            }
            catch (OperationInterruptedException)
            {
                return false;
            }
        }

        /// <summary>
        /// The key's headers on a headers exchange (which ignores routing keys), else none
        /// </summary>
        public static Dictionary<string, object> Headers(string exchangeType, string key)
        {
            return exchangeType == ExchangeType.Headers ? new() { ["x-match"] = "any", ["name"] = key } : null;
        }

        public static Task<bool> SendThrough(string exchangeName, string exchangeType, string key, string message)
        {
            var producer = new RabitMQProducer();
            producer.ExchangeConfig(exchangeName, exchangeType, key, Headers(exchangeType, key));
            return producer.SendMessage(message);
        }

        /// <summary>
        /// Returns a handler that records each message in arrival order; the queue is concurrent
        /// because the consumer calls it from another thread than the test.
        /// </summary>
        public static Func<string, string> Collect(ConcurrentQueue<string> received)
        {
            return message =>
            {
                received.Enqueue(message);
                return message;
            };
        }

        /// <summary>
        /// Counts the established TCP connections of the whole machine to the broker port, so the
        /// number only means something while no other test runs (see Alone).
        /// </summary>
        public static int OpenConnections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == (Settings.PortRabbitMq ?? 5672) && c.State == TcpState.Established);
        }

        /// <summary>
        /// Checks the condition, then again every 100 ms; with the default of 10 seconds, the
        /// assertion fails on the 101st check, when i reaches 100.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 10)
        {
            for (var i = 0; !condition(); i++)
            {
                Assert.True(i < seconds * 10, "the condition did not hold in time");
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// Tests that swap the console or count connections run alone, after the others
    /// </summary>
    [CollectionDefinition(nameof(Alone), DisableParallelization = true)]
    public class Alone
    {
    }
}
