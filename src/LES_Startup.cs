/*
 * Applies all Harmony patches in this assembly once at game startup, then logs a confirmation.
 */
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI.Group;

namespace LivingEnemySettlements
{
    [StaticConstructorOnStartup]
    public static class LES_Startup
    {
        static LES_Startup()
        {
            // The Harmony ID must be unique among loaded mods.
            Harmony harmony = new Harmony("modauthor.livingenemysettlements");
            harmony.PatchAll();
            Log.Message("[Living Enemy Settlements] V4 loaded.");
        }
    }
}
