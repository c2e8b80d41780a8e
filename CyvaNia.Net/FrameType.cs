/*
 * Byte-sized frame kinds, numbered 1 through 12.
 */
namespace CyvaNia.Net;

public enum FrameType : byte
{
    /// <summary>
    /// Starting at 1 leaves byte zero matching no member.
    /// </summary>
    Join = 1,
    Lobby,
    Claim,
    Ready,
    Start,
    Cmd,
    Window,
    Hash,
    Desync,
    Leave,
    Error,
    Finish,
}
