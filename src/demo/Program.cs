/*
 * Runs a host whose single shared consumer, built with an empty queue name, serves the hosted
 * RabbitMqConsumerService.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RabbitMq;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton<IRabbitMqConsumer>(_ => new RabbitMqConsumer(""));
builder.Services.AddHostedService<RabbitMqConsumerService>();
builder.Build().Run();
