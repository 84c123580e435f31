using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The subtitles the game draws for anime and short movies, announced like dialogue when the setting is on,
/// otherwise only kept for the subtitle history.
/// </summary>
internal sealed class AnimeSubtitles
{
    internal const string EnabledKey = "anime_subtitles";
    internal static bool Enabled => ModSettings.GetBool(EnabledKey);

    private string? _shown, _last;

    internal AnimeSubtitles() => new System.Threading.Thread(Run) { IsBackground = true, Name = "P5RAccess.Subtitles" }.Start();

    private void Run()
    {
        while (true)
        {
            System.Threading.Thread.Sleep(50);
            try { Tick(); }
            catch (System.Exception ex) { Utils.LogError("[Subtitles] " + ex.GetType().Name + ": " + ex.Message); System.Threading.Thread.Sleep(1000); }
        }
    }

    private void Tick()
    {
        var text = Movie.Subtitle();
        // A subtitle counts only when two reads about 50 ms apart agree, so text caught while
        // changing is never spoken.
        var stable = text == _last;
        _last = text;
        if (!stable || text == _shown) return;
        _shown = text;
        // A null still sets _shown, so the same line coming back after a gap is spoken again.
        if (text == null) return;
        if (Enabled) Speech.SayEventAsync(text);
        else Speech.Record(text);
    }
}
