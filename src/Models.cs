/*
 * Plain enumerations for entrances, layer kinds, alignment, motion effects, and clip kinds and
 * positions.
 */
using System.Drawing;

namespace SlideStudio
{
    public enum Entrance { None, Fade, FlyUp, FlyLeft, Zoom, Wipe, Pulse, WhipSlide }

    public enum LayerKind { Text, Image, Rectangle, Ellipse }

    public enum Align { Left, Center, Right }

    public enum MotionKind { None, Shake, SlowZoom, ChromaWaveRipple, SlowWave, Pulse }

    /// <summary>
    /// Without an access modifier these two enums are internal, unlike the four public ones above.
    /// </summary>
    enum ClipKind { Video, Photo, Music, Title, Logo, Slide }
    enum ClipPosition { Top, Center, Bottom }
}
