/*
 * Runs the hosted consumer service against the broker and checks, from the console output, that it
 * consumes from the direct exchange and from the demo.channel queue. It swaps Console.Out, so it
 * runs in the Alone collection.
 */
using RabbitMQ.Client;

namespace RabbitMq.Tests
{
    [Collection(nameof(Alone))]
    public class RabbitMqConsumerServiceTests
    {
        [Fact]
        public async Task DemoWritesWhatItsConsumersTake()
        {
            var console = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(console);
            // An empty name gives the consumer a server-named queue, as in the demo host.
            var service = new RabbitMqConsumerService(new RabbitMqConsumer(""));
            try
            {
                await service.StartAsync(CancellationToken.None);
                // ExecuteAsync runs on its own task: wait until it has bound the consumers
                await service.ExecuteTask;
                var id = Guid.NewGuid().ToString();
                Assert.True(await Broker.SendThrough("extestdirect", ExchangeType.Direct, "global", id));
                // demo.channel has two consumers in turn, and only the one without a function writes
                var channelProducer = new RabitMQProducer("demo.channel");
                Assert.True(await channelProducer.SendMessage(id + "-1"));
                Assert.True(await channelProducer.SendMessage(id + "-2"));

                // The consumer writes queue name, colon and body, and the body arrives
                // JSON-serialised, so the id appears in quotes.
                await Broker.Until(() => console.ToString().Contains($"globalex-4: \"{id}\""));
                await Broker.Until(() => console.ToString().Contains($"demo.channel: \"{id}-"));
            }
            finally
            {
                // The console is restored before stopping, even when a wait fails.
                Console.SetOut(standardOutput);
                await service.StopAsync(CancellationToken.None);
                service.Dispose();
            }
        }
    }
}
