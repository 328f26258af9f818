/*
 * Job kinds a companion can take; JobWords derives tokens from these names.
 */
namespace DvergrAllies.Jobs
{
    public enum JobKind
    {
        None = 0,
        Follow = 1,
        Stay = 2,
        Guard = 3,
        Woodcutter = 4,
        Miner = 5,
        Fisher = 6,
        Hunter = 7,
    }
}
