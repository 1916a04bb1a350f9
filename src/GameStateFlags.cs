/*
 * Combinable bit flags that control how a game state treats the world, UI, input and clock.
 */
using System;

[Flags]
public enum GameStateFlags
{
    None = 0x00,
    AllowDebugOverlay = 0x01,
    BlurWorld = 0x02,
    FadeWorld = 0x04,
    FadeUI = 0x08,
    HideWorldAtPush = 0x10,
    HideUIAtPush = 0x20,
    PauseWorld = 0x40,
    PauseDialog = 0x80,
    IsTransition = 0x100,
    DisableUIInput = 0x200,
    RunApplicationInBackground = 0x400,
    ClearInput = 0x800,
    SuppressInteract = 0x1000,
    FadedUIPausesClock = 0x2000,

    /// <summary>
    /// The default state enables only the debug overlay, and the default transition sets only
    /// IsTransition.
    /// </summary>
    Default = AllowDebugOverlay,
    DefaultTransition = IsTransition,
}
