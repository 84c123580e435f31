/*
 * Declares enums nested in FieldNavigator: a three-way camera-lock choice and the categories
 * grouped under what-changed narration.
 */
using System.Numerics;
using System.Text.Json;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    internal enum CameraLock { Keep, Lock, Report };

    #region what-changed narration

    /// <summary>
    /// Members take implicit int values from zero in declaration order, so reordering them changes
    /// any stored or compared numbers.
    /// </summary>
    private enum Cat
    {
        Places, Actions, Shadows, Treasures, Npcs, Doors, Interactables,
        Exits, Unexplored, Marks, Stairs, Hiding, Items, Room, Palace, Hazards, Puzzle,
        Here, Routes, Pics, Diagrams
    }

    #endregion
}
