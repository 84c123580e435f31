/*
 * Both lookups are fixed tables. ActionOf folds one or more glyph numbers onto each action index.
 * PartsOf splits four of those actions into the binding indices they combine, so the two chain:
 * glyph 19 or 43 gives action 4, which splits into 5, 7, 6 and 8.
 */
namespace p5r.accessibility.Native;

// The button sprites a dialogue line carries, mapped onto the inputs that answer them, so
// the player hears the prompt instead of only the words around it.
internal static class ButtonGlyphs
{
    // The action-map index for a glyph, or -1 for glyphs that map to no action.
    internal static int ActionOf(int glyph)
    {
        // Each glyph gives at most one action, but many glyphs share a target, so an action cannot
        // be turned back into a single glyph.
        switch (glyph)
        {
            case 0:  case 62: case 74: return 19;
            case 1:  case 65: case 66: return 37;
            case 2:                    return 9;
            case 3:                    return 12;
            case 4:                    return 15;
            case 5:                    return 10;
            case 6:                    return 11;
            case 7:                    return 14;
            case 8:                    return 13;
            case 9:  case 21: case 22: case 54: case 69: return 0;
            case 10: case 38: case 70: return 1;
            case 11: case 12: case 25: case 27: case 28: case 31: return 2;
            case 13: case 47:          return 16;
            case 14: case 49: case 51: return 33;
            case 15: case 44:          return 18;
            case 16: case 48:          return 17;
            case 17: case 56: case 58: return 35;
            case 18: case 59:          return 36;
            // Action 4 is one that PartsOf splits into four bindings, so glyphs 19 and 43 each
            // stand for several inputs.
            case 19: case 43:          return 4;
            // Action 27 likewise splits in PartsOf, into 28, 30, 29 and 31.
            case 20: case 45:          return 27;
            case 23:                   return 66;
            case 24:                   return 39;
            case 26:                   return 68;
            case 29:                   return 40;
            case 30:                   return 46;
            case 32:                   return 69;
            case 33: case 34:          return 3;
            case 35:                   return 42;
            case 36:                   return 32;
            case 37:                   return 41;
            case 39:                   return 67;
            case 40:                   return 61;
            case 41:                   return 62;
            case 42:                   return 38;
            case 46:                   return 48;
            case 50:                   return 71;
            case 52:                   return 72;
            case 53: case 61:          return 34;
            case 55:                   return 73;
            case 57:                   return 50;
            case 60:                   return 74;
            case 63:                   return 59;
            case 64:                   return 75;
            case 67:                   return 57;
            case 68:                   return 53;
            case 71:                   return 44;
            case 72:                   return 45;
            case 73:                   return 51;
            // Glyphs 75 to 82 run onto actions 77 to 86, skipping 83 and 84.
            case 75:                   return 77;
            case 76:                   return 78;
            case 77:                   return 79;
            case 78:                   return 80;
            case 79:                   return 81;
            case 80:                   return 82;
            // Actions 85 and 86 each split in PartsOf into one half of action 4's parts: 5 and 6,
            // then 7 and 8.
            case 81:                   return 85;
            case 82:                   return 86;
            // Any glyph not listed, negatives and numbers past 82 included, returns -1, and
            // PartsOf(-1) yields no parts.
            default: return -1;
        }
    }

    // The actions that stand for several bindings at once, split into those parts.
    internal static int[] PartsOf(int action) => action switch
    {
        4 => [5, 7, 6, 8],
        85 => [5, 6],
        86 => [7, 8],
        27 => [28, 30, 29, 31],
        _ => [],
    };
}
