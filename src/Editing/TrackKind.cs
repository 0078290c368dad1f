/*
 * Lists the three track kinds: video, audio and text.
 */
namespace Weltero.Editing;

public enum TrackKind
{
    /// <summary>
    /// Zero value, so default(TrackKind) is Video.
    /// </summary>
    Video,
    Audio,
    Text
}
