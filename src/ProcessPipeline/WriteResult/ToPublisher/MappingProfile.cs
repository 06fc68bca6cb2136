/*
 * Registers the map from Container to its subclass SendResultEvent, copying the matching members.
 */
using AutoMapper;
using Platform.ReceiptPipeline.Primitives.Processing;

namespace Platform.ReceiptPipeline.Conveyor.ProcessPipeline.WriteResult.ToPublisher;

public sealed class MappingProfile : Profile
{
    public MappingProfile()
    {
        CreateMap<Container, SendResultEvent>();
    }
}
