/*
 * The start: the host loads the plug-in as BepInEx would, and a Dvergr spawned in the world carries
 * the mod's tameable and job components.
 */
using DvergrAllies.Jobs;
using UnityEngine;
using Xunit;

namespace DvergrAllies.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsAndDvergrCarryItsParts()
        {
            using (var w = new World())
            {
                w.Run("spawn Dverger 2 0", "tame", "look");
                var dverger = World.Nearest<DvergrJobs>(Vector3.zero);
                Assert.NotNull(dverger);
                Assert.NotNull(dverger.GetComponent<DvergrTameable>());
                Assert.True(dverger.GetComponent<Tameable>().IsTamed());
                Assert.Contains("Dvergr ( Tame, Happy )", w.Said());
            }
        }
    }
}
