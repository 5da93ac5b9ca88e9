/*
 * Tests the start-game panel's Sts map switch. Showing the panel adds a toggle, and each click
 * swaps the run's stages between the Sts stages and the vanilla ones. Showing the panel again
 * keeps a single toggle and its on state. A panel without its RandomResult child logs a warning,
 * gets no toggle and stays vanilla.
 */
using LBoL.Presentation.UI.Widgets;
using TMPro;
using Xunit;

namespace StsMap.Tests
{
    public class MapToggleTests
    {
        /// <summary>
        /// Tags each stage id so that one array comparison checks order and final flags: a normal
        /// final gains "!" and a true-end final gains "!!". For example, WindGodLake becomes
        /// "WindGodLake!" and FinalStage becomes "FinalStage!!".
        /// </summary>
        private static string[] Stages(LBoL.Presentation.UI.Panels.StartGamePanel panel) =>
            panel.StartGame(1).Stages.Select(s => s.Id + (s.IsNormalFinal ? "!" : "") + (s.IsTrueEndFinal ? "!!" : "")).ToArray();

        [Fact]
        public void Clicking_SwitchesBetweenStsAndVanillaStages()
        {
            var panel = Host.ShowPanel(stsMap: false);
            var toggle = Host.Toggle(panel);
            Assert.Equal("Sts Map Enabled", toggle.transform.Find("TextRoot/TextOn").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(new[] { "BambooForest", "XuanwuRavine", "WindGodLake!", "FinalStage!!" }, Stages(panel));

            // A click turns on the Sts stages for the first three entries, while FinalStage stays
            // the same. A second click restores the vanilla list.
            Host.Click(toggle);
            Assert.Equal(new[] { "BambooForestStS", "XuanwuRavineSts", "WindGodLakeSts!", "FinalStage!!" }, Stages(panel));
            Host.Click(toggle);
            Assert.Equal(new[] { "BambooForest", "XuanwuRavine", "WindGodLake!", "FinalStage!!" }, Stages(panel));
        }

        [Fact]
        public void ShowingAgain_KeepsOneToggleAndItsState()
        {
            var panel = Host.ShowPanel(stsMap: true);
            // A second Show on the same panel must reuse the existing toggle rather than reset it,
            // so it still reads on.
            panel.Show(Host.Vanilla);
            Assert.True(Host.Toggle(panel).GetComponent<SwitchWidget>().IsOn);
            Assert.Equal("BambooForestStS", Stages(panel)[0]);
            // Once this toggle is detached, no toggle is found under the panel, which proves the
            // second Show did not add another.
            Host.Toggle(panel).transform.parent = null;
            Assert.Null(Host.Toggle(panel));
        }

        [Fact]
        public void PanelWithoutRandomResult_LogsAWarning_AndStaysVanilla()
        {
            Host.ShowPanel(stsMap: true);
            var panel = new UnityEngine.GameObject("StartGamePanel").AddComponent<LBoL.Presentation.UI.Panels.StartGamePanel>();
            // RandomResult is removed before Show so that Show has nothing to attach the toggle
            // next to.
            panel.transform.Find("DifficultyPanel/MainRoot/RandomResult").parent = null;
            Assert.Contains("RandomResult not found", Host.Capture(() => panel.Show(Host.Vanilla)));
            Assert.Null(Host.Toggle(panel));
            Assert.Equal("BambooForest", Stages(panel)[0]);
        }
    }
}
