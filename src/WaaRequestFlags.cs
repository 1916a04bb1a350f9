/*
 * Combinable bit flags for a Waa request, such as reload, player positioning and saving.
 */
using System;

[Flags]
public enum WaaRequestFlags {
    None = 0x00,

    ForceReload = 0x01,
    PlayerPosition = 0x02,
    FadeUI = 0x04,
    SuppressTitleCard = 0x08,
    Save = 0x10,
}
