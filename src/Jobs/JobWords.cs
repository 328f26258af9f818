/*
 * Turns job kinds, states and skill names into $dva_ tokens and resolves them through
 * DvergrText.L. Enum names are lowercased, so JobKind.Woodcutter becomes "$dva_job_woodcutter",
 * and renaming an enum member changes its token.
 */
using System;

namespace DvergrAllies.Jobs
{
    /// JobWords
    /// Tokens for the job names and the states, so nothing here holds an English literal.

    public static class JobWords
    {
        public static string Kind(JobKind k) { return DvergrText.L("$dva_job_" + k.ToString().ToLowerInvariant()); }
        public static string State(JobState s) { return DvergrText.L("$dva_state_" + s.ToString().ToLowerInvariant()); }

        /// ToolToken: the tool a skill implies, as a token.
        public static string ToolToken(string skill)
        {
            // Matching is exact and case-sensitive; any other skill, null included, falls through
            // to the any-tool token.
            switch (skill)
            {
                case "Axes":      return "$dva_tool_axe";
                case "Pickaxes":  return "$dva_tool_pickaxe";
                case "Fishing":   return "$dva_tool_rod";
                case "Bows":      return "$dva_tool_bow";
                default:          return "$dva_tool_any";
            }
        }

        public static string Tool(string skill) { return DvergrText.L(ToolToken(skill)); }
    }
}
