/*
 * Builds a host around the conveyor's registrations and feeds standard input to the bus until it
 * ends. AddConveyor wires MediatR and AutoMapper, the container validators and the option sections
 * read from configuration. It also adds the state the pipeline shares, both per scope and for the
 * whole process.
 */
using Core.RabbitMqTransport;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators;
using Stubs;

namespace Platform.ReceiptPipeline.Conveyor;

/// <summary>
/// Runs the conveyor on the bus: messages in on standard input, out on standard output, logs on
/// standard error. The program ends when standard input ends.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        // The content root is the folder holding the binaries, so appsettings files are found
        // there whatever the working directory is.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        // Every level goes to standard error, which keeps standard output free for the messages
        // the bus writes there.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
        builder.Services.AddConveyor(builder.Configuration);

        using var host = builder.Build();
        // The host is built but never started, so no hosted service runs; the program ends once
        // Run has read all of standard input.
        await host.Services.GetRequiredService<Bus>().Run(Console.In);
    }

    public static IServiceCollection AddConveyor(this IServiceCollection services, IConfiguration configuration)
    {
        // The stub assembly is scanned too, so requests meant for other services find handlers in
        // this process.
        services.AddMediatR(typeof(AssemblyMarker).Assembly, typeof(StubData).Assembly);
        services.AddAutoMapper(typeof(AssemblyMarker).Assembly);
        services.AddReceiptContainerValidators();

        // ValidateDataAnnotations checks the BigQuery options when their Value is first read, and
        // a failure then throws OptionsValidationException.
        services.AddOptions<ProcessPipeline.BigQueryExport.Options>()
            .Bind(configuration.GetSection("BigQueryExport")).ValidateDataAnnotations();
        services.Configure<ProcessPipeline.GetValidationResults.Validators.DeniedInnsForPublisher.Options>(
            configuration.GetSection("DeniedInnsForPublisher"));
        services.Configure<ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult.ConfigurationOptions>(
            configuration.GetSection("GetRussianQrValidationResult"));
        services.Configure<ProcessPipeline.SetDocument.FromFns.TryGetReceipt.Options>(configuration.GetSection("TryGetReceipt"));

        // One context per DI scope, so steps handling the same message share it.
        services.AddScoped<PipelineContext>();
        // A single cache for the whole process, shared by every message.
        services.AddSingleton<PipelineLevelCache>();

        return services.AddStandIns();
    }
}
