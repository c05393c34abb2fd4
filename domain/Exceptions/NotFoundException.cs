namespace Weltetor.Wildcat.Domain.Abstractions.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}

public class NotFoundException<T> : NotFoundException
{
    public NotFoundException() : base($"{typeof(T).Name} not found.")
    {
    }
}
