/*
 * Carries a connection state change: whether a connection is now up, plus its details, which may
 * be null.
 */
using Jaldaren.Core.Models;
using System;
namespace Jaldaren.Core.Services;
public class ConnectionStatusChangedEventArgs : EventArgs
{
    public bool IsConnected { get; }
    public ConnectionInfo? Connection { get; }

    public ConnectionStatusChangedEventArgs(bool isConnected, ConnectionInfo? connection)
    {
        IsConnected = isConnected;
        Connection = connection;
    }
}
