/*
 * Runs as a hosted background service that starts a set of RabbitMQ consumers over topic, direct
 * and headers exchanges. The constructor names the injected consumer's queue and builds six more
 * consumers, each with one exchange binding. ExecuteAsync then starts receiving on all of them. It
 * also builds six further consumers on the injected consumer's Factory and Connetion, with queues
 * globalex-0 to globalex-5 and the same six bindings, and adds a channel consumer for
 * demo.channel. Dispose closes the injected consumer and the constructor's six.
 */
using RabbitMQ.Client;
using RabbitMQ.Stream.Client.Reliable;
using CommonTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client.Events;
using Microsoft.Extensions.Logging.Abstractions;

namespace RabbitMq
{
    public class RabbitMqConsumerService : BackgroundService
    {
        private IRabbitMqConsumer _rabbitMqConsumer;
        /// <summary>
        /// Holds the six consumers built in the constructor; Dispose closes each of them.
        /// </summary>
        private List<IRabbitMqConsumer> _rabbitMqConsumers = new List<IRabbitMqConsumer>();
        public RabbitMqConsumerService(IRabbitMqConsumer rabbitMqConsumer)
        {
            // j picks one of six bindings per consumer, so list position matches the case index:
            // consumer 4 is the direct one and consumer 5 the headers one.
            for (var j = 0; j < 6; j++)
            {
                var newRabbitMqConsumer = new RabbitMqConsumer("");
                switch (j)
                {
                    // Under topic rules, where * stands for exactly one word, a key such as
                    // demo.global matches cases 0, 1 and 3 but not case 2, which needs three
                    // words, as in x.global.msg.
                    case 0:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "demo.global");
                        break;
                    case 1:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "demo.*");
                        break;
                    case 2:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "*.global.msg");
                        break;
                    case 3:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "*.global");
                        break;
                    case 4:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extestdirect", ExchangeType.Direct, "global");
                        break;
                    case 5:
                        // With x-match set to any, one matching header is enough; since name is
                        // the only header listed, any and all give the same result here.
                        var headersExchangeArguments = new Dictionary<string, object>();
                        headersExchangeArguments.Add("x-match", "any");
                        headersExchangeArguments.Add("name", "global");

                        newRabbitMqConsumer.ConsumerExchangeConfig("extestheader", ExchangeType.Headers, headersExchangeArguments);
                        break;
                }
                _rabbitMqConsumers.Add(newRabbitMqConsumer);
            }

            // Setting the queue name here puts it in place before ExecuteAsync starts receiving on
            // this consumer.
            rabbitMqConsumer.WithQueueName("demo");
            _rabbitMqConsumer = rabbitMqConsumer;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The handler hands each message back unchanged.
            Func<string, string> func = (string message) =>
            {
                return message;
            };
            _rabbitMqConsumer.ReceiveMessage<string, string>(func);

            _rabbitMqConsumer.ReceiveMessageChannels("demo.channel");

            _rabbitMqConsumers.ForEach(consumer =>
            {
                consumer.ReceiveMessage();
            });


            for (var j = 0; j < 6; j++)
            {
                // Each of these consumers shares the injected consumer's Factory and Connetion and
                // gets its own queue, globalex-0 to globalex-5, with the same binding as the
                // matching constructor case.
                RabbitMqConsumer newRabbitMqConsumer = new RabbitMqConsumer(_rabbitMqConsumer.Factory, _rabbitMqConsumer.Connetion);
                newRabbitMqConsumer.WithQueueName($"globalex-{j}");
                switch (j)
                {
                    case 0:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "demo.global");
                        break;
                    case 1:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "demo.*");
                        break;
                    case 2:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "*.global.msg");
                        break;
                    case 3:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extesttopic-1", ExchangeType.Topic, "*.global");
                        break;
                    case 4:
                        newRabbitMqConsumer.ConsumerExchangeConfig("extestdirect", ExchangeType.Direct, "global");
                        break;
                    case 5:
                        var headersExchangeArguments = new Dictionary<string, object>();
                        headersExchangeArguments.Add("x-match", "any");
                        headersExchangeArguments.Add("name", "global");

                        newRabbitMqConsumer.ConsumerExchangeConfig("extestheader", ExchangeType.Headers, headersExchangeArguments);
                        break;
                }
                newRabbitMqConsumer.ReceiveMessage();
            }

            // This consumer also shares the injected consumer's Factory and Connetion, and listens
            // on demo.channel through a handler that returns each message as is.
            RabbitMqConsumer channelRabbitMqConsumer = new RabbitMqConsumer(_rabbitMqConsumer.Factory, _rabbitMqConsumer.Connetion);
            Func<string, string> channelFunc = (string message) =>
            {
                return message;
            };
            channelRabbitMqConsumer.ReceiveMessageChannels<string, string>("demo.channel", channelFunc);
            // Returns a completed task at once, so ExecuteAsync does not wait on stoppingToken.
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // Closes the injected consumer first, then each consumer in _rabbitMqConsumers in list
            // order, and only then lets the base class dispose.
            _rabbitMqConsumer.Close();
            _rabbitMqConsumers.ForEach(consumer =>
            {
                consumer.Close();
            });
            base.Dispose();
        }
    }
}
