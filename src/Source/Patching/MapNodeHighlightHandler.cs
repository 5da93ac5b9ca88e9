/*
 * Adapts the map panel to maps wider than five columns and adds node marking. A transpiler
 * rewrites GenerateMapUI so that each node's vertical position comes from GetDynamicNodeY. That
 * method keeps the game's spacing up to width five and spreads wider maps over a fixed span. The
 * Initialize postfix gives each node, once, a hidden yellow copy of its outer ring, which
 * MapNodeHighlightHandler toggles on right-click; on wide maps it also shrinks non-boss nodes. A
 * prefix skips the map panel's OnCancel handler.
 */
using HarmonyLib;
using LBoL.Base;
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Presentation;
using LBoL.Presentation.UI;
using LBoL.Presentation.UI.Panels;
using LBoL.Presentation.UI.Widgets;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Reflection.Emit;

namespace StsMap.Source.Patching
{
    public class MapNodeHighlightHandler : MonoBehaviour, IPointerClickHandler
    {
        private bool _isHighlighted = false;
        public GameObject highlightRing;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                _isHighlighted = !_isHighlighted;
                if (highlightRing != null)
                {
                    highlightRing.SetActive(_isHighlighted);
                }
            }
        }
    }

    [HarmonyPatch(typeof(MapPanel), "LBoL.Presentation.UI.IInputActionHandler.OnCancel")]
    public static class MapPanel_OnCancel_Patch
    {
        
        // The game normally closes the Map when you press Escape. 
        // We return false to abort the vanilla method entirely, pinning the Map open!
        static bool Prefix()
        {
            return false;
        }
    }

    [HarmonyPatch(typeof(MapPanel), "GenerateMapUI")]
    public static class MapPanel_GenerateMapUI_Patch
    {
        public static float GetDynamicNodeY(MapNode mapNode)
    {
        // Nodes without a map use the game's own formula; for example, Y = 4 gives (4 - 2.5) * 350
        // = 525.
        if (mapNode.Map == null) return (mapNode.Y - 2.50f) * 350f;

        int width = mapNode.Map.Width;
        
        // Replicate the native logic for default 5 columns
        if (width <= 5)
        {
            return (mapNode.Y - 2.50f) * 350f;
        }
        else
        {

            float layerCount = width - 1;
            float layerCenter = (1f + layerCount) / 2f;

            // Puts the outermost row 740 units from the centre. For width 7: layerCount is 6, the
            // centre is 3.5 and the multiplier is 740 / 2.5 = 296, so Y = 6 lands at 740 and Y = 1
            // at -740.
            float targetMultiplier = 740f / (layerCount - layerCenter);
            
            return (mapNode.Y - layerCenter) * targetMultiplier;
        }
    }

        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);

            int targetIndex = -1;

            // Find: (mapNode.Y - 2.50f) * 350f
            for (int i = 0; i < codes.Count - 3; i++)
            {
                // Matches the four-instruction constant sequence of the game's formula; the float
                // cast is valid because Ldc_R4 always carries a float operand.
                if (codes[i].opcode == OpCodes.Ldc_R4 && (float)codes[i].operand == 2.50f &&
                    codes[i + 1].opcode == OpCodes.Sub &&
                    codes[i + 2].opcode == OpCodes.Ldc_R4 && (float)codes[i + 2].operand == 350f &&
                    codes[i + 3].opcode == OpCodes.Mul)
                {
                    targetIndex = i;
                    break;
                }
            }

            if (targetIndex != -1)
            {
                // Start at targetIndex - 2 (the mapNode.Y field load)
                int loadFieldIndex = targetIndex - 2;

                // Overwrite Ldfld with Call GetDynamicNodeY
                codes[loadFieldIndex].opcode = OpCodes.Call;
                // This expects the node to already be on the stack at this point; the static call
                // consumes it, and its float result replaces the whole product, which is why the
                // following instruction and the four matched ones become Nop.
                codes[loadFieldIndex].operand = AccessTools.Method(typeof(MapPanel_GenerateMapUI_Patch), nameof(GetDynamicNodeY));

                // Nop out the next instruction
                codes[loadFieldIndex + 1].opcode = OpCodes.Nop;

                // Nop out the remaining 4 instructions so we don't leave 
                // an unbalanced Sub/Mul stack behind, which would cause a VerificationException!
                codes[targetIndex].opcode = OpCodes.Nop;     // Ldc_R4 2.50f
                codes[targetIndex + 1].opcode = OpCodes.Nop; // Sub
                codes[targetIndex + 2].opcode = OpCodes.Nop; // Ldc_R4 350f
                codes[targetIndex + 3].opcode = OpCodes.Nop; // Mul
            }
            else
            {
                // When the pattern is not found, GenerateMapUI runs unchanged and wide maps keep
                // the five-column spacing.
                UnityEngine.Debug.LogWarning("MapPanel.GenerateMapUI Transpiler failed: Could not find the Y positioning math.");
            }

            return codes;
        }
    }

    // ---------------------------------------------------------------------------------------------------
    // SCALE NODES (MapNodeWidget.Initialize Postfix):
    // ---------------------------------------------------------------------------------------------------
    [HarmonyPatch(typeof(MapNodeWidget), "Initialize")]
    public static class MapNodeWidget_Initialize_ScalePatch
    {
        public static void Postfix(MapNodeWidget __instance, MapNode mapNode)
        {
            if (mapNode == null || mapNode.Map == null) return;

            // Apply the right-click outerImage duplication and highlight component
            if (__instance.gameObject.GetComponent<MapNodeHighlightHandler>() == null)
            {
                Image outerImg = __instance.outerImage;
                if (outerImg != null)
                {
                    GameObject dupOuter = GameObject.Instantiate(outerImg.gameObject, outerImg.transform.parent);
                    dupOuter.name = "RightClickHighlightRing";
                    dupOuter.transform.localScale = new Vector3(1.2f, 1.2f, 1f);

                    dupOuter.GetComponent<Image>().color = Color.yellow;

                    dupOuter.SetActive(false);

                    var handler = __instance.gameObject.AddComponent<MapNodeHighlightHandler>();
                    handler.highlightRing = dupOuter;
                    // Placing the copy right after the original ring draws it on top, and its 1.2
                    // scale makes it a larger yellow outline around the node.
                    dupOuter.transform.SetSiblingIndex(outerImg.transform.GetSiblingIndex() + 1);
                }
            }

            int width = mapNode.Map.Width;
            if (width <= 5) return; // Native unmodified environment

            // Skip scaling for boss nodes
            if (mapNode.StationType == StationType.Boss) return;

            // Scales relative to a five-gap map: width 7 gives 5 / 6, about 0.83, and width 11
            // gives 0.5.
            float scaleFactor = 5.0f / (width - 1);

            RectTransform rectTransform = __instance.GetComponent<RectTransform>();

            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x * scaleFactor, rectTransform.sizeDelta.y * scaleFactor);
        }
    }
}
