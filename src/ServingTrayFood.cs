/*
 * Holds three separate hooks. A placed item with ServingTrayFood has its particle renderer
 * disabled, and ShotiCookVisual hides its renderers while it sits under an ItemDrop. Shoti gives
 * the starter mix a 600-second fermentation by rewriting Fermenter.GetStatus. It also turns off
 * bonus yield when the next ready item on a cooking station is the bread.
 */
using HarmonyLib;
using UnityEngine;

namespace TelnoRo
{
    public sealed class ServingTrayFood : MonoBehaviour
    {
        [HarmonyPatch(typeof(ItemDrop), "MakePiece")]
        private static class PlacedParticles
        {
            private static void Postfix(ItemDrop __instance)
            {
                if (!__instance.GetComponent<ServingTrayFood>()) return;
                var particles = __instance.GetComponent<ParticleSystemRenderer>();
                if (particles) particles.enabled = false;
            }
        }
    }

    public sealed class ShotiCookVisual : MonoBehaviour
    {
        private void Awake()
        {
            // True only when no ItemDrop exists in this object or its parents.
            var placed = !GetComponentInParent<ItemDrop>();
            // Passing true also reaches inactive children.
            foreach (var group in GetComponentsInChildren<LODGroup>(true)) group.enabled = placed;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = placed;
        }
    }

    public static class Shoti
    {
        public const string Mix = "SGC_ShotiStarterMix";
        public const string Starter = "SGC_ShotiStarter";
        public const string Dough = "SGC_ShotiDough";
        public const string Bread = "SGC_Shoti";

        public static float FermentationDuration(Fermenter station)
        {
            var view = station.GetComponent<ZNetView>();
            // The stored content is compared by the stable hash of the mix name; any other content
            // keeps the station's own duration.
            return view && view.IsValid() && view.GetZDO().GetInt(ZDOVars.s_content) == Mix.GetStableHashCode()
                ? 600f : station.m_fermentationDuration;
        }

        public static bool NextReadyIsShoti(CookingStation station)
        {
            var view = station.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            // Slots are scanned in order, skipping empty ones and those with status 0; the first
            // cooked or burnt slot decides, and the result is true only if that item is the bread.
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string item = view.GetZDO().GetString("slot" + i);
                if (item == "") continue;
                int status = view.GetZDO().GetInt("slotstatus" + i);
                if (status == 1 || status == 2) return item == Bread;
            }
            return false;
        }

        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        private static class YieldPatch
        {
            private static void Prefix(CookingStation __instance, out bool __state)
            {
                // The original flag is saved in __state so the finalizer can restore it.
                __state = __instance.m_canGiveBonusYield;
                if (NextReadyIsShoti(__instance)) __instance.m_canGiveBonusYield = false;
            }

            private static void Finalizer(CookingStation __instance, bool __state)
            {
                // A finalizer runs even if the original throws, so the flag is always restored.
                __instance.m_canGiveBonusYield = __state;
            }
        }

        [HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem")]
        private static class OwnerYieldPatch
        {
            private static void Prefix(CookingStation __instance, ref int __2)
            {
                // Harmony binds __2 to the original method's third argument by position; it is
                // forced to 1 when the next ready item is the bread.
                if (NextReadyIsShoti(__instance)) __2 = 1;
            }
        }

        [HarmonyPatch(typeof(Fermenter), "GetStatus")]
        private static class DurationPatch
        {
            /// <summary>
            /// Each ldfld of m_fermentationDuration becomes a call to FermentationDuration. The
            /// instance already on the stack becomes the static method's single argument, and a
            /// float is returned in its place.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
            {
                var field = AccessTools.Field(typeof(Fermenter), "m_fermentationDuration");
                var replacement = AccessTools.Method(typeof(Shoti), "FermentationDuration");
                bool replaced = false;
                foreach (var instruction in instructions)
                {
                    if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, field))
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = replacement;
                        replaced = true;
                    }
                    yield return instruction;
                }
                // Because this is an iterator, the exception is raised while Harmony enumerates
                // the rewritten code, which makes the patch fail instead of silently leaving the
                // duration unchanged.
                if (!replaced) throw new System.InvalidOperationException("Valheim fermenter duration lookup changed; Shoti timing patch could not be applied.");
            }
        }
    }
}
