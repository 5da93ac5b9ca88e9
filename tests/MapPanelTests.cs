/*
 * Opens seeded runs through Host and checks how the plugin changes the map panel. It covers the
 * wide map's row spread and smaller nodes next to the five-wide vanilla map, which stays as drawn.
 * It also covers a right-click ring on nodes, Escape leaving the map open, and the FogOfWar jade
 * box hiding nodes beyond the vision range of 2 set in Host's config, with HideBoss deciding
 * whether the boss is hidden. All tests share the one plugin that Host.Load loads, so a test that
 * changes a config value puts it back in finally.
 */
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Presentation.UI;
using LBoL.Presentation.UI.ExtraWidgets;
using LBoL.Presentation.UI.Panels;
using LBoL.Presentation.UI.Widgets;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace StsMap.Tests
{
    public class MapPanelTests
    {
        public MapPanelTests() => Host.Load();

        /// <summary>
        /// Flattens the two-dimensional widget array and drops the empty cells where the map has no
        /// node.
        /// </summary>
        private static List<MapNodeWidget> Widgets(MapPanel panel) => panel._mapNodeWidgets.Cast<MapNodeWidget>().Where(w => w != null).ToList();
        /// <summary>
        /// A fogged node keeps its icon visible but shows the bossUnselect sprite in place of its
        /// station sprite.
        /// </summary>
        private static bool Fogged(MapNodeWidget w) => w.iconImage.gameObject.activeSelf && w.iconImage.sprite == w.bossUnselect;
        private static string Tooltip(MapNodeWidget w) => w.GetComponent<SimpleTooltipSource>().Title;

        // Out of a vision range of 2 from column visitedX, and not a trade, select or supply node.
        private static bool Foggable(MapNodeWidget w, int visitedX) =>
            w.MapNode.X > visitedX + 2 && w.MapNode.StationType is not (StationType.Trade or StationType.Select or StationType.Supply);

        [Fact]
        public void WideMap_SpreadsRowsAndShrinksNodes_FiveWideMapStaysAsDrawn()
        {
            var wide = Widgets(Host.OpenMap(stsMap: true, seed: 3));
            // Rows 1 and 7 sit at -740 and 740, symmetric about the centre. Non-boss nodes shrink
            // from 140 to 100 while the boss keeps 140.
            Assert.All(wide.Where(w => w.MapNode.Y == 1), w => Assert.Equal(-740f, w.transform.localPosition.y, 3));
            Assert.All(wide.Where(w => w.MapNode.Y == 7), w => Assert.Equal(740f, w.transform.localPosition.y, 3));
            Assert.All(wide, w => Assert.Equal(w.MapNode.StationType == StationType.Boss ? 140f : 100f, w.GetComponent<RectTransform>().sizeDelta.x, 3));

            var vanilla = Widgets(Host.OpenMap(stsMap: false, seed: 3));
            Assert.Equal(5, vanilla[0].MapNode.Map.Width);
            // Vanilla rows keep the panel's own formula: row 0 sits at (0 - 2.5) * 350 = -875, and
            // row 4 at 525.
            Assert.All(vanilla, w => Assert.Equal((w.MapNode.Y - 2.5f) * 350f, w.transform.localPosition.y));
            Assert.All(vanilla, w => Assert.Equal(new Vector2(140f, 140f), w.GetComponent<RectTransform>().sizeDelta));
        }

        [Fact]
        public void RightClick_TogglesTheNodeRing_OtherClicksDont_AndEscapeLeavesTheMapOpen()
        {
            var panel = Host.OpenMap(stsMap: true, seed: 4);
            var widget = Widgets(panel)[1];
            var ring = widget.transform.Find("RightClickHighlightRing");
            Assert.Equal((false, Color.yellow, new Vector3(1.2f, 1.2f, 1f)), (ring.gameObject.activeSelf, ring.GetComponent<Image>().color, ring.localScale));
            // Later siblings draw on top in Unity UI. Placing the ring right after Outer draws it
            // over the outer image and under the icon and boss name created after Outer.
            Assert.Equal(widget.outerImage.transform.GetSiblingIndex() + 1, ring.GetSiblingIndex());

            Host.Click(widget.gameObject, PointerEventData.InputButton.Right);
            Assert.True(ring.gameObject.activeSelf);
            // A left click is not a toggle, so the ring stays on.
            Host.Click(widget.gameObject, PointerEventData.InputButton.Left);
            Assert.True(ring.gameObject.activeSelf);
            Host.Click(widget.gameObject, PointerEventData.InputButton.Right);
            Assert.False(ring.gameObject.activeSelf);

            ((IInputActionHandler)panel).OnCancel();
            Assert.True(panel.IsVisible);
        }

        [Fact]
        public void FogOfWar_HidesNodesBeyondVisionRange_AndRecedesAsThePlayerMoves()
        {
            // The config value is shared by every test, so it is set back to false in finally even
            // if an assertion fails.
            BepinexPlugin.HideBossConfig.Value = true;
            try
            {
                var panel = Host.OpenMap(stsMap: true, seed: 5, Library.CreateJadeBox("FogOfWarJadeBox"));
                var widgets = Widgets(panel);
                var boss = widgets.Single(w => w.MapNode.StationType == StationType.Boss);
                Assert.All(widgets, w => Assert.Equal(Foggable(w, 0), Fogged(w)));
                Assert.All(widgets.Where(w => Fogged(w) && w != boss), w => Assert.Equal("???", Tooltip(w)));
                // Column 5 lies beyond the vision range from the start, yet its trade node keeps
                // its real icon and name because trade nodes are never fogged.
                Assert.Equal(("TradeIcon", "Trade"), (widgets.First(w => w.MapNode.X == 5).iconImage.sprite.name, Tooltip(widgets.First(w => w.MapNode.X == 5))));
                Assert.False(boss.bossName.gameObject.activeSelf);

                var map = panel.GameRun.CurrentMap;
                // Steps one column at a time through each node's first follower until column 14,
                // refreshing after each move as the game does. After each step, the non-boss nodes
                // two columns ahead must show their real sprite and station name.
                for (var node = map.StartNode; node.X < 14;)
                {
                    node = map.Nodes[node.X + 1, node.FollowerList[0]];
                    panel.GameRun.EnterMapNode(node);
                    panel.UpdateMapNodesStatus();
                    var revealed = widgets.Where(w => w.MapNode.X == node.X + 2 && w != boss).ToList();
                    Assert.All(revealed, w => Assert.Equal((w.MapNode.StationType + "Icon", w.MapNode.StationType.ToString()), (w.iconImage.sprite.name, Tooltip(w))));
                    Assert.All(widgets, w => Assert.Equal(Foggable(w, node.X), Fogged(w)));
                }
                // By the end the boss lies within range, so its name shows and its icon is hidden.
                Assert.True(boss.bossName.gameObject.activeSelf);
                Assert.False(boss.iconImage.gameObject.activeSelf);
            }
            finally
            {
                BepinexPlugin.HideBossConfig.Value = false;
            }
        }

        [Fact]
        public void FogOfWar_LeavesTheBossWhenHideBossIsOff_AndNothingWithoutTheJadeBox()
        {
            // HideBoss is off from Host's config here, so other nodes are fogged but the boss
            // still shows its name.
            var fogged = Widgets(Host.OpenMap(stsMap: true, seed: 6, Library.CreateJadeBox("FogOfWarJadeBox")));
            var boss = fogged.Single(w => w.MapNode.StationType == StationType.Boss);
            Assert.Contains(fogged, Fogged);
            Assert.False(Fogged(boss));
            Assert.True(boss.bossName.gameObject.activeSelf);

            // The same seed without the jade box must show no fog and no hidden tooltips.
            var clear = Widgets(Host.OpenMap(stsMap: true, seed: 6));
            Assert.DoesNotContain(clear, Fogged);
            Assert.DoesNotContain(clear, w => Tooltip(w) == "???");
        }
    }
}
