using System;
using System.Linq;

namespace p5r.accessibility.Components;
using Native;

/// Shared by the Den's music studio and palace maker: the P Medals on hand, the save's flag bits,
/// RES_DAT messages and the yes/no answers of their questions.
internal static class DenShared
{
    const int PMedals = 42857016;                              // P_POINT

    internal static unsafe int? Medals()
    {
        int medals = 0;
        // Values outside 0 to 9999 count as unreadable and give null.
        return Utils.TryReadRaw(Utils.BaseAddress + PMedals, &medals, 4) && medals is >= 0 and <= 9999 ? medals : null;
    }

    // the medals on hand; empty when they can't be read
    internal static string MedalsLine() => Medals() is { } medals ? $"{medals} P Medals." : "";
    /// <summary>
    /// The leading space lets it follow a sentence directly. It is empty when the medals can't be
    /// read.
    /// </summary>
    internal static string YouHave() => Medals() is { } medals ? $" You have {medals} P Medals." : "";

    // one bit of a flag array in the game's memory
    internal static unsafe bool Bit(int array, int id) { uint word = 0; return id >= 0 && Utils.TryReadRaw(Utils.BaseAddress + array + (id >> 5) * 4, &word, 4) && (word >> (id & 31) & 1) != 0; }

    // a message by index from a task's message-pointer array, whitespace collapsed
    internal static unsafe string? Message(string resTask, int offset, int index, Func<int, string?>? variables = null)
    {
        var res = TaskRegistry.WorkOf(TaskRegistry.FindNode(resTask));
        nint messages = 0;
        if (res == 0 || !Utils.TryReadRaw(res + offset, &messages, 8)) return null;
        string text = MessagePanel.ReadMessageAt(messages, index, 0, variables);
        // Runs of whitespace and line breaks collapse to single spaces.
        return string.IsNullOrWhiteSpace(text) ? null : string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    // an answer is spoken once it holds for two polls; the first one comes with the question
    internal static string? Answer(short answer, ref int seen, ref int spoken, Func<string> question)
    {
        // Only 0 (Yes) and 1 (No) count; other values leave seen as it was.
        if (answer is < 0 or > 1) return null;
        bool stable = answer == seen; seen = answer;
        if (!stable || answer == spoken) return null;
        string yes = answer == 0 ? "Yes" : "No";
        // spoken stays -1 until the first answer to this question, so only that answer carries the
        // question. Callers reset it to -1 on each new step.
        if (spoken == -1) yes = $"{question()} {yes}";
        spoken = answer; return yes;
    }
}
