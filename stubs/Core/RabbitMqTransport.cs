// Stand-in for the maker's RabbitMQ transport (Core.RabbitMqTransport): messages travel on the
// standard streams, one JSON object a line. In, on standard input:
// {"type":"<full .NET type name>","body":{...}}, each handled in its own DI scope. Out, on standard
// output: {"type":"...","routingKey":"...","body":{...}}, and every notification published while a
// message is handled. Logs go to standard error.
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Core.RabbitMqTransport;

public interface IBusPublisher<in T>
{
    Task Publish(T message, string routingKey, CancellationToken cancellationToken);
}

public sealed class Bus(IServiceProvider services, ILogger<Bus> logger)
{
    public TextWriter Output { get; set; } = Console.Out;

    public void Write(object message, string routingKey = null)
    {
        var line = new JObject { ["type"] = message.GetType().FullName };
        if (routingKey is not null)
        {
            line["routingKey"] = routingKey;
        }

        line["body"] = JToken.FromObject(message);

        lock (this)
        {
            Output.WriteLine(line.ToString(Formatting.None));
            Output.Flush();
        }
    }

    /// <summary>
    /// Reads messages until the input ends; a message whose handling throws is logged and the next
    /// one is read.
    /// </summary>
    public async Task Run(TextReader input)
    {
        while (await input.ReadLineAsync() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                var envelope = JsonConvert.DeserializeObject<JObject>(line, Stubs.StubData.Settings);
                var typeName = (string)envelope["type"];
                var type = AppDomain.CurrentDomain.GetAssemblies()
                               .Select(assembly => assembly.GetType(typeName))
                               .FirstOrDefault(x => x is not null)
                           ?? throw new InvalidOperationException($"Unknown message type {typeName}");
                var message = envelope["body"].ToObject(type);

                using var scope = services.CreateScope();
                if (message is INotification notification)
                {
                    // Only a message read from input reaches the conveyor's own handlers.
                    await new Mediator(scope.ServiceProvider.GetRequiredService<ServiceFactory>()).Publish(notification);
                }
                else
                {
                    await scope.ServiceProvider.GetRequiredService<IMediator>().Send(message);
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Message failed: {Line}", line);
            }
        }
    }
}

public sealed class BusPublisher<T>(Bus bus) : IBusPublisher<T>
{
    public Task Publish(T message, string routingKey, CancellationToken cancellationToken)
    {
        bus.Write(message, routingKey);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Hands every notification that the conveyor publishes while it handles a message on to the bus;
/// a retry that the conveyor publishes is handled when it is sent back in.
/// </summary>
public sealed class BusMediator(ServiceFactory serviceFactory, Bus bus) : Mediator(serviceFactory)
{
    protected override Task PublishCore(IEnumerable<Func<INotification, CancellationToken, Task>> allHandlers,
        INotification notification, CancellationToken cancellationToken)
    {
        bus.Write(notification);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Hands a command meant for another service on to the bus.
/// </summary>
public abstract class BusRequestHandler<T>(Bus bus) : IRequestHandler<T> where T : IRequest
{
    public Task<Unit> Handle(T request, CancellationToken cancellationToken)
    {
        bus.Write(request);
        return Unit.Task;
    }
}
