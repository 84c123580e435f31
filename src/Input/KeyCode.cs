/*
 * Windows virtual-key codes under their standard Windows names, so key checks use names instead of
 * bare numbers.
 */
namespace p5r.accessibility;

/// <summary>Windows virtual-key codes of the keys the pad sends.</summary>
internal enum KeyCode
{
    VK_BACK = 0x08,
    VK_TAB = 0x09,
    VK_ESCAPE = 0x1B,
    VK_HOME = 0x24,
    /// <summary>
    /// A letter's code is its capital's ASCII code: G is 0x47.
    /// </summary>
    VK_G = 0x47,
    VK_I = 0x49,
    VK_J = 0x4A,
    VK_K = 0x4B,
    VK_L = 0x4C,
    VK_O = 0x4F,
    VK_P = 0x50,
    VK_U = 0x55,
    VK_F2 = 0x71,
    /// <summary>
    /// The OEM codes follow the US layout: 0xBC is the comma key.
    /// </summary>
    VK_OEM_PLUS = 0xBB,
    VK_OEM_COMMA = 0xBC,
    VK_OEM_MINUS = 0xBD,
    VK_OEM_PERIOD = 0xBE,
    VK_OEM_2 = 0xBF,
    VK_OEM_4 = 0xDB,
    VK_OEM_5 = 0xDC,
    VK_OEM_6 = 0xDD,
    VK_OEM_7 = 0xDE,
}
