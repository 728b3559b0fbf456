/*
 * Severity levels for log messages, from errors down to debug detail.
 */
using System.Net.Sockets;

namespace dorvaVik.Network
{
    public enum LogLevel
    {
        LL_ERROR,
        LL_WARNING,
        LL_MESSAGE,
        LL_INFO,
        LL_DEBUG,
    }
}
