/*
 * Replaces the cooking station's own update with a coal-driven timer, but only on stations that
 * also carry a Makali component. Harmony prefixes send UpdateCooking and the fuel and item RPCs to
 * Tick. On the owning peer, Tick reads six slot names and progress values from the ZDO and runs
 * MakaliTiming.Advance on them. It writes the results back only when cooking time was actually
 * used. Every peer with a valid view then refreshes the fire visual, the sizzle audio and the
 * hover text from the shared ZDO, and stations without Makali keep their original behaviour.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TelnoRo
{
    /// <summary>Deterministically advances charcoal and skewer progress in the vanilla cooking station.</summary>
    public sealed class Makali : MonoBehaviour
    {
        /// <summary>
        /// Resolved by name once, when the type is initialised, and called on the station through
        /// reflection; each result is cast to the type the caller expects.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Delta = AccessTools.Method(typeof(CookingStation), "GetDeltaTime");
        private static readonly System.Reflection.MethodInfo FuelGet = AccessTools.Method(typeof(CookingStation), "GetFuel");
        private static readonly System.Reflection.MethodInfo FuelSet = AccessTools.Method(typeof(CookingStation), "SetFuel");
        private static readonly System.Reflection.MethodInfo Visual = AccessTools.Method(typeof(CookingStation), "UpdateVisual");
        private static readonly System.Reflection.MethodInfo Hover = AccessTools.Method(typeof(CookingStation), "HoverText");
        private CookingStation station;
        private ZNetView view;
        /// <summary>
        /// Calls GetFuel on every read, so after a SetFuel earlier in the same Tick it returns the
        /// updated amount.
        /// </summary>
        public float Fuel => (float)FuelGet.Invoke(Station, null);
        /// <summary>
        /// Unity's bool test treats a missing or destroyed component as false, so the lookup
        /// repeats until a component is found.
        /// </summary>
        private CookingStation Station => station ? station : station = GetComponent<CookingStation>();
        private ZNetView View => view ? view : view = GetComponent<ZNetView>();
        /// <summary>
        /// Only the ZDO owner advances timing; other peers just render what the owner wrote.
        /// </summary>
        public bool Owner => View && View.IsValid() && View.IsOwner();

        public void Tick()
        {
            if (!View || !View.IsValid()) return;
            var cookingStation = Station;
            var zdo = View.GetZDO();
            if (Owner)
            {
                float elapsed = (float)Delta.Invoke(cookingStation, null);
                var items = new string[6];
                var progress = new float[6];
                // The same key is read twice, once as a string (the item name) and once as a float
                // (the cooking progress).
                for (int i = 0; i < 6; i++) { items[i] = zdo.GetString("slot" + i); progress[i] = zdo.GetFloat("slot" + i); }
                float coal = Fuel;
                // Advance changes coal, items and progress in place and returns the seconds of
                // cooking it applied.
                float consumed = MakaliTiming.Advance(elapsed, ref coal, items, progress);
                // With zero consumption (no coal, no skewers or no elapsed time) the ZDO is not
                // written at all.
                if (consumed > 0)
                {
                    FuelSet.Invoke(cookingStation, new object[] { coal });
                    for (int i = 0; i < 6; i++)
                    {
                        // Read before it is overwritten so that the effects below fire only on a
                        // change of item.
                        string previous = zdo.GetString("slot" + i);
                        zdo.Set("slot" + i, items[i]); zdo.Set("slot" + i, progress[i]);
                        // 2 marks a burnt slot and 1 a cooked one; NextReadyIsShoti treats either
                        // value as a ready item.
                        zdo.Set("slotstatus" + i, items[i] == "Coal" ? 2 : items[i] == "SGC_Mtsvadi" ? 1 : 0);
                        if (previous != items[i])
                        {
                            if (items[i] == "SGC_Mtsvadi") cookingStation.m_doneEffect.Create(cookingStation.m_slots[i].position, Quaternion.identity);
                            else if (items[i] == "Coal") cookingStation.m_overcookedEffect.Create(cookingStation.m_slots[i].position, Quaternion.identity);
                        }
                    }
                }
            }
            // The fire is shown lit whenever any coal remains.
            Visual.Invoke(cookingStation, new object[] { Fuel > 0 });
            for (int i = 0; i < cookingStation.m_slots.Length; i++)
            {
                var audio = cookingStation.m_slots[i].GetComponent<AudioSource>();
                if (audio && audio.isActiveAndEnabled)
                {
                    // Only raw skewers sizzle; a cooked skewer is silent even though it keeps
                    // progressing toward burnt.
                    bool sizzling = Fuel > 0 && zdo.GetString("slot" + i) == "SGC_MtsvadiRaw";
                    audio.mute = !sizzling;
                    if (sizzling && !audio.isPlaying) audio.Play();
                    else if (!sizzling && audio.isPlaying) audio.Stop();
                }
            }
            // HoverText is postfixed by HoverPatch, so this text already includes StatusText.
            if (cookingStation.m_addFoodSwitch) cookingStation.m_addFoodSwitch.m_hoverText = (string)Hover.Invoke(cookingStation, null);
        }

        public string StatusText()
        {
            if (!View || !View.IsValid()) return "";
            int skewers = 0, cooked = 0, burnt = 0;
            for (int i = 0; i < 6; i++)
            {
                string item = View.GetZDO().GetString("slot" + i);
                if (item == "SGC_MtsvadiRaw") skewers++;
                else if (item == "SGC_Mtsvadi") cooked++;
                else if (item == "Coal") burnt++;
            }
            // Example: 2 raw, 1 cooked, 1 burnt and no fuel gives "Skewers: 4/6 | Ready: 1 |
            // Burnt: 1" and "Coal: 0.0/10", plus the paused note because raw plus cooked is 3.
            return "\nSkewers: " + (skewers + cooked + burnt) + "/6 | Ready: " + cooked + (burnt > 0 ? " | Burnt: " + burnt : "") +
                "\nCoal: " + Fuel.ToString("0.0") + "/10" + (Fuel <= 0 && skewers + cooked > 0 ? " — paused; add coal on the left" : "");
        }

        /// <summary>
        /// Returning false skips the original UpdateCooking entirely for Makali stations.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static class CookingPatch
        {
            private static bool Prefix(CookingStation __instance)
            {
                var makali = __instance.GetComponent<Makali>();
                if (!makali) return true;
                makali.Tick();
                return false;
            }
        }

        [HarmonyPatch(typeof(CookingStation), "SetSlotVisual")]
        private static class SmokePatch
        {
            private static void Prefix(CookingStation __instance, string item, ref bool fireLit)
            {
                // Slot fire visuals stay lit only on raw skewers; cooked and burnt slots get
                // fireLit false.
                if (__instance.GetComponent<Makali>()) fireLit = fireLit && item == "SGC_MtsvadiRaw";
            }
        }

        [HarmonyPatch(typeof(CookingStation), "HoverText")]
        private static class HoverPatch
        {
            private static void Postfix(CookingStation __instance, ref string __result)
            {
                var makali = __instance.GetComponent<Makali>();
                if (makali) __result += makali.StatusText();
            }
        }

        /// <summary>
        /// A single prefix covers all four mutating methods listed in TargetMethods.
        /// </summary>
        [HarmonyPatch]
        private static class MutationPatch
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(CookingStation), "RPC_AddFuel");
                yield return AccessTools.Method(typeof(CookingStation), "RPC_AddItem");
                yield return AccessTools.Method(typeof(CookingStation), "RPC_RemoveDoneItem");
                yield return AccessTools.Method(typeof(CookingStation), "DropAllItems");
            }

            private static bool Prefix(CookingStation __instance, System.Reflection.MethodBase __originalMethod, object[] __args)
            {
                var makali = __instance.GetComponent<Makali>();
                if (!makali) return true;
                // Non-owners drop the call, and Tick runs first so the change applies to
                // up-to-date fuel and progress.
                if (!makali.Owner) return false;
                makali.Tick();
                if (__originalMethod.Name == "RPC_AddFuel")
                {
                    // Above 9 coal the added coal is spawned back as an item and the original does
                    // not run; for example, at fuel 9.5 a new coal is refunded.
                    if (makali.Fuel > 9f) { makali.Refund("Coal"); return false; }
                }
                else if (__originalMethod.Name == "RPC_AddItem")
                {
                    // __args[1] is read as the item name; anything other than the raw skewer
                    // returns without running the original.
                    if ((string)__args[1] != "SGC_MtsvadiRaw") return false;
                    bool free = false;
                    for (int i = 0; i < 6; i++)
                        if (makali.View.GetZDO().GetString("slot" + i) == "") free = true;
                    // A slot counts as free when its name is empty; when no slot is free, the
                    // skewer is spawned back.
                    if (!free) { makali.Refund("SGC_MtsvadiRaw"); return false; }
                }
                return true;
            }
        }

        public void Refund(string id)
        {
            // An unknown id yields no prefab, so nothing is spawned.
            var prefab = ZNetScene.instance.GetPrefab(id);
            if (prefab) UnityEngine.Object.Instantiate(prefab, Station.m_spawnPoint.position, Quaternion.identity);
        }
    }

    public static class MakaliTiming
    {
        public const string Raw = "SGC_MtsvadiRaw";
        public const string Cooked = "SGC_Mtsvadi";
        /// <summary>
        /// A skewer is cooked at 45 seconds of accumulated progress and burnt at 90; one coal
        /// covers 180 seconds of cooking.
        /// </summary>
        public const float CookSeconds = 45f;
        public const float BurnSeconds = 90f;
        public const float SecondsPerCoal = 180f;

        public static float Advance(float elapsed, ref float coal, string[] items, float[] progress)
        {
            // The longest time any skewer still needs to burn; once every skewer has burnt this
            // stays 0, and no coal is used.
            float minimumNeed = 0;
            for (int i = 0; i < items.Length; i++)
                if (items[i] == Raw || items[i] == Cooked) minimumNeed = Math.Max(minimumNeed, BurnSeconds - progress[i]);
            // Takes the smallest of elapsed time, the time the coal can cover and minimumNeed,
            // floored at 0. Example: elapsed 2, coal 0.005 (0.9 s) and a skewer at 89.5 (needing
            // 0.5) give 0.5.
            float consumed = Math.Max(0, Math.Min(Math.Max(0, elapsed), Math.Min(Math.Max(0, coal) * SecondsPerCoal, minimumNeed)));
            // For that example, 0.5 / 180 ≈ 0.0028 coal is removed.
            coal = Math.Max(0, coal - consumed / SecondsPerCoal);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != Raw && items[i] != Cooked) continue;
                // Every skewer advances by the same amount, capped at 90; cooked skewers keep
                // going until they burn.
                progress[i] = Math.Min(BurnSeconds, progress[i] + consumed);
                // Burnt is checked first; for example, progress 44 + 2 = 46 becomes Cooked.
                if (progress[i] >= BurnSeconds) items[i] = "Coal";
                else if (progress[i] >= CookSeconds) items[i] = Cooked;
            }
            return consumed;
        }
    }
}
