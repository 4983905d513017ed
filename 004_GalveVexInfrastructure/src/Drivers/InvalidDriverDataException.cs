namespace GalveVex.Infrastructure.Drivers;

/// <summary>
/// Windows returned driver data that can't be read.
/// </summary>
public sealed class InvalidDriverDataException(string message, Exception? innerException = null) : Exception(message, innerException);
