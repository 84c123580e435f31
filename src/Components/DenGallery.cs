/*
 * Polls the Metaverse Den image viewer's task every 40 ms on a background thread and speaks
 * whatever the cursor is on. Each pass reads the task's work block, takes the current step, and
 * announces the category, group or card only when it has changed since the last pass, using
 * trackers kept locally in Poll. Card lines combine the image ID tables in the work block,
 * DenShared flag checks, the name table and a price read through a pointer at a fixed offset from
 * the game's base. The purchase step passes the answer short to DenShared.Answer. The side panel
 * is set per image and cleared when a layer is re-entered or the task disappears.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// The Metaverse Den's image viewer (MYP_IMAGE_VIEWER_PROC). Three layers: the categories, the
// selected category's groups, then the images in that group - read straight from the open task.
internal sealed class DenGallery
{
    /// <summary>
    /// Looked up by name on every pass through TaskRegistry; while it is absent the announcer stays
    /// reset.
    /// </summary>
    private const string TaskName = "MYP_IMAGE_VIEWER_PROC";
    /// <summary>
    /// Used only to fetch messages: index 0 is the purchase question and 1 + image ID is an image's
    /// description.
    /// </summary>
    private const string ResTaskName = "MYP_IMAGE_VIEWER_RES_PROC";

    /// <summary>
    /// Step values are compared against the short at byte OffStep; each Off value is a byte offset
    /// into the work block, halved to index the ten-short buffer, so OffCard 8 is w[4].
    /// </summary>
    private const int StepCategories = 11, StepGroups = 14, StepCards = 17, StepBuy = 20, OffStep = 2;
    private const int OffCard = 8, OffCategory = 10, OffGroup = 12, OffAnswer = 16;

    // Every group's image IDs, packed as shorts: category * 13 + group, 40 slots each.
    private const int OffIds = 3150;
    /// <summary>
    /// With 40 slots per list, the ID for list 15, card 3 sits at byte 3150 + (15 * 40 + 3) * 2 =
    /// 4356.
    /// </summary>
    private const int ListLength = 40;
    /// <summary>
    /// Three categories times 13 gives the 39 lists that Count and ImageAt accept.
    /// </summary>
    private const int GroupsPerCategory = 13;
    // The per-group image counts, one short each.
    private const int OffCounts = 6270;

    /// <summary>
    /// Read relative to Utils.BaseAddress rather than the work block; see Price.
    /// </summary>
    private const int PriceTable = 43002968;
    private const int ImageStride = 20, PriceAt = 26;
    /// <summary>
    /// Each is passed to DenShared.Bit together with an image ID to test that image's unlocked,
    /// owned or seen state.
    /// </summary>
    private const int Unlocked = 42846288, Owned = 42846260, Seen = 42846372;
    private const int ResOffMessages = 0x6c0;
    private const string Look = "GALLERY in huge red and black letters at the top left over walls hung with framed art, the three categories in ransom-note letters below.";

    /// <summary>
    /// A background thread, so the endless poll loop does not keep the process alive.
    /// </summary>
    internal DenGallery() =>
        new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.DenGallery" }.Start();

    private static readonly (string Name, string Description)[] Categories =
    [
        ("Archive", "View various images from the game."),
        ("Concept Art", "View concept art."),
        ("Special", "View bonus images."),
    ];

    /// <summary>
    /// Indexed in step with Categories; Special has no named groups, so the group step never speaks
    /// for it and ListName falls back to the category name.
    /// </summary>
    private static readonly string[][] Groups =
    [
        ["Battle Cut-ins", "Calling Cards", "Photos", "Ending", "Others"],
        ["Protagonist", "Ryuji", "Morgana", "Ann", "Yusuke", "Makoto", "Futaba", "Haru", "Akechi", "Sumire", "Maruki", "Confidant", "Metaverse Denizens"],
        [],
    ];

    // The screen name for one group: the group's own name, else its category's.
    private static string ListName(int category, int group)
    {
        // The uint casts turn negative indexes into the out-of-range case; an invalid category
        // yields an empty string.
        if ((uint)category >= (uint)Groups.Length || (uint)group >= (uint)Groups[category].Length)
            return (uint)category >= (uint)Categories.Length ? "" : Categories[category].Name;
        return Groups[category][group];
    }

    private unsafe void Poll()
    {
        // All trackers live only in this loop; -1 means nothing announced yet, so the next real
        // value always differs from it.
        nint prev = 0; int lastStep = -1, lastCategory = -1, lastGroup = -1, lastCard = -1;
        int lastList = -1, lastQuestionCategory = -1, lastAnswer = -1;
        bool firstOpen = false;
        // Holds the first 20 bytes of the work block, enough for the step, card, category and
        // group shorts.
        var w = stackalloc short[10];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                // Task gone or unreadable: clear the panel once and reset every tracker, so
                // reopening the viewer announces afresh.
                if (work == 0 || !Utils.TryReadRaw(work, w, 20))
                {
                    if (prev != 0) MenuPanel.Clear(this);
                    prev = 0; lastStep = lastCategory = lastGroup = lastCard = -1; lastList = lastQuestionCategory = lastAnswer = -1; continue;
                }
                // A new work address means a new viewer instance, so the opening line is due
                // again.
                if (work != prev) { prev = work; lastStep = lastCategory = lastGroup = lastCard = -1; lastList = lastQuestionCategory = lastAnswer = -1; firstOpen = true; }
                // The step is read unsigned; card, category and group stay signed, so a negative
                // value fails the range checks below.
                int step = (ushort)w[OffStep / 2];
                int card = w[OffCard / 2], category = w[OffCategory / 2], group = w[OffGroup / 2];

                // Entering a layer forgets that layer's last item, so returning to it re-announces
                // the current choice; the answer trackers reset on every step change.
                if (step != lastStep)
                {
                    lastStep = step;
                    lastQuestionCategory = lastAnswer = -1;
                    if (step == StepCategories) { lastCategory = lastGroup = lastList = -1; MenuPanel.Clear(this); }
                    if (step == StepGroups) { lastGroup = lastList = -1; MenuPanel.Clear(this); }
                    if (step == StepCards) lastCard = -1;
                }

                if (step == StepCategories)
                {
                    if ((uint)category >= (uint)Categories.Length || category == lastCategory) continue;
                    lastCategory = category;
                    string said = $"{Categories[category].Name}, {category + 1} of {Categories.Length}. {Categories[category].Description}";
                    // Only the first category announced after opening is prefixed with the title,
                    // purpose and medals.
                    if (firstOpen) { firstOpen = false; said = Looks.After(OpenLine() + " " + said, "den.gallery", Look); }
                    Speech.SayAsync(said, true);
                }
                else if (step == StepGroups)
                {
                    if ((uint)category >= (uint)Groups.Length
                        || (uint)group >= (uint)Groups[category].Length
                        || group == lastGroup) continue;
                    lastGroup = group;
                    // A group with no unlocked images is spoken as ???, and it is marked new when
                    // any unlocked image in it is unseen.
                    var (any, unseen) = ListState(work, category * GroupsPerCategory + group);
                    Speech.SayAsync($"{(any ? Groups[category][group] : "???")}, {group + 1} of {Groups[category].Length}{(unseen ? ", new" : "")}.", true);
                }
                else if (step == StepCards)
                {
                    // For category 1, group 2 the list is 15, and its count sits at byte 6270 + 15
                    // * 2 = 6300.
                    int list = category * GroupsPerCategory + group, count = Count(work, list);
                    if (count <= 0 || (uint)card >= (uint)count) continue;
                    // Cards stay below 40, so list * 1000 + card is unique, e.g. 15003 for list
                    // 15, card 3; landing on the same index in another list still speaks.
                    int key = list * 1000 + card;
                    if (key == lastCard) continue;
                    lastCard = key;
                    if (!(ImageAt(work, list, card) is int image)) continue;
                    string said = CardLine(image, card, count);
                    // The group's name leads only when the list changed, so moving within one
                    // group speaks just the card.
                    if (list != lastList)
                        said = $"{ListName(category, group)}. " + said;
                    lastList = list;
                    Speech.SayAsync(said, true);
                    OfferPanel(image);
                }
                else if (step == StepBuy)
                {
                    short a = 0;
                    // The answer short is read separately; DenShared.Answer uses it and the two
                    // trackers to decide whether to speak, building the question only through the
                    // lambda.
                    if (!Utils.TryReadRaw(work + OffAnswer, &a, 2)) continue;
                    int list = category * GroupsPerCategory + group;
                    string? said = DenShared.Answer(a, ref lastAnswer, ref lastQuestionCategory, () => QuestionLine(work, list, card));
                    if (said != null) Speech.SayAsync(said, true);
                }
            }
            catch (Exception e)
            {
                Utils.LogError($"[DenGallery] poll failed: {e.GetType().Name}: {e.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    private static string OpenLine()
    {
        string line = "Gallery.";
        line += " Buy and view images.";
        string medals = DenShared.MedalsLine();
        if (medals is { Length: > 0 }) line += " " + medals;
        return line;
    }

    private static unsafe int Count(nint work, int list)
    {
        ushort count = 0;
        // Rejects lists outside 0 to 38, failed reads and counts above the 40 slots, so callers
        // can index cards below the result without further checks.
        if (list is < 0 or >= 39 || !Utils.TryReadRaw(work + OffCounts + list * 2, &count, 2) || count > ListLength)
            return 0;
        return count;
    }

    // Image IDs of 512 and above are not real images.
    private static unsafe int? ImageAt(nint work, int list, int card)
    {
        ushort v = 0;
        if (list is < 0 or >= 39 || card is < 0 or >= ListLength)
            return null;
        // A failed read also gives null, so callers skip the card silently.
        if (!Utils.TryReadRaw(work + OffIds + (list * ListLength + card) * 2, &v, 2) || v >= 512)
            return null;
        return v;
    }

    // Any image of the group unlocked, and any of those still unseen.
    private static (bool Any, bool Unseen) ListState(nint work, int list)
    {
        bool any = false, unseen = false;
        // Only unlocked images count toward either result, so a locked image never marks its group
        // as new.
        for (int n = Count(work, list), i = 0; i < n; i++)
        {
            if (ImageAt(work, list, i) is int id && DenShared.Bit(Unlocked, id))
            {
                any = true;
                if (!DenShared.Bit(Seen, id)) unseen = true;
            }
        }
        return (any, unseen);
    }

    private static unsafe int? Price(int image)
    {
        nint table = 0;
        uint offset = 0;
        ushort price = 0;
        // The pointer must be at least 65536 and the offset read at table + 16 must be under 4096;
        // with offset 256 and image 5 the price is read at table + 256 + 26 + 100, and anything
        // above 9999 gives null.
        return Utils.TryReadRaw(Utils.BaseAddress + PriceTable, &table, 8)
            && table >= 65536 && Utils.TryReadRaw(table + 16, &offset, 4)
            && offset < 4096 && Utils.TryReadRaw(table + (nint)offset + PriceAt + image * ImageStride, &price, 2)
            && price <= 9999 ? price : null;
    }

    private static string? Name(int image)
    {
        var t = MypTables.Names("mypImageNameTable.mtd");
        // Missing or empty entries give null, so callers can substitute ??? or an empty title.
        return image < t.Length && t[image].Length > 0 ? t[image] : null;
    }

    // "Title, 1 of 8, price" - owned and new in words.
    private static string CardLine(int image, int card, int count)
    {
        // Locked images reveal only their position, e.g. "???, 3 of 8."
        if (!DenShared.Bit(Unlocked, image)) return $"???, {card + 1} of {count}.";
        var parts = new List<string> { Name(image) ?? "???", $"{card + 1} of {count}" };
        bool priced = false;
        if (DenShared.Bit(Owned, image)) parts.Add("owned");
        else if (Price(image) is { } price) { parts.Add($"{price} P Medals"); priced = true; }
        if (!DenShared.Bit(Seen, image)) parts.Add("new");
        // An owned image is never priced, and only a priced line appends DenShared.YouHave.
        return string.Join(", ", parts) + "." + (priced ? DenShared.YouHave() : "");
    }

    // The purchase question, led by the image's title and price.
    private static string QuestionLine(nint work, int list, int card)
    {
        string said = DenShared.Message(ResTaskName, ResOffMessages, 0, null) ?? "Purchase this image?";
        // With no readable image ID the question is spoken without a title.
        if (ImageAt(work, list, card) is not int image) return said;
        string title = Name(image) ?? "";
        return Price(image) is { } price ? $"{title}, {price} P Medals. {said}" : title + ". " + said;
    }

    // The selected image's description and the medals line.
    private void OfferPanel(int image)
    {
        var rows = new List<Battle.PanelCursor.Row>();
        // Locked images get no description row.
        string description = DenShared.Bit(Unlocked, image) ? DenShared.Message(ResTaskName, ResOffMessages, 1 + image, null) ?? "" : "";
        if (description.Length > 0) rows.Add(new(description, [description]));
        string medals = DenShared.MedalsLine();
        if (medals is { Length: > 0 }) rows.Add(new(medals, [medals]));
        if (rows.Count > 0)
        {
            // Keyed by image ID; with neither row present the panel is cleared instead.
            MenuPanel.Set(this, $"den.gallery.{image}", rows, null, false);
            return;
        }
        MenuPanel.Clear(this);
    }
}
