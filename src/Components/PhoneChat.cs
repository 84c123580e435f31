namespace p5r.accessibility.Components;

/// <summary>
/// The phone chat screen that CALL_CHAT_DIRECT opens (BattleTest's "chat"). Nothing in src locates
/// its task, messages, senders or unread state, so this has no reader yet.
/// </summary>
internal sealed class PhoneChat
{
    internal PhoneChat() { }
}
