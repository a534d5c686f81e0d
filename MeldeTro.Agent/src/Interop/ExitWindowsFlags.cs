/*
 * Combinable bit flags; LogOff is zero, meaning no other bit set.
 */
using System;

namespace MeldeTro.Agent.Interop;

[Flags]
public enum ExitWindowsFlags : uint
{
    LogOff = 0x00,
    ShutDown = 0x01,
    Reboot = 0x02,
    Force = 0x04,
    PowerOff = 0x08,
    ForceIfHung = 0x10
}
