namespace Jaldaren.Core.Services;

/// <summary>
/// Reads what the system knows of the driver; null when the lookup itself failed.
/// </summary>
public interface IDriverStatusProbe
{
    DriverStatusSnapshot? Read();
}
