/*
 * Named frame styles, numbered from zero, for the shared interface code.
 */
namespace SharedUI
{
    internal enum FrameStyle
    {
        Gilt = 0,
        Runic = 1,
        Serpent = 2,
        Ironbound = 3,
    }
}
