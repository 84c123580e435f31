namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The notes "where am I" adds after the camera, once for the held camera and once for the free
/// one. The data such a note is read from is in no file of src (no table, task or offset), so
/// every field answers with no note and the line ends at the camera.
/// </summary>
internal static class Orbit
{
    internal readonly record struct Line(string Text);

    internal static ((int Major, int Minor) Cut, bool Free) Cube((int Major, int Minor) cut, bool free) => (cut, free);

    internal static Line? Note(((int Major, int Minor) Cut, bool Free) cube) => null;
}
