/*
 * Combinable reason bits; both Other values are zero, so FlagPlanned alone sets a bit.
 */
using System;

namespace MeldeTro.Agent.Interop;

[Flags]
public enum ShutdownReason : uint
{
    MajorOther = 0x00000000,
    MinorOther = 0x00000000,
    FlagPlanned = 0x80000000,
}
