using System;
using System.IO;

namespace FenbeRix.Services;

internal sealed class InsufficientSpaceException(string message) : InvalidOperationException(message)
{
    internal static bool IsDiskFull(IOException error)
    {
        // Only the low 16 bits of the HResult are compared against the fixed codes.
        var code = error.HResult & 0xffff;
        return code is 39 or 112 or 1816;
    }
}
