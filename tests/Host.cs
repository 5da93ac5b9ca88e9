/*
 * Test harness that stands in for BepInEx and the game. Its static constructor first writes the
 * plugin's config file with VisionRange 2 and HideBoss off, so the file is on disk when
 * BepinexPlugin is added to a new GameObject; this happens once per process. Tests call Load to
 * make sure that has run. ShowPanel and OpenMap build a start panel with the vanilla stages, set
 * the map toggle by clicking it, start a seeded run and open the map of its first stage. Capture
 * and Click let tests read console output and send pointer clicks.
 */
using BepInEx;
using LBoL.Core;
using LBoL.EntityLib.Stages.NormalStages;
using LBoL.Presentation.UI.Panels;
using LBoL.Presentation.UI.Widgets;
using StsMap;
using UnityEngine;
using UnityEngine.EventSystems;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace StsMap.Tests
{
    // Plays BepInEx and the game: loads the plugin once (its patches are process-wide), shows panels, clicks.
    public static class Host
    {
        public static GameObject Plugin;

        static Host()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, PInfo.GUID + ".cfg"), "[FogOfWar]\nVisionRange = 2\nHideBoss = false\n");
            Plugin = new GameObject("BepInEx_Manager");
            Plugin.AddComponent<BepinexPlugin>();
        }

        /// <summary>
        /// The body is empty. Calling it only makes sure the static constructor has run, which
        /// happens at most once per process.
        /// </summary>
        public static void Load() { }

        public static string Capture(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            ExecuteEvents.Execute(target, new PointerEventData { button = button }, ExecuteEvents.pointerClickHandler);

        public static readonly StartGameData Vanilla = new StartGameData
        {
            StagesCreateFunc = () => new Stage[]
            {
                Library.CreateStage<BambooForest>(), Library.CreateStage<XuanwuRavine>(),
                Library.CreateStage<WindGodLake>().AsNormalFinal(), Library.CreateStage<FinalStage>().AsTrueEndFinal(),
            },
        };

        public static StartGamePanel ShowPanel(bool stsMap)
        {
            Load();
            var panel = new GameObject("StartGamePanel").AddComponent<StartGamePanel>();
            panel.Show(Vanilla);
            var toggle = Toggle(panel);
            // A click flips the switch and notifies its listeners, so it is sent only when the
            // current state differs from the one wanted.
            if (toggle.GetComponent<SwitchWidget>().IsOn != stsMap) Click(toggle);
            return panel;
        }

        /// <summary>
        /// Gives null when there is no child at this path, and ShowPanel would then throw when it
        /// reads the switch.
        /// </summary>
        public static GameObject Toggle(StartGamePanel panel) => panel.transform.Find("DifficultyPanel/MainRoot/StSMapToggle")?.gameObject;

        public static MapPanel OpenMap(bool stsMap, ulong seed, params JadeBox[] jadeBoxes)
        {
            var run = ShowPanel(stsMap).StartGame(seed, jadeBoxes);
            run.EnterStage(0);
            var mapPanel = new GameObject("MapPanel").AddComponent<MapPanel>();
            mapPanel.Show(run);
            return mapPanel;
        }
    }
}
