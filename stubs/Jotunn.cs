/*
 * Stands in for Jotunn, the modding library the mod logs and registers its translations through. It is a plain
 * replacement, not Jotunn: the logger prints each line with its level, and the localization manager hands every
 * table it is given on to the game's Localization.
 */
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Logger
    {
        public static void LogDebug(object data) { Write("Debug", data); }
        public static void LogInfo(object data) { Write("Info", data); }
        public static void LogWarning(object data) { Write("Warning", data); }

        private static void Write(string level, object data) { Console.WriteLine("[" + level + "] " + data); }
    }
}

namespace Jotunn.Entities
{
    // One mod's translations.
    public class CustomLocalization
    {
        public void AddTranslation(in string language, Dictionary<string, string> tokenValue)
        {
            Localization.instance.AddWords(language, tokenValue);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly Entities.CustomLocalization m_localization = new Entities.CustomLocalization();

        public Entities.CustomLocalization GetLocalization() { return m_localization; }
    }
}
