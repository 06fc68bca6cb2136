/*
 * Defines an exception type with a parameterless constructor and a constructor that takes a
 * message.
 */
namespace Platform.ReceiptPipeline.Conveyor.Exceptions;

public class PipelineBreakException : Exception
{
    public PipelineBreakException()
    {
    }

    public PipelineBreakException(string message) : base(message)
    {
    }
}
