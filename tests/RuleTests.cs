/*
 * Checks the job rules and the small value types beside them without a world: the kind tables,
 * wear, fishing time and state text, the text formats that tools, chest keys and bags use and how
 * they are parsed back, the fish table, the per-sender rate limit, the timed skip list and the
 * English words. Each test calls the code with fixed inputs and compares against numbers or
 * strings worked out by hand. Parsers are fed malformed text to show that bad fields are skipped
 * or counted rather than thrown on.
 */
using System;
using DvergrAllies.Jobs;
using Xunit;

namespace DvergrAllies.Tests
{
    public class JobRuleTests
    {
        [Fact]
        public void KindsNeedToolChestArgAndCountAsWork()
        {
            // Fisher needs a tool and a chest but no argument; Guard counts as work but needs none
            // of the three.
            foreach (JobKind k in Enum.GetValues(typeof(JobKind)))
            {
                bool work = k == JobKind.Woodcutter || k == JobKind.Miner || k == JobKind.Fisher || k == JobKind.Hunter;
                Assert.Equal(work || k == JobKind.Guard, JobRules.IsWork(k));
                Assert.Equal(work, JobRules.NeedsTool(k));
                Assert.Equal(work, JobRules.NeedsChest(k));
                Assert.Equal(work && k != JobKind.Fisher, JobRules.NeedsArg(k));
            }
        }

        [Theory]
        [InlineData(JobKind.Woodcutter, "Axes", "an axe")]
        [InlineData(JobKind.Miner, "Pickaxes", "a pickaxe")]
        [InlineData(JobKind.Fisher, "Fishing", "a fishing rod")]
        [InlineData(JobKind.Hunter, "Bows", "a bow")]
        [InlineData(JobKind.Follow, null, "a tool")]
        public void ToolSkillPairsWithToolWord(JobKind k, string skill, string word)
        {
            // Follow has no tool skill, so ToolWord of null falls back to "a tool".
            Assert.Equal(skill, JobRules.ToolSkill(k));
            Assert.Equal(word, JobRules.ToolWord(JobRules.ToolSkill(k)));
        }

        [Fact]
        public void ShouldHaul_CapFloorNoTargetsAndEmpty()
        {
            // From the cases: reaching the second argument hauls; true hauls at 3 of 10; a second
            // argument of 0 hauls at 1; and 0 never hauls, even with true.
            Assert.False(JobRules.ShouldHaul(9, 10, false));
            Assert.True(JobRules.ShouldHaul(10, 10, false));
            Assert.True(JobRules.ShouldHaul(3, 10, true));
            Assert.True(JobRules.ShouldHaul(1, 0, false));
            Assert.False(JobRules.ShouldHaul(0, 0, true));
        }

        [Fact]
        public void AfterHit_NeverRepairsAndFloorsAtZero()
        {
            // Wear is subtracted, negative wear leaves the value unchanged, and the result floors
            // at 0, which counts as broken.
            Assert.Equal(7.5f, JobRules.AfterHit(10f, 2.5f));
            Assert.Equal(10f, JobRules.AfterHit(10f, -5f));
            Assert.Equal(0f, JobRules.AfterHit(3f, 5f));
            Assert.True(JobRules.Broken(JobRules.AfterHit(3f, 5f)));
        }

        [Fact]
        public void FishSeconds_FloorsAtFiveThenBaitHalves()
        {
            Assert.Equal(20f, JobRules.FishSeconds(20f, false));
            Assert.Equal(10f, JobRules.FishSeconds(20f, true));
            // The time is raised to 5 before bait halves it, so 3 becomes 5 and then 2.5 with
            // bait.
            Assert.Equal(5f, JobRules.FishSeconds(3f, false));
            Assert.Equal(2.5f, JobRules.FishSeconds(3f, true));
        }

        [Fact]
        public void StateText_CoversEveryState()
        {
            foreach (JobState s in Enum.GetValues(typeof(JobState)))
                Assert.NotEqual("?", JobRules.StateText(s));
            Assert.Equal("chest full", JobRules.StateText(JobState.ChestFull));
            // A value outside the enum gets "?", and no defined state does.
            Assert.Equal("?", JobRules.StateText((JobState)999));
        }
    }

    public class JobToolRuleTests
    {
        [Fact]
        public void FormatParse_RoundTripsExactly()
        {
            // Fields are prefab;quality;durability, and a third as durability comes back bit for
            // bit, so nothing is lost in the text.
            Assert.Equal("AxeIron;2;87.5", new JobTool { Prefab = "AxeIron", Quality = 2, Durability = 87.5f }.Format());
            var t = new JobTool { Prefab = "PickaxeBronze", Quality = 3, Durability = 1f / 3f };
            var back = JobTool.Parse(t.Format());
            Assert.Equal(t.Prefab, back.Prefab);
            Assert.Equal(t.Quality, back.Quality);
            Assert.Equal(t.Durability, back.Durability);
        }

        [Theory]
        [InlineData("Ax;e;1;5")]
        [InlineData(";1;5")]
        [InlineData("Axe;x;5")]
        [InlineData("Axe;1;y")]
        [InlineData("Axe;1;NaN")]
        [InlineData("Axe;1;Infinity")]
        public void Parse_RejectsMalformed(string s)
        {
            Assert.True(JobTool.Parse(s).IsEmpty);
        }

        [Fact]
        public void Parse_ClampsQualityAndDurability()
        {
            // Quality 0 is raised to 1 and negative durability to 0, while the prefab is kept.
            var t = JobTool.Parse("Axe;0;-3");
            Assert.Equal("Axe", t.Prefab);
            Assert.Equal(1, t.Quality);
            Assert.Equal(0f, t.Durability);
        }

        [Fact]
        public void Empty_FormatsAndParsesAsEmpty()
        {
            Assert.Equal("", default(JobTool).Format());
            Assert.True(JobTool.Parse("").IsEmpty);
            // A default tool formats as an empty string, and both an empty string and null parse
            // back as empty.
            Assert.True(JobTool.Parse(null).IsEmpty);
        }
    }

    public class ChestKeyRuleTests
    {
        [Fact]
        public void FormatParse_RoundTrips()
        {
            // A negative hash and fractional or large coordinates all survive the round trip.
            var k = new ChestKey { PrefabHash = -123, X = 1f / 3f, Y = -0.1f, Z = 1234.567f, Valid = true };
            var back = ChestKey.Parse(k.Format());
            Assert.True(back.Valid);
            Assert.Equal(k.PrefabHash, back.PrefabHash);
            Assert.Equal(k.X, back.X);
            Assert.Equal(k.Y, back.Y);
            Assert.Equal(k.Z, back.Z);
            Assert.Equal("", default(ChestKey).Format());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("1;2;3")]
        [InlineData("h;1;2;3")]
        [InlineData("1;a;2;3")]
        [InlineData("1;0;NaN;0")]
        [InlineData("1;0;0;Infinity")]
        public void Parse_RejectsInvalid(string s)
        {
            Assert.False(ChestKey.Parse(s).Valid);
        }

        [Fact]
        public void Matches_Within1_5mInclusiveAndSamePrefab()
        {
            var k = new ChestKey { PrefabHash = 7, Valid = true };
            // The key sits at the origin: 1, 1, 0.5 is exactly 1.5 m away and matches; 0.51 gives
            // about 1.503 m and does not.
            Assert.True(k.Matches(7, 1f, 1f, 0.5f));
            Assert.False(k.Matches(7, 1f, 1f, 0.51f));
            Assert.False(k.Matches(8, 0f, 0f, 0f));
            // An invalid key matches nothing, even at its own place.
            Assert.False(default(ChestKey).Matches(0, 0f, 0f, 0f));
        }
    }

    public class JobBagRuleTests
    {
        [Fact]
        public void Add_CapsAndMergesQuality0And1()
        {
            var b = new JobBag();
            // Add returns how many it took under the total cap of 20: 18, then 2 of 5, then 0 once
            // full.
            Assert.Equal(18, b.Add("Stone", 1, 18, 20));
            Assert.Equal(2, b.Add("Stone", 1, 5, 20));
            Assert.Equal(0, b.Add("Wood", 1, 1, 20));
            Assert.Equal(20, b.Total);

            b = new JobBag();
            // Quality 0 is stored as 1, so these two calls make one Resin entry of 3.
            b.Add("Resin", 0, 1, 100);
            b.Add("Resin", 1, 2, 100);
            var e = Assert.Single(b.Entries);
            Assert.Equal(1, e.Quality);
            Assert.Equal(3, e.Count);
        }

        [Fact]
        public void Add_RefusesSeparatorNames()
        {
            var b = new JobBag();
            // Colon and semicolon are the separators in Format, so names holding them, and empty
            // names, are refused.
            Assert.Equal(0, b.Add("a:b", 1, 1, 10));
            Assert.Equal(0, b.Add("a;b", 1, 1, 10));
            Assert.Equal(0, b.Add("", 1, 1, 10));
            Assert.True(b.IsEmpty);
        }

        [Fact]
        public void Remove_DropsZeroEntries()
        {
            var b = new JobBag();
            b.Add("Stone", 1, 3, 10);
            // Removing at quality 0 draws from the quality-1 entry; only what is there is removed
            // (2, then 1 of 5), and the emptied entry goes.
            Assert.Equal(2, b.Remove("Stone", 0, 2));
            Assert.Equal(1, b.Remove("Stone", 1, 5));
            Assert.True(b.IsEmpty);
            Assert.Equal(0, b.Remove("Stone", 1, 1));
        }

        [Fact]
        public void Count_SumsAcrossQualities()
        {
            var b = new JobBag();
            b.Add("Sword", 1, 1, 10);
            b.Add("Sword", 2, 2, 10);
            b.Add("Stone", 1, 4, 10);
            // Count adds 1 of quality 1 and 2 of quality 2 to give 3.
            Assert.Equal(3, b.Count("Sword"));
            Assert.Equal(7, b.Total);
        }

        [Fact]
        public void FormatParse_RoundTripsAndCountsSkipped()
        {
            var b = new JobBag();
            b.Add("Stone", 1, 3, 10);
            b.Add("Sword", 2, 1, 10);
            // Entries are prefab:quality:count joined by semicolons.
            Assert.Equal("Stone:1:3;Sword:2:1", b.Format());
            Assert.Equal(b.Format(), JobBag.Parse(b.Format(), out int none).Format());
            Assert.Equal(0, none);

            // Skipped are bad, :1:2, X:q:1, A:1:x and Y:1:0, five in all; the empty segment is not
            // counted, and W:0:2 is kept as quality 1.
            var p = JobBag.Parse("Stone:1:3;bad;:1:2;X:q:1;A:1:x;Y:1:0;;W:0:2", out int skipped);
            Assert.Equal(5, skipped);
            Assert.Equal("Stone:1:3;W:1:2", p.Format());
            Assert.True(JobBag.Parse("", out skipped).IsEmpty);
            Assert.Equal(0, skipped);
        }

        [Fact]
        public void Describe_GroupsPerPrefab()
        {
            var b = new JobBag();
            // An empty bag reads "nothing"; Resin's two qualities add up to 5, and the optional
            // function rewrites each name.
            Assert.Equal("nothing", b.Describe());
            b.Add("Resin", 1, 4, 100);
            b.Add("Stone", 1, 3, 100);
            b.Add("Resin", 2, 1, 100);
            Assert.Equal("Resin x5, Stone x3", b.Describe());
            Assert.Equal("RESIN x5, STONE x3", b.Describe(s => s.ToUpperInvariant()));
        }
    }

    public class FishTableRuleTests
    {
        [Fact]
        public void Parse_ReadsGroupsAndCountsMalformed()
        {
            // Spaces and empty fish entries are dropped; NoColon, :Fish and a Mead group with no
            // fish make the 3 skipped, and the trailing empty segment is not counted.
            var t = FishTable.Parse(" Ocean : Herring, Cod ,; Swamp:Pike;NoColon;:Fish;Mead: , ;", out int skipped);
            Assert.Equal(3, skipped);
            Assert.Equal(2, t.Biomes);
            Assert.Equal(new[] { "Herring", "Cod" }, t.For("Ocean"));
            Assert.Equal(new[] { "Pike" }, t.For("Swamp"));
        }

        [Fact]
        public void Parse_LaterGroupReplaces()
        {
            // Biome names ignore case, so the second group replaces the first rather than adding a
            // biome.
            var t = FishTable.Parse("Ocean:A,B;ocean:C", out _);
            Assert.Equal(1, t.Biomes);
            Assert.Equal(new[] { "C" }, t.For("Ocean"));
        }

        [Fact]
        public void For_IgnoresCaseAndUnknownIsEmpty()
        {
            var t = FishTable.Parse("Ocean:A", out _);
            Assert.Equal(new[] { "A" }, t.For("OCEAN"));
            Assert.Empty(t.For("Plains"));
            // An unknown or null biome gives an empty list, not null.
            Assert.Empty(t.For(null));
        }

        [Fact]
        public void Roll_ClampsAndPicksByFloor()
        {
            var t = FishTable.Parse("Ocean:A,B,C", out _);
            // The pick is floor(r × 3): 0.33 gives 0.99, so A; 0.34 gives 1.02, so B; below 0
            // clamps to A; 1.0 and above clamp to C; an unknown biome gives null.
            Assert.Equal("A", t.Roll("Ocean", 0.33));
            Assert.Equal("B", t.Roll("Ocean", 0.34));
            Assert.Equal("A", t.Roll("Ocean", -1));
            Assert.Equal("C", t.Roll("Ocean", 1.0));
            Assert.Equal("C", t.Roll("Ocean", 5));
            Assert.Null(t.Roll("Plains", 0.5));
        }
    }

    public class RateLimiterRuleTests
    {
        [Fact]
        public void Allow_PerSenderWindowRenewedAfterOneSecond()
        {
            // Each sender may send 3 per window: the fourth at 0.6 is refused, sender 2 has its
            // own count, and the window renews exactly at 1.0.
            var r = new RateLimiter(3);
            Assert.True(r.Allow(1, 0.0));
            Assert.True(r.Allow(1, 0.2));
            Assert.True(r.Allow(1, 0.4));
            Assert.False(r.Allow(1, 0.6));
            Assert.True(r.Allow(2, 0.6));
            Assert.False(r.Allow(1, 0.999));
            Assert.True(r.Allow(1, 1.0));
        }

        [Fact]
        public void Limit_FloorsAtOne()
        {
            // A limit of 0 is raised to 1.
            var r = new RateLimiter(0);
            Assert.True(r.Allow(1, 0.0));
            Assert.False(r.Allow(1, 0.5));
            Assert.True(r.Allow(1, 1.0));
        }
    }

    public class SkipListRuleTests
    {
        [Fact]
        public void IsSkipped_UntilExpiryThenRemoved()
        {
            var s = new SkipList();
            // An entry skipped at 10 for 5 lasts until 15, exclusive; a null key is ignored, so
            // Count is 1.
            s.Skip("a", 10, 5);
            s.Skip(null, 10, 5);
            Assert.True(s.IsSkipped("a", 14.9));
            Assert.False(s.IsSkipped("b", 11));
            Assert.False(s.IsSkipped(null, 11));
            Assert.Equal(1, s.Count);
            Assert.False(s.IsSkipped("a", 15));
            // The first check at or past the expiry also removes the entry.
            Assert.Equal(0, s.Count);
        }

        [Fact]
        public void Skip_NegativeDurationIsZero()
        {
            var s = new SkipList();
            // A negative duration counts as 0, so the entry has already expired at 10.
            s.Skip("a", 10, -3);
            Assert.False(s.IsSkipped("a", 10));
        }
    }

    public class JobWordRuleTests
    {
        [Fact]
        public void Kind_ResolvesToEnglish()
        {
            Assert.Equal("Woodcutter", JobWords.Kind(JobKind.Woodcutter));
            // A result that still starts with $ is taken to mean the word has no English text.
            foreach (JobKind k in Enum.GetValues(typeof(JobKind)))
                Assert.False(JobWords.Kind(k).StartsWith("$"), k + " has no English text");
        }

        [Fact]
        public void State_ResolvesToEnglish()
        {
            Assert.Equal("chest full", JobWords.State(JobState.ChestFull));
            foreach (JobState s in Enum.GetValues(typeof(JobState)))
                Assert.False(JobWords.State(s).StartsWith("$"), s + " has no English text");
        }

        [Fact]
        public void Tool_TokensResolveAndMatchToolWord()
        {
            Assert.Equal("$dva_tool_bow", JobWords.ToolToken("Bows"));
            // The skill name is matched with its case, so "bows" and null both fall back to the
            // any-tool word.
            Assert.Equal("$dva_tool_any", JobWords.ToolToken("bows"));
            Assert.Equal("$dva_tool_any", JobWords.ToolToken(null));
            // For every kind, the English tool word agrees with JobRules.ToolWord for that kind's
            // skill.
            foreach (JobKind k in Enum.GetValues(typeof(JobKind)))
                Assert.Equal(JobRules.ToolWord(JobRules.ToolSkill(k)), JobWords.Tool(JobRules.ToolSkill(k)));
        }
    }
}
