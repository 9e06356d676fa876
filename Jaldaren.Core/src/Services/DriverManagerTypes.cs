/*
 * Carries driver status transitions and installation outcomes as immutable data: the event args
 * are set once through the constructor, and the install result through init-only properties when
 * the object is created.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Jaldaren.Core.Services
{
    /// <summary>
    /// Driver status change event args.
    /// </summary>
    public class DriverStatusChangedEventArgs : EventArgs
    {
        public DriverStatus OldStatus { get; }
        public DriverStatus NewStatus { get; }
        /// <summary>
        /// Null unless the caller passes a message, since the constructor parameter defaults to
        /// null.
        /// </summary>
        public string? ErrorMessage { get; }

        public DriverStatusChangedEventArgs(
            DriverStatus oldStatus,
            DriverStatus newStatus,
            string? errorMessage = null)
        {
            OldStatus = oldStatus;
            NewStatus = newStatus;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Driver installation result.
    /// </summary>
    public class DriverInstallResult
    {
        public bool Success { get; init; }
        public bool RebootRequired { get; init; }
        public string? ErrorMessage { get; init; }
        public int ErrorCode { get; init; }
    }
}
