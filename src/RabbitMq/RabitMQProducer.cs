/*
 * Publishes objects as JSON to RabbitMQ, either straight to a queue through the default exchange
 * or to an exchange set up with ExchangeConfig. The queue name, declare arguments and exchange
 * settings live in fields, so a caller builds the object, may call ExchangeConfig and
 * SetExchangeBiding, then sends. Every send opens its own connection and channel from either the
 * AMQP URL or the host settings, declares the queue or exchange, publishes one message and closes
 * both. The send methods report failure as false, while GetMessage and SetExchangeBiding let
 * exceptions reach the caller.
 */
using CommonTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RabbitMQ.Client;
using System.Text;

namespace RabbitMq
{
    public class RabitMQProducer : IRabbitMqProducer
    {
        /// <summary>
        /// A non-empty URL takes precedence over the host, port and credential fields in every
        /// connection this class makes.
        /// </summary>
        private string amqpUrl = Settings.AMQPUrlRabbitMq;
        private string hostName = Settings.HostNameRabbitMq;
        /// <summary>
        /// Falls back to 5672, the standard AMQP port, when no port is configured.
        /// </summary>
        private int? port = Settings.PortRabbitMq ?? 5672;
        private string userName = Settings.UserNameRabbitMq;
        private string password = Settings.PasswordRabbitMq;
        /// <summary>
        /// Null with the parameterless constructor; the other constructors set it lowercased.
        /// </summary>
        private string queueName;
        private string exchangeName = string.Empty;
        private string exchangeType = string.Empty;
        private string exchangeRoutingKey = string.Empty;
        private Dictionary<string, object> exchangeHeaders = new();
        /// <summary>
        /// Declare arguments from the constructor; SetDeclare uses them when a send passes none,
        /// and GetMessage and SetExchangeBiding always use them.
        /// </summary>
        private Dictionary<string, object> arguments;
        public RabitMQProducer()
        {
        }
        public RabitMQProducer(string queueName)
        {
            // Lowercased, so names that differ only in case map to the same queue.
            this.queueName = queueName.ToLower();
        }
        public RabitMQProducer(string queueName, Dictionary<string, object> settingArguments)
        {
            this.queueName = queueName.ToLower();
            arguments = settingArguments;
        }
        /// <summary>
        /// Sets all three exchange settings; a null routing key becomes empty and null headers
        /// become an empty dictionary, so no headers are sent.
        /// </summary>
        public void ExchangeConfig(string exchangeName, string exchangeType, string exchangeRoutingKey, Dictionary<string,object> exchangeHeaders)
        {
            this.exchangeName = exchangeName;
            this.exchangeType = exchangeType;
            this.exchangeRoutingKey = exchangeRoutingKey ?? string.Empty;
            this.exchangeHeaders = exchangeHeaders ?? new();
        }
        /// <summary>
        /// Leaves exchangeHeaders as they were.
        /// </summary>
        public void ExchangeConfig(string exchangeName, string exchangeType, string exchangeRoutingKey)
        {
            this.exchangeName = exchangeName;
            this.exchangeType = exchangeType;
            this.exchangeRoutingKey = exchangeRoutingKey ?? string.Empty;
        }
        /// <summary>
        /// Leaves exchangeRoutingKey as it was.
        /// </summary>
        public void ExchangeConfig(string exchangeName, string exchangeType,Dictionary<string, object> exchangeHeaders)
        {
            this.exchangeName = exchangeName;
            this.exchangeType = exchangeType;
            this.exchangeHeaders = exchangeHeaders ?? new();
        }
        /// <summary>
        /// Contains no await, so it runs synchronously on the caller's thread and returns an
        /// already completed task.
        /// </summary>
        public async Task<bool> SendMessage<T>(T message) where T : class
        {
            try
            {
                ConnectionFactory factory;
                if (!string.IsNullOrEmpty(amqpUrl))
                {
                    factory = new ConnectionFactory() { Uri = new(amqpUrl) };
                }
                else
                {
                    factory = new ConnectionFactory()
                    {
                        HostName = hostName,
                        Port = port ?? 5672,
                        UserName = userName,
                        Password = password,
                    };
                }
                // A new connection per message; the using declarations dispose it even when
                // publishing throws.
                using var connection = factory.CreateConnection();
                using (var channel = connection.CreateModel())
                {
                    // Declaring before each publish means a queue or exchange that already exists
                    // with other settings is refused by the broker; the exception is caught and
                    // the method returns false.
                    SetDeclare(channel);
                    // Property names go out in camelCase, e.g. ExtractId becomes extractId.
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        Formatting = Formatting.Indented
                    };
                    var strMessage = JsonConvert.SerializeObject(message, settings);
                    var body = Encoding.UTF8.GetBytes(strMessage);

                    IBasicProperties properties = null;
                    // Headers are attached only when some are set; otherwise the message carries
                    // no properties.
                    if (exchangeHeaders != null && exchangeHeaders.Count > 0)
                    {
                        properties = channel.CreateBasicProperties();
                        properties.Headers = exchangeHeaders;
                    }
                    // With no exchange the default exchange routes by queue name, e.g. an empty
                    // exchangeName and queueName orders deliver to the queue orders; with an
                    // exchange the configured routing key is used, or an empty key when none is
                    // set.
                    channel.BasicPublish(exchange: exchangeName ?? string.Empty,
                        routingKey: string.IsNullOrEmpty(exchangeName) ? queueName : 
                        (!string.IsNullOrEmpty(exchangeRoutingKey) ? exchangeRoutingKey : string.Empty),
                        basicProperties:properties,
                        body: body);
                    channel.Close();
                    connection.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// A call with only the message binds to the overload above, because C# prefers the
        /// candidate without omitted optional parameters, so this one runs only when autoDelete or
        /// arguments is passed.
        /// </summary>
        public async Task<bool> SendMessage<T>(T message, bool autoDelete = false, Dictionary<string, object> arguments = null) where T : class
        {
            try
            {
                ConnectionFactory factory;
                if (!string.IsNullOrEmpty(amqpUrl))
                {
                    factory = new ConnectionFactory() { Uri = new(amqpUrl) };
                }
                else
                {
                    factory = new ConnectionFactory()
                    {
                        HostName = hostName,
                        Port = port ?? 5672,
                        UserName = userName,
                        Password = password,
                    };
                }
                using var connection = factory.CreateConnection();
                using (var channel = connection.CreateModel())
                {
                    // Passed arguments override the constructor's; autoDelete applies to whichever
                    // of exchange or queue SetDeclare declares.
                    SetDeclare(channel, autoDelete, arguments);
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        Formatting = Formatting.Indented
                    };
                    var strMessage = JsonConvert.SerializeObject(message, settings);
                    var body = Encoding.UTF8.GetBytes(strMessage);
                    IBasicProperties properties = null;
                    if (exchangeHeaders != null && exchangeHeaders.Count > 0)
                    {
                        properties = channel.CreateBasicProperties();
                        properties.Headers = exchangeHeaders;
                    }
                    channel.BasicPublish(exchange: exchangeName ?? string.Empty,
                        routingKey: string.IsNullOrEmpty(exchangeName) ? queueName :
                        (!string.IsNullOrEmpty(exchangeRoutingKey) ? exchangeRoutingKey : string.Empty),
                        basicProperties: properties,
                        body: body);
                    channel.Close();
                    connection.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Publishes rather than reads: it declares the durable queue with the constructor
        /// arguments and sends to it through the default exchange, ignoring any exchange settings.
        /// </summary>
        public void GetMessage<T>(T message) where T : class
        {
            //get connection
            ConnectionFactory factory;
            if (!string.IsNullOrEmpty(amqpUrl))
            {
                factory = new ConnectionFactory() { Uri = new(amqpUrl) };
            }
            else
            {
                factory = new ConnectionFactory()
                {
                    HostName = hostName,
                    Port = port ?? 5672,
                    UserName = userName,
                    Password = password,
                };
            }
            // Exceptions are not caught in this method and reach the caller.
            using var connection = factory.CreateConnection();
            using (var channel = connection.CreateModel())
            {
                channel.QueueDeclare(queue: queueName,
                          durable: true,
                          exclusive: false,
                          autoDelete: false,
                          arguments: arguments
                          );

                // Default serializer settings, so property names keep their C# casing and the JSON
                // is unindented, unlike the SendMessage output.
                string strMessage = JsonConvert.SerializeObject(message);
                byte[] body = Encoding.UTF8.GetBytes(strMessage);

                // publish message to queue
                channel.BasicPublish(exchange: string.Empty,
                                     routingKey: queueName,
                                     basicProperties: null,
                                     body: body);
            }

            return;
        }
        /// <summary>
        /// Returns the same channel it was given.
        /// </summary>
        private IModel SetDeclare(IModel channel, bool autoDelete = false, Dictionary<string, object> args = null)
        {
            try
            {
                // Explicit args win; constructor arguments are the fallback.
                if (args == null && arguments != null)
                {
                    args = arguments;
                }
                // An exchange is declared only for a non-empty name and a type listed by
                // ExchangeType.All(); otherwise the queue is declared instead. Declaring the
                // exchange creates or binds no queue; SetExchangeBiding does that.
                if (!string.IsNullOrEmpty(exchangeName) && !string.IsNullOrEmpty(exchangeType) && ExchangeType.All().Contains(exchangeType))
                {
                    channel.ExchangeDeclare(exchange: exchangeName,
                        type: exchangeType,
                        durable: true,
                        autoDelete: autoDelete,
                        arguments: args
                    );
                }else
                {
                    // Durable and not exclusive, so the queue survives a broker restart and other
                    // connections can use it.
                    channel.QueueDeclare(queue: queueName,
                    durable: true,
                    exclusive: false,
                    autoDelete: autoDelete,
                    arguments: args
                );
                }
                return channel;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// The parameter shadows the field: the passed name is bound unless it is null, and unlike
        /// in the constructor it is not lowercased.
        /// </summary>
        public void SetExchangeBiding(string queueName)
        {
            try
            {
                if (!string.IsNullOrEmpty(exchangeName) && !string.IsNullOrEmpty(exchangeType) && ExchangeType.All().Contains(exchangeType))
                {
                    // Either name being set lets the binding go ahead; with an unusable exchange
                    // setting nothing happens and no error is raised.
                    if (!string.IsNullOrEmpty(this.queueName) || !string.IsNullOrEmpty(queueName))
                    {

                        ConnectionFactory factory;
                        if (!string.IsNullOrEmpty(amqpUrl))
                        {
                            factory = new ConnectionFactory() { Uri = new(amqpUrl) };
                        }
                        else
                        {
                            factory = new ConnectionFactory()
                            {
                                HostName = hostName,
                                Port = port ?? 5672,
                                UserName = userName,
                                Password = password,
                            };
                        }
                        using var connection = factory.CreateConnection();
                        using (var channel = connection.CreateModel())
                        {
                            // Declared with autoDelete false, so it must match any earlier
                            // declaration of the same exchange or the broker refuses it.
                            channel.ExchangeDeclare(exchange: exchangeName,
                                type: exchangeType,
                                durable: true,
                                autoDelete: false,
                                arguments: arguments
                            );
                            // The queue is not declared here and has to exist already;
                            // exchangeHeaders become the binding arguments that a headers exchange
                            // matches message headers against.
                            channel.QueueBind(
                                queue: queueName ?? this.queueName,
                                exchange: exchangeName,
                                routingKey: exchangeRoutingKey ?? string.Empty,
                                arguments: exchangeHeaders
                                );
                            channel.Close();
                            connection.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
           
           
        }
    }
}
