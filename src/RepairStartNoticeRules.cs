/*
 * Reports true when a valid, active combination of room, stage, player and item first appears or
 * any part of it changes. An inactive or incomplete observation clears the stored references, so
 * the same combination reports again once it is valid.
 */
namespace GuestMedic;

internal sealed class RepairStartNoticeRules
{
    object room;
    object stage;
    object player;
    object item;

    internal bool Observe(object currentRoom, object currentStage, object currentPlayer, object currentItem, bool active)
    {
        bool valid = active && currentRoom != null && currentStage != null && currentPlayer != null && currentItem != null;
        bool changed = valid && (room != currentRoom || stage != currentStage || player != currentPlayer || item != currentItem);
        room = valid ? currentRoom : null;
        stage = valid ? currentStage : null;
        player = valid ? currentPlayer : null;
        item = valid ? currentItem : null;
        return changed;
    }
}
