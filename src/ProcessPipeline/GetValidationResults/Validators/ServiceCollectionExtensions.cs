/*
 * Registers the container validators as singletons under INamedValidator<Container>, so
 * QueryHandler receives them as one sequence in registration order.
 */
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.GetRussianQrValidationResult;
using Platform.ReceiptPipeline.Primitives.Processing;

using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.DeniedInnsForPublisher;
using Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators.CurrencyValidator;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults.Validators;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddReceiptContainerValidators(this IServiceCollection services)
    {
        // Built by a factory that hands in the resolved IMediator; registered first, so the
        // currency check runs before the denied-INN check.
        services.AddSingleton<INamedValidator<Container>, CurrencyValidator.Validator>(
            x => new CurrencyValidator.Validator(
                x.GetRequiredService<IMediator>()));

        services.AddSingleton<INamedValidator<Container>, DeniedInnsForPublisher.Validator>();

        return services;
    }
}
