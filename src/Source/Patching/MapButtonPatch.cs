/*
 * Adds a switch to the start-game difficulty panel that chooses between the stage list from the
 * panel's data and a fixed four-stage list built from this mod's stages. Each time the panel
 * shows, the Harmony postfix calls InjectToggleButton. On the first showing it clones the panel's
 * RandomResult switch; on later showings it reuses that copy. Both paths sync the switch to the
 * static UseStSMap flag, replace its listener, and at once write the chosen stage array into the
 * panel's private _stages field. Every later flip of the switch repeats that write.
 */
using System;
using HarmonyLib;
using LBoL.Presentation.UI;
using LBoL.Presentation.UI.Panels;
using LBoL.Presentation.UI.Widgets;
using LBoL.Presentation.UI.ExtraWidgets;
using LBoL.Presentation.I10N;
using LBoL.Core;
using LBoL.EntityLib.Stages.NormalStages;
using LBoLEntitySideloader;
using LBoLEntitySideloader.Entities;
using LBoLEntitySideloader.Attributes;
using LBoLEntitySideloader.Resource;
using StsMap.Source.Stages;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StsMap.Source.Patching
{
    internal class MapButtonPatch
    {
        /// <summary>
        /// Static, so the choice survives the panel being hidden and reshown; it starts off, which
        /// means the vanilla stages apply until the switch is turned on.
        /// </summary>
        internal static bool UseStSMap = false;

        private static void InjectToggleButton(StartGamePanel panel, StartGameData data)
        {
            var mainRoot = panel.transform.Find("DifficultyPanel/MainRoot");
            if (mainRoot == null)
            {
                BepinexPlugin.log.LogWarning("StS Map Mod: DifficultyPanel/MainRoot not found.");
                return;
            }

            // Captured on every showing, so turning the switch off restores the stage factory that
            // the current StartGameData supplies.
            var vanillaFunc = data.StagesCreateFunc;

            // Reinject: if the toggle already exists, just fix its listener and
            // recompute the stages — no new button created.
            var existing = mainRoot.Find("StSMapToggle");
            // Returning here avoids a second clone on repeated showings; the listener is still
            // replaced because the old one captured the previous showing's stage function.
            if (existing != null)
            {
                var sw = existing.GetComponent<SwitchWidget>();
                if (sw != null)
                {
                    sw.SetValueWithoutNotifier(UseStSMap, true);
                    RewireListener(sw, panel, vanillaFunc);
                    ApplyToggle(panel, UseStSMap, vanillaFunc);
                }
                return;
            }

            // Clone RandomResult for the toggle layout
            var randomResult = mainRoot.Find("RandomResult");
            if (randomResult == null)
            {
                BepinexPlugin.log.LogWarning("StS Map Mod: RandomResult not found.");
                return;
            }

            var toggleGo = UnityEngine.Object.Instantiate(randomResult.gameObject, mainRoot);
            toggleGo.name = "StSMapToggle";

            var rt  = toggleGo.GetComponent<RectTransform>();
            var posOn  = new Vector3(9.7294f,  -4.7611f, 10f);
            var posOff = new Vector3(5.9873f,  -4.7611f, 10f);
            // Places the copy one step past the off position, moving away from the on position: x
            // = 5.9873 + (5.9873 - 9.7294) = 2.2452, while y stays -4.7611 and z stays 10.
            rt.position = posOff + (posOff - posOn);

            var textOn = toggleGo.transform.Find("TextRoot/TextOn");
            if (textOn != null)
            {
                textOn.GetComponent<LocalizedText>().key = "StartGame.StsMapOn";
                // The localizer is disabled so that it does not overwrite the fixed English text
                // set on the next line.
                textOn.GetComponent<LocalizedText>().enabled = false;
                textOn.GetComponent<TextMeshProUGUI>().text  = "Sts Map Enabled";
            }
            else
                BepinexPlugin.log.LogWarning("Text on not found!");
            var textOff = toggleGo.transform.Find("TextRoot/TextOff");
            if (textOff != null)
            {
                textOff.GetComponent<LocalizedText>().key    = "StartGame.StsMapOff";
                textOff.GetComponent<LocalizedText>().enabled = false;
                textOff.GetComponent<TextMeshProUGUI>().text = "Sts Map Disabled";
            }
            else
                BepinexPlugin.log.LogWarning("Text off not found!");

            var tooltip = toggleGo.GetComponent<SimpleTooltipSource>();
            if (tooltip != null) tooltip.SetDirect("StS Map", "Use the Slay the Spire-style map generator.");

            var toggleSwitch = toggleGo.GetComponent<SwitchWidget>();
            if (toggleSwitch != null)
            {
                toggleSwitch.SetValueWithoutNotifier(UseStSMap, true);
                RewireListener(toggleSwitch, panel, vanillaFunc);
                ApplyToggle(panel, UseStSMap, vanillaFunc);
            }

            BepinexPlugin.log.LogInfo("StS Map Mod: toggle button injected.");
        }

        private static void RewireListener(SwitchWidget sw,
                                           StartGamePanel panel,
                                           Func<Stage[]> vanillaFunc)
        {
            // Clearing first leaves exactly one listener, so repeated showings do not stack
            // handlers that each rewrite _stages.
            sw.onToggleChanged.RemoveAllListeners();
            sw.AddListener(new UnityEngine.Events.UnityAction<bool>(isOn =>
            {
                UseStSMap = isOn;
                BepinexPlugin.log.LogInfo("StS Map Mod: toggle " + (isOn ? "ON" : "OFF"));
                ApplyToggle(panel, isOn, vanillaFunc);
            }));
        }

        private static void ApplyToggle(StartGamePanel panel,
                                        bool isOn,
                                        Func<Stage[]> vanillaFunc)
        {
            Stage[] vanillaStages = vanillaFunc();
            // When the switch is on, the list holds two StS stages, then the StS lake stage marked
            // as the normal final, then the game's FinalStage marked as the true-end final.
            Stage[] stages = isOn
                ? new Stage[]
                {
                    Library.CreateStage<BambooForestStS>(),
                    Library.CreateStage<XuanwuRavineSts>(),
                    Library.CreateStage<WindGodLakeSts>().AsNormalFinal(),
                    Library.CreateStage<LBoL.EntityLib.Stages.NormalStages.FinalStage>().AsTrueEndFinal()
                }
                : vanillaStages;

            // Written through reflection because _stages is a private field of StartGamePanel.
            Traverse.Create(panel).Field("_stages").SetValue(stages);
        }

        // ---------------------------------------------------------------------------
        // Inject toggle into DifficultyPanel
        // ---------------------------------------------------------------------------
        [HarmonyPatch(typeof(StartGamePanel), "OnShowing")]
        private static class StartGamePanel_OnShowing_Patch
        {
            static void Postfix(StartGamePanel __instance, StartGameData data)
            {
                // Exceptions are logged instead of propagating, so a change in the panel layout
                // cannot stop the panel from showing.
                try
                {
                    MapButtonPatch.InjectToggleButton(__instance, data);
                }
                catch (Exception e)
                {
                    BepinexPlugin.log.LogError("StS Map Mod: failed to inject toggle button: " + e);
                }
            }
        }
    }
}
