/*
 * States a working companion reports, from plain work to problems such as a full chest or a
 * missing tool; JobWords turns each name into a $dva_state_ token.
 */
namespace DvergrAllies.Jobs
{
    public enum JobState
    {
        Idle = 0,
        Walking = 1,
        Working = 2,
        Hauling = 3,
        Depositing = 4,
        ChestFull = 5,
        ChestMissing = 6,
        ChestBusy = 7,
        Hungry = 8,
        ToolBroken = 9,
        ToolTooWeak = 10,
        NoTargets = 11,
        NoWater = 12,
        Defending = 13,
        NoTool = 14,
        Collecting = 15,
        CannotDoJob = 16,
        NoArrows = 17,
    }
}
