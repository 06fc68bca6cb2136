/*
 * Request carrying a processing container to validation; MediatR answers it with Result.
 */
using Platform.ReceiptPipeline.Primitives.Processing;

using MediatR;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.GetValidationResults;

public record Query(Container Container) : IRequest<Result>;
