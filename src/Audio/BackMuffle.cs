/*
 * Two named levels, None and Strong, of muffling a source from behind.
 */
namespace p5r.accessibility.Audio;

internal enum BackMuffle
{
    None,
    Strong,
}
