using System.Linq;
using StsMap.Localization;
using HarmonyLib;
using LBoL.Base;
using LBoL.ConfigData;
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Presentation;
using LBoL.Presentation.I10N;
using LBoL.Presentation.UI;
using LBoL.Presentation.UI.ExtraWidgets;
using LBoL.Presentation.UI.Panels;
using LBoL.Presentation.UI.Widgets;
using LBoLEntitySideloader;
using LBoLEntitySideloader.Attributes;
using LBoLEntitySideloader.Entities;
using LBoLEntitySideloader.Resource;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StsMap.Source.Jadeboxes
{
    public sealed class FogOfWarJadeBoxDef : JadeBoxTemplate
    {
        public override IdContainer GetId() => "FogOfWarJadeBox";

        // Config.Value1 = vision range in node rows (0 = only the visited node)
        public override JadeBoxConfig MakeConfig()
        {
            var config = base.DefaultConfig();
            // Negative config values are clamped to 0, meaning only the visited row stays visible.
            config.Value1 = Mathf.Max(0, BepinexPlugin.VisionRangeConfig.Value);
            return config;
        }

        public override LocalizationOption LoadLocalization()
            => StsMapLocalization.jadeboxLoc.AddEntity(this);
    }

    [EntityLogic(typeof(FogOfWarJadeBoxDef))]
    public sealed class FogOfWarJadeBox : JadeBox
    {
        // True when the player owns any FogOfWarJadeBox in the current run.
        public static bool IsActive(GameRunController run)
            => run != null && run.HasJadeBox<FogOfWarJadeBox>();

        // The vision range encoded on the owned jade box (via Value1 after Initialize).
        public static int VisionRange(GameRunController run)
        {
            // 99 acts as the "no fog" sentinel. The map patch exits on any range of 99 or more, so
            // such a configured range also turns fog off.
            if (!IsActive(run)) return 99;
            var jb = run.JadeBoxes.FirstOrDefault(c => c is FogOfWarJadeBox);
            return jb != null ? Mathf.Max(0, jb.Value1) : 99;
        }
    }

    public class FogOfWarVisuals : MonoBehaviour
    {
        public Sprite realSprite;
        public Sprite fogSprite;
        public Image iconImage;
        public GameObject bossNameObj;
        public string realTooltipText;
        public string fogTooltipText;
        public SimpleTooltipSource tooltip;
    }

    [HarmonyPatch(typeof(MapPanel), "UpdateMapNodesStatus")]
    public static class MapPanel_UpdateMapNodesStatus_FOW_Patch
    {
        public static void Postfix(MapPanel __instance)
        {
            var gameRun = __instance.GameRun;
            int visionRange = FogOfWarJadeBox.VisionRange(gameRun);
            if (visionRange >= 99) return;  // jade box not owned — do nothing

            var currentMap = gameRun.CurrentMap;
            if (currentMap == null) return;

            // With no visiting node, X counts as -1 and only rows with X below visionRange are
            // revealed. For example, range 2 reveals X = 0 and 1.
            int visitingX = currentMap.VisitingNode?.X ?? -1;

            var widgets = __instance._mapNodeWidgets;
            if (widgets == null) return;

            // Walks the array bounds rather than 0..Length, so non-zero lower bounds are also
            // covered.
            for (int i = widgets.GetLowerBound(0); i <= widgets.GetUpperBound(0); i++)
            {
                for (int j = widgets.GetLowerBound(1); j <= widgets.GetUpperBound(1); j++)
                {
                    MapNodeWidget widget = widgets[i, j];
                    if (widget == null || widget.MapNode == null)
                    {
                        continue;
                    }
                    
                    // skip boss node if hideBoss is false
                    if (!BepinexPlugin.HideBossConfig.Value && widget.MapNode.StationType == StationType.Boss)
                    {
                        continue;
                    }


                    // skip trade, select and supply nodes
                    if (widget.MapNode.StationType == StationType.Trade || widget.MapNode.StationType == StationType.Select || widget.MapNode.StationType == StationType.Supply)
                    {
                        continue;
                    }

                    FogOfWarVisuals fogVisuals = widget.gameObject.GetComponent<FogOfWarVisuals>();
                    // The original sprite and tooltip text are captured once per widget. Later
                    // passes can then restore them after the icon has been swapped to fog.
                    if (fogVisuals == null)
                    {
                        // First time! Cache the original values from the vanilla prefab
                        fogVisuals = widget.gameObject.AddComponent<FogOfWarVisuals>();
                        fogVisuals.iconImage = widget.iconImage;
                        fogVisuals.realSprite = fogVisuals.iconImage.sprite;
                        // The fog icon reuses the widget's bossUnselect sprite. If that sprite is
                        // null, fogging leaves the icon untouched.
                        fogVisuals.fogSprite = widget.bossUnselect;
                        fogVisuals.tooltip = widget.GetComponent<SimpleTooltipSource>();
                        // Save the real tooltip text
                        fogVisuals.realTooltipText = $"Map.{widget.MapNode.StationType}".Localize();
                        fogVisuals.fogTooltipText = "???";
                        // The boss icon image does not exist. However, there is the boss' name.
                        // Basically, whenever it is not fogged, we will deal with the boss name.
                        if (widget.MapNode.StationType == StationType.Boss)
                        {
                            TextMeshProUGUI bossTextWidget = widget.bossName;

                            if (bossTextWidget != null)
                            {
                                // Save the boss name's specific GameObject
                                fogVisuals.bossNameObj = bossTextWidget.gameObject;
                            }
                        }
                    }

                    // If something other than this patch changed the icon since caching, the new
                    // sprite becomes the real one, so revealing shows the current state instead of
                    // a stale one.
                    if (fogVisuals.iconImage.sprite != fogVisuals.realSprite && fogVisuals.iconImage.sprite != fogVisuals.fogSprite) fogVisuals.realSprite = fogVisuals.iconImage.sprite;

                    // Apply or Revert the visual state
                    if (widget.MapNode.X > visitingX + visionRange)
                    {
                        if (fogVisuals.fogSprite != null)
                        {
                            fogVisuals.iconImage.sprite = fogVisuals.fogSprite;
                            // Forced active because a revealed boss node has its icon hidden in
                            // favour of its name.
                            fogVisuals.iconImage.gameObject.SetActive(true);
                        }
                        // Hide the boss text name so it doesn't conflict visually with the fog
                        if (fogVisuals.bossNameObj != null)
                        {
                            fogVisuals.bossNameObj.SetActive(false);
                        }
                        // Update tooltip to the fog text, UNLESS it is a boss node
                        if (fogVisuals.tooltip != null && widget.MapNode.StationType != StationType.Boss) fogVisuals.tooltip.SetDirect(fogVisuals.fogTooltipText);
                    }

                    else
                    {
                        // Restore the real sprite if the player moved or revealed it
                        if (fogVisuals.realSprite != null)
                        {
                            fogVisuals.iconImage.sprite = fogVisuals.realSprite;
                        }

                        // Restore the boss text name if it's a boss node
                        if (fogVisuals.bossNameObj != null)
                        {
                            // Check if the realSprite is null. If it is, then it is a boss node
                            if (fogVisuals.realSprite == null)
                            {
                                // Swaps back from the fog icon to the boss name. A null realSprite
                                // is the only boss indicator used here.
                                fogVisuals.bossNameObj.SetActive(true);
                                fogVisuals.iconImage.gameObject.SetActive(false);
                            }
                        }

                        // Restore tooltip to the real tooltip text
                        if (fogVisuals.tooltip != null) fogVisuals.tooltip.SetDirect(fogVisuals.realTooltipText);
                    }
                }
            }
        }
    }
}
