/*
 * Runs LES_Startup's static constructor. It then checks that each TryStartCastOn overload declared
 * on Verb carries a Harmony patch owned by the mod's id, and that the loaded message was logged.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LivingEnemySettlements;
using Verse;
using Xunit;

public class StartupTests
{
    [Fact]
    public void StartupPatchesEveryTryStartCastOnAndLogsLoaded()
    {
        RuntimeHelpers.RunClassConstructor(typeof(LES_Startup).TypeHandle);

        // Matching by name alone means an overload without a patch makes the test fail.
        foreach (var method in AccessTools.GetDeclaredMethods(typeof(Verb)).Where(m => m.Name == "TryStartCastOn"))
        {
            Assert.Contains("modauthor.livingenemysettlements", Harmony.GetPatchInfo(method).Owners);
        }

        Assert.Contains(Log.Lines, l => l.Value == "[Living Enemy Settlements] V4 loaded.");
    }
}
