using System;
using System.Threading;

using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

//The return-to-title confirmation: the question once, then each Yes/No move.
internal sealed class ReturnTitlePrompt
{
  /// <summary>
  /// Looked up by name on every poll; a missing task resets the prompt.
  /// </summary>
  private const string TaskName = "CMP_RETURN_TITLE_PROC";
  private const string Question = "Return to the title screen?";

  internal ReturnTitlePrompt()
  {
    new Thread(Poll) { IsBackground = true, Name = "P5RAccess.ReturnTitle" }.Start();
  }

  private unsafe void Poll()
  {
    nint spokenOn = 0;
    nint node = 0;
    int spoken = -1;
    int last = -1;
    while(true)
    {
      Thread.Sleep(40);
      try
      {
        if(!Utils.GameHasFocus()) continue;
        //A missing, closed or unreadable dialog resets everything.
        nint n = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
        byte dead = 0;
        int cursor = -1;
        // The low bit of the first byte marks a closing dialog. The cursor must be 0 (Yes) or 1
        // (No); anything else counts as unreadable.
        if(n == 0 || !Utils.TryReadRaw(n, &dead, 1) || (dead & 1) != 0 || !Utils.TryReadRaw(n + 0x14, &cursor, 4) || cursor is not 0 and not 1)
        {
          spokenOn = node = 0;
          spoken = last = -1;
          continue;
        }
        //A cursor is spoken once it reads the same on two polls in a row.
        bool same = n == node && cursor == last;
        node = n;
        last = cursor;
        // The question is said only on the first cursor spoken for a given dialog node; later
        // moves say just the choice.
        if(same && (n != spokenOn || cursor != spoken))
        {
          string choice = cursor == 0 ? "Yes" : "No";
          Speech.SayAsync(n != spokenOn ? Question + " " + choice : choice);
          spokenOn = n;
          spoken = cursor;
        }
      }
      catch(Exception ex)
      {
        Utils.LogError($"[ReturnTitle] poll failed: {ex.GetType().Name}: {ex.Message}");
        Thread.Sleep(1000);
      }
    }
  }
}
