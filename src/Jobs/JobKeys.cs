/*
 * Holds integer keys, each hashed once from a fixed string when the class is first used, so every
 * part of the mod reads and writes job data under identical keys.
 */
namespace DvergrAllies.Jobs
{
    // Shared ZDO keys for the job/automation system.
    public static class JobKeys
    {
        /// <summary>
        /// Renaming any of these strings yields a different key, so values already stored under the
        /// old name are no longer read back.
        /// </summary>
        public static readonly int Job         = "dvergr_job".GetStableHashCode();
        public static readonly int Arg         = "dvergr_job_arg".GetStableHashCode();
        public static readonly int Post        = "dvergr_job_post".GetStableHashCode();
        public static readonly int Chest       = "dvergr_job_chest".GetStableHashCode();
        public static readonly int Tool        = "dvergr_job_tool".GetStableHashCode();
        public static readonly int Bag         = "dvergr_job_bag".GetStableHashCode();
        public static readonly int State       = "dvergr_job_state".GetStableHashCode();
        public static readonly int Tamer       = "dvergr_job_tamer".GetStableHashCode();
        public static readonly int ToolPending = "dvergr_job_toolpend".GetStableHashCode();
        public static readonly int ToolFrom    = "dvergr_job_toolfrom".GetStableHashCode();
    }
}
