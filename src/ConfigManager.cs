/*
 * Holds every setting the mod reads, bound once at startup to the plug-in's BepInEx config file,
 * so an edited file takes effect at the next start and a value set in game (the menu position) is
 * written back. Also the two log helpers that tag job and AI lines.
 */
using BepInEx.Configuration;

namespace DvergrAllies
{
    // The settings, by section. Distances are metres on the ground, times are seconds of game time.
    public static class ConfigManager
    {
        // General
        public static ConfigEntry<bool> EnableJobs;
        public static ConfigEntry<bool> OnlyTamerCanAssign;
        public static ConfigEntry<int> MaxWorkersPerPlayer;
        public static ConfigEntry<bool> HungryWorkersStop;

        // Leash
        public static ConfigEntry<float> MaxFollowLeash;
        public static ConfigEntry<float> GuardRadius;
        public static ConfigEntry<bool> FleeWhenHurtAndStuck;
        public static ConfigEntry<float> DefendRange;

        // Jobs
        public static ConfigEntry<float> WorkRadius;
        public static ConfigEntry<float> OreSearchRadius;
        public static ConfigEntry<float> HuntRadius;
        public static ConfigEntry<int> CarryLimit;
        public static ConfigEntry<float> SkipTime;
        public static ConfigEntry<float> RockHealthCap;
        public static ConfigEntry<float> ChestRetry;

        // Fishing
        public static ConfigEntry<float> FishInterval;
        public static ConfigEntry<string> FishTable;

        // Menu
        public static ConfigEntry<bool> ShowWorkRing;
        public static ConfigEntry<bool> ShowChestBeam;
        public static ConfigEntry<float> JobMenuX;
        public static ConfigEntry<float> JobMenuY;

        // Biome names as Heightmap.Biome spells them, fish as the game's item prefabs.
        private const string DefaultFishTable =
            "Meadows:Fish1;BlackForest:Fish2;Swamp:Fish5;Mountain:Fish4_cave;Plains:Fish7;" +
            "Ocean:Fish3,Fish6,Fish8,Fish12;Mistlands:Fish9;DeepNorth:Fish10;AshLands:Fish11";

        /// <summary>
        /// Must run before any entry's Value is read, because the fields stay null until then; the
        /// plug-in's Awake calls it first. A key found in the file takes the file's value. A
        /// missing key takes its default and saves the file again, so a first run writes the
        /// settings out one Bind at a time.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            // The section and key strings are what the file stores. Renaming one loses the old
            // line's value: the old key is never bound, the next save writes only bound entries,
            // and the new key starts from its default.
            EnableJobs = config.Bind("General", "EnableJobs", true,
                "Tamed Dvergr take jobs: Alt+E on one opens its job menu. Off, they only follow and stay.");
            OnlyTamerCanAssign = config.Bind("General", "OnlyTamerCanAssign", true,
                "Only the player who gave a Dvergr its job may give it another.");
            MaxWorkersPerPlayer = config.Bind("General", "MaxWorkersPerPlayer", 5,
                "How many Dvergr one player may have at work at once; 0 means no limit.");
            HungryWorkersStop = config.Bind("General", "HungryWorkersStop", false,
                "A hungry Dvergr downs tools until it is fed.");

            // Floats are read with the invariant culture, so "MaxFollowLeash = 30,5" in the file
            // fails to read and the leash stays 30.
            MaxFollowLeash = config.Bind("Leash", "MaxFollowLeash", 30f,
                "Metres a tamed Dvergr may stray from its leader or post before it drops its fight and goes back; 0 turns the leash off.");
            GuardRadius = config.Bind("Leash", "GuardRadius", 15f,
                "Metres a guard may go from its post (its leash while on Guard).");
            FleeWhenHurtAndStuck = config.Bind("Leash", "FleeWhenHurtAndStuck", false,
                "A tamed Dvergr that is hurt and cannot reach its foe runs off, as a wild one does.");
            DefendRange = config.Bind("Leash", "DefendRange", 20f,
                "Metres: a worker lets go of a foe farther than this that has not hurt it for 10 seconds.");

            WorkRadius = config.Bind("Jobs", "WorkRadius", 20f,
                "Metres around the post a woodcutter works; a drop chest must stand this near the post.");
            OreSearchRadius = config.Bind("Jobs", "OreSearchRadius", 20f,
                "Metres around the post a miner looks for its ore.");
            HuntRadius = config.Bind("Jobs", "HuntRadius", 40f,
                "Metres around the post a hunter looks for its game.");
            // Text that does not read as the entry's type keeps the default: "CarryLimit = 30.5"
            // fails the int read and stays 30.
            CarryLimit = config.Bind("Jobs", "CarryLimit", 30,
                "How many items a worker gathers before it hauls them to its chest.");
            SkipTime = config.Bind("Jobs", "SkipTime", 60f,
                "Seconds a worker leaves a target alone after giving up on it.");
            RockHealthCap = config.Bind("Jobs", "RockHealthCap", 1000f,
                "A miner passes over rocks with more health than this (hit points).");
            ChestRetry = config.Bind("Jobs", "ChestRetry", 10f,
                "Seconds a worker waits before it tries its chest again (full, missing or in use).");

            FishInterval = config.Bind("Fishing", "FishInterval", 20f,
                "Seconds between catches, 5 at least; bait from the chest halves it.");
            // One string in the file: biome entries are split by ';', the biome name comes before
            // ':', and its fish are split by ','. With the default table, Ocean lists four fish
            // and every other biome one.
            FishTable = config.Bind("Fishing", "FishTable", DefaultFishTable,
                "What a fisher catches by the biome of its water: Biome:Fish,Fish;Biome:Fish (the game's biome and fish prefab names).");

            ShowWorkRing = config.Bind("Menu", "ShowWorkRing", true,
                "A ring on the ground shows the job's reach around the post while you order.");
            ShowChestBeam = config.Bind("Menu", "ShowChestBeam", true,
                "A beam runs from a worker to its drop chest while you order and while you look at it.");
            // With JobMenuY, these are the entries set at run time. -1 is the centring sentinel,
            // and each set of Value rewrites the whole settings file, because ConfigEntry's setter
            // calls Save.
            JobMenuX = config.Bind("Menu", "JobMenuX", -1f,
                "Pixels from the screen's left edge to the job menu; -1 centres it. Written when you drag the menu.");
            JobMenuY = config.Bind("Menu", "JobMenuY", -1f,
                "Pixels from the screen's top edge to the job menu; -1 centres it. Written when you drag the menu.");
        }

        /// <summary>
        /// The [Jobs] prefix lets job lines, among them the running totals DvergrStatsStore
        /// reports, be picked out of the shared log.
        /// </summary>
        public static void LogJobs(string message)
        {
            Jotunn.Logger.LogInfo("[Jobs] " + message);
        }

        /// <summary>
        /// Does the same as LogJobs, under the [AI] tag.
        /// </summary>
        public static void LogAI(string message)
        {
            Jotunn.Logger.LogInfo("[AI] " + message);
        }
    }
}
