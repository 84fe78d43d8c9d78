/*
 * Callback signatures for logging a message and for delivering an OldEvent with any error.
 */
using System;

namespace HardwareUtility
{
    internal delegate void LogDelegate(string message, Exception error = null);
    internal delegate void OldEventSinkDelegate(OldEvent packet, Exception error);
}
