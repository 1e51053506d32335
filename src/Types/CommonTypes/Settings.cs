/*
 * Gives the broker connection settings as static properties that read the environment on every
 * access, so a changed variable is seen on the next read.
 */
namespace CommonTypes
{
    /// <summary>
    /// RabbitMQ settings, each read from the environment variable of the same name
    /// </summary>
    public static class Settings
    {
        public static string AMQPUrlRabbitMq => Environment.GetEnvironmentVariable(nameof(AMQPUrlRabbitMq));
        public static string HostNameRabbitMq => Environment.GetEnvironmentVariable(nameof(HostNameRabbitMq));
        public static string UserNameRabbitMq => Environment.GetEnvironmentVariable(nameof(UserNameRabbitMq));
        public static string PasswordRabbitMq => Environment.GetEnvironmentVariable(nameof(PasswordRabbitMq));
        public static int? PortRabbitMq => ReadPort(nameof(PortRabbitMq));
        public static int? PortRabbitMqStream => ReadPort(nameof(PortRabbitMqStream));

        /// <summary>
        /// Returns null when the variable is unset or not a whole number, such as "abc"; for
        /// PortRabbitMq the consumer and the test helpers then use 5672.
        /// </summary>
        private static int? ReadPort(string name)
        {
            return int.TryParse(Environment.GetEnvironmentVariable(name), out var port) ? port : null;
        }
    }
}
