// Stand-in for the maker's Core.Exceptions: the exceptions that the other services' clients throw.
using FluentValidation.Results;

namespace Core.Exceptions;

public class NotFoundException(string message) : Exception(message);

public class LockedExeption(string message) : Exception(message);

public class NotValidException(IReadOnlyCollection<ValidationFailure> errors)
    : Exception(string.Join("; ", errors.Select(x => x.ErrorMessage)))
{
    public IReadOnlyCollection<ValidationFailure> Errors { get; } = errors;
}
