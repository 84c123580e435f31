using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using p5r.accessibility.Audio;
using p5r.accessibility.Native;
using p5r.accessibility.Components.Battle;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components;

/// <summary>
/// Watches one retro minigame at a time on its own background thread. All fields are touched only
/// by that thread.
/// </summary>
internal sealed class RetroGames
{
  //Which minigame is being watched.
  private enum Kind
  {

    None,
    Mash,
    Command,
    Dice,
    Golf,
    Memory
  }

  private const int ActionKey = 77;
  private const int Read = 0x70;

  internal RetroGames()
  {
    new Thread(Poll) { IsBackground = true, Name = "P5RAccess.RetroGames" }.Start();
  }

  private const float Reaction = 0.27f;
  private const float OutputDelay = 0.12f;
  private Kind _kind = Kind.None;
  private int _task = 0;
  private nint _work = 0;
  private readonly byte[] _buf = new byte[Read];
  private nint _found = 0;
  private int _lastState = -1;
  private int _lastStep = 0;
  private int _spoken = 0;
  private int _panels = 0;
  private bool _said, _ended, _cued, _panelUp, _toneOn;
  private long _startTicks;
  private float _startAngle;
  private readonly AimTone _tone = new();

  private unsafe void Poll()
  {
    while(true)
    {
      //Idle polls slowly; a running game is watched closely.
      Thread.Sleep(_kind == Kind.None ? 40 : 10);
      try
      {
        if(!Utils.GameHasFocus()) { StopTone(); continue; }
        //A running game keeps to its own task; otherwise look for one.
        (Kind kind, string name, int off) = _kind != Kind.None ? Tasks[_task] : Find();
        // While idle, Find has already resolved the work struct into _found. A running game
        // re-resolves its own task on every poll, so a closed game reads as 0.
        nint work = _kind == Kind.None ? _found : TaskRegistry.WorkOf(TaskRegistry.FindNode(name, off));
        bool ok;
        // One snapshot of Read bytes per poll feeds I, S and F, so the fields of a poll agree.
        // Every offset plus its field size must stay within Read.
        fixed(byte* p = _buf) ok = kind != Kind.None && work != 0 && Utils.TryReadRaw(work, p, Read);
        if(!ok) { End(); continue; }
        //A kind change or a new work struct is a new game.
        if(work != _work || kind != _kind)
        {
          // End runs first so the old game's leftovers (the aborted-mash check, panel, tone and
          // flags) are settled before the new game is adopted.
          End();
          _kind = kind;
          _work = work;
        }
        switch(_kind)
        {
          case Kind.Mash:
            Mash();
            break;
          case Kind.Command:
            Command();
            break;
          case Kind.Dice:
            Dice();
            break;
          case Kind.Golf:
            Golf();
            break;
          case Kind.Memory:
            Memory();
            break;
        }
      }
      catch(Exception ex)
      {
        StopTone();
        Utils.LogError($"[RetroGames] poll failed: {ex.GetType().Name}: {ex.Message}");
        // The pause keeps a repeating failure from flooding the log every 10 ms.
        Thread.Sleep(1000);
      }
    }
  }

  //Each minigame's task name and registration offset.
  private static readonly (Kind kind, string name, int off)[] Tasks =
  {
    (Kind.Mash, "rapidButtonEventProc", 0x1482F50),
    (Kind.Command, "commandButtonEventProc", 0x13DC7D0),
    (Kind.Dice, "daiceButtonEventProc", 0x13E8CC0),
    (Kind.Golf, "golfButtonEventProc", 0x145ECC0),
    (Kind.Memory, "MEMORY_BUTTON_GAME", 0x145F060),
  };

  //The first task with a live work struct is the running game.
  private (Kind kind, string name, int off) Find()
  {
    for(int i = 0; i < Tasks.Length; i++)
    {
      nint w = TaskRegistry.WorkOf(TaskRegistry.FindNode(Tasks[i].name, Tasks[i].off));
      if(w != 0) { _task = i; _found = w; return Tasks[i]; }
    }
    return (Kind.None, "", 0);
  }

  //--Mash: a number of presses against the clock.
  private void Mash()
  {
    int state = I(0x00), left = I(0x0C), target = I(0x10), time = I(0x14);
    if(!_said && state is >= 1 and <= 3)
    {
      Speech.SayAsync($"Mash {Key()}, {target} times, {Seconds(time)}.");
      _said = true;
    }
    // _ended makes the result report once; End reports a mash that vanishes before reaching state
    // 4.
    if(state >= 4 && !_ended) MashEnd(left);
    _lastStep = left;
    _lastState = state;
  }

  //Nothing left to press is a success; anything else is a miss.
  private void MashEnd(int left)
  {
    _ended = true;
    if(left <= 0) Speech.SayAsync("Done!");
    else MinigameCue.Miss?.Play();
  }

  //--Command: a sequence of directions to enter before time runs out.
  private void Command()
  {
    int state = I(0x00), time = I(0x10), len = I(0x20), step = I(0x24);
    //An implausible length is not a list to read.
    if(len is < 1 or > 8) return;
    // Every code must already be a known step, so a list the game is still filling is not read
    // half-made.
    if(!_said && state is 1 or 2 && Enumerable.Range(0, len).All(i => I(0x2C + i * 4) is >= 1 and <= 10))
    {
      List<string> ds = new(len);
      for(int i = 0; i < len; i++) ds.Add(Step(I(0x2C + i * 4)));
      //A final confirm key is read as the last step.
      string cap = Cap(ds.Count > 1 && I(0x2C + (len - 1) * 4) == 10 ? string.Join(", ", ds.Take(len - 1)) + ", then " + ds[^1] : string.Join(", ", ds));
      Speech.SayAsync($"{cap}. {Seconds(time)}.");
      OfferPanel("Command", ds);
      _said = true;
      _lastStep = 0;
    }
    //An input step that went backwards is a wrong press.
    if(state == 2 && step < _lastStep) MinigameCue.Miss?.Play();
    if(state >= 6 && !_ended)
    {
      _ended = true;
      WithdrawPanel();
      // Ending with the step short of the length counts as a miss.
      if(step < len) MinigameCue.Miss?.Play();
    }
    _lastStep = step;
    _lastState = state;
  }

  private static string Step(int code) => code switch
  {
    1 => "down-left",
    2 => "down",
    3 => "down-right",
    4 => "left",
    6 => "right",
    7 => "up-left",
    8 => "up",
    9 => "up-right",
    10 => Key(),
    _ => "?"
  };

  //--Dice: the dice keep rolling until the key stops them.
  private void Dice()
  {
    int state = I(0x00);
    if(!_said && state is 1 or 2)
    {
      Speech.SayAsync($"Dice rolling. {Key()} stops them.");
      _said = true;
    }
    if(state >= 4 && !_ended)
    {
      _ended = true;
      int left = I(0x10), right = I(0x1C);
      // For example, 3 and 5 reads "3 and 5, 8."; out-of-range faces say nothing.
      if(left is >= 1 and <= 6 && right is >= 1 and <= 6) Speech.SayAsync($"{left} and {right}, {left + right}.");
    }
    _lastState = state;
  }

  //--Golf: a bar swings, and the key must stop it inside a window.
  private void Golf()
  {
    int state = I(0x00), level = I(0x0C), distance = I(0x10), sweep = I(0x18);
    float angle = F(0x1C), speed = F(0x48);
    int width = level switch { 0 => 20, 1 => 30, _ => 40 }, lead = distance switch { 0 => 0, 1 => 1, _ => 2 };
    // good is where the okay window starts, and okay is its width. For example, level 1 at
    // distance 2 gives width 30, lead 2, good 28 and okay 9, so the window is [28, 37) with a
    // middle of 32.5.
    int good = width - lead, okay = distance switch { 0 => 5, 1 => 7, _ => 9 };
    if(state == 2 && !_said)
    {
      Speech.SayAsync($"{Key()} starts the bar.");
      _said = true;
    }
    if(state == 3)
    {
      //A new swing restarts the timing and the cue.
      if(_lastState != 3)
      {
        _startTicks = Environment.TickCount64;
        _startAngle = angle;
        _cued = false;
      }
      // Maps the angle onto 0..128: 0° gives 0, 90° gives 64, 180° gives 128.
      float x = 64 - 64 * MathF.Cos(angle * MathF.PI / 180);
      float okMid = good + okay / 2f;
      bool inOk = x >= good && x < good + okay;
      //The pitch follows the distance from the middle of the window.
      _tone.Set(Math.Clamp(MathF.Abs(x - okMid) / 32f, 0f, 1f), 0f, inOk);
      _toneOn = true;
      //The speed since the swing started, or the game's own speed before the bar has moved on.
      float elapsed = (Environment.TickCount64 - _startTicks) / 1000f;
      // The measured rate needs over 0.1 s of swing and an angle past the start; before that,
      // speed*60 stands in.
      float rate = elapsed > 0.1f && angle > _startAngle ? (angle - _startAngle) / elapsed : speed*60;
      //The angle at which the bar reaches the middle of the window.
      float high = MathF.Acos(Math.Clamp(1 - okMid / 64f, -1, 1)) * 180 / MathF.PI;
      if(!_cued && rate > 0 && float.IsFinite(rate))
      {
        float eta = (high - angle) / rate;
        //Already past needs no cue; otherwise the cue comes early enough to react.
        if(eta <= 0) _cued = true;
        else if(eta <= Reaction + OutputDelay) { MinigameCue.Cue?.Play(); _cued = true; }
      }
    }
    else StopTone();
    // A result counts only straight after a swing, so a result state met without one says nothing.
    if(state is 4 or 5 && _lastState == 3 && !_ended)
    {
      _ended = true;
      if(state == 4) Speech.SayAsync("In the zone!");
      else
      {
        MinigameCue.Miss?.Play();
        Speech.SayAsync(sweep < good ? "Too early." : "Too late.");
      }
    }
    _lastState = state;
  }

  //--Memory: the running step watches the pattern be made, the input step counts presses.
  private void Memory()
  {
    // Memory's fields are mostly 16-bit, unlike the other games.
    int state = S(0x02), patternN = S(0x04), kind = S(0x24), inCount = S(0x30), time = I(0x18);
    if(patternN is <= 0 or > 8) return;
    //The pattern is spoken as it is shown; an 8 marks an entry not shown yet.
    if(state == 5 && kind == 0)
    {
      // Entries live at 0x06 and their shown markers at 0x32; _spoken carries over between polls,
      // so no entry is repeated.
      while(_spoken < patternN && S(0x32 + _spoken * 2) != 8)
      {
        Speech.SayEventAsync(Cap(Button(S(0x06 + _spoken * 2))) + ".");
        _spoken++;
      }
    }
    if(state == 5 && kind == 2 && !_said)
    {
      List<string> bs = new(patternN);
      for(int i = 0; i < patternN; i++) bs.Add(Button(S(0x06 + i * 2)));
      // Entries not yet spoken are flushed before the prompt, without repeating those already
      // said.
      while(_spoken < patternN) { Speech.SayEventAsync(Cap(bs[_spoken]) + "."); _spoken++; }
      Speech.SayEventAsync($"{Key()} when ready, {Seconds(time)}.");
      OfferPanel("Memory", bs);
      _said = true;
    }
    if(state >= 6 || (state == 5 && kind == 3)) WithdrawPanel();
    if(state == 7 && kind == 2)
    {
      //The input step moves only on a correct press, and onto -1 at the last one.
      if(inCount >= 0 && inCount < _lastStep) MinigameCue.Miss?.Play();
      _lastStep = inCount;
    }
    if(state >= 8 && !_ended)
    {
      _ended = true;
      // Only an input count of -1 (every press done) escapes the miss cue.
      if(inCount != -1) MinigameCue.Miss?.Play();
    }
    _lastState = state;
  }

  private static string Button(int value) => value switch
  {
    0 => "right",
    1 => "down",
    2 => "left",
    3 => "up",
    4 => KeyBindings.Keys(53) ?? "1",
    5 => KeyBindings.Keys(54) ?? "2",
    6 => KeyBindings.Keys(56) ?? "4",
    7 => KeyBindings.Keys(55) ?? "3",
    _ => "?"
  };

  //--The sequence as a panel: a summary row with one entry per key.
  private void OfferPanel(string what, List<string> keys)
  {
    List<string> rows = keys.Select((k, i) => $"{Cap(k)}, {i + 1} of {keys.Count}").ToList();
    // The counter gives each offer a new id, so a replayed game's panel differs from the last one.
    MenuPanel.Set(this, $"retro.{what}.{++_panels}", new() { new(what + ": " + string.Join(", ", keys) + ".", rows) });
    _panelUp = true;
  }

  private void WithdrawPanel()
  {
    if(!_panelUp) return;
    MenuPanel.Clear(this);
    _panelUp = false;
  }

  private void End()
  {
    //A mash that ends without the game saying so was aborted.
    if(_kind == Kind.Mash && _said && !_ended && _lastState == 3) MashEnd(_lastStep);
    WithdrawPanel();
    StopTone();
    _kind = Kind.None;
    _work = 0;
    _lastState = -1;
    _lastStep = 0;
    _spoken = 0;
    _said = _ended = _cued = false;
  }

  private void StopTone()
  {
    if(!_toneOn) return;
    _tone.Off();
    _toneOn = false;
  }

  //The bound key for the action, or Enter.
  private static string Key() => KeyBindings.Keys(ActionKey) ?? "Enter";

  private static string Seconds(int ms)
  {
    // Rounds up to whole seconds with a floor of one: 1500 ms gives "2 seconds", and 0 or less
    // gives "1 second".
    ms = Math.Max(1, (ms + 999) / 1000);
    return ms == 1 ? "1 second" : $"{ms} seconds";
  }

  /// <summary>
  /// An empty string is returned as it is.
  /// </summary>
  private static string Cap(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;

  private int I(int o) => BitConverter.ToInt32(_buf, o);
  private short S(int o) => BitConverter.ToInt16(_buf, o);
  private float F(int o) => BitConverter.ToSingle(_buf, o);
}
