// Plays the host's part: BepInEx loads the plugin, then the game shows the new-run panel, starts a run,
// opens the map and walks it. Usage: dotnet run --project example -- <seed> [--fog] [--vanilla]
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.EntityLib.Stages.NormalStages;
using LBoL.Presentation.UI;
using LBoL.Presentation.UI.ExtraWidgets;
using LBoL.Presentation.UI.Panels;
using StsMap;
using UnityEngine;
using UnityEngine.EventSystems;

// Runs the mod through one scripted session and prints what it sees at each step, so the console
// transcript is the only result. It prints the plugin's config values, the toggle's labels, the
// run's stages and jade boxes, the first stage's map as a grid and an edge list, every map node
// widget, the right-click ring and fog counts along a walk. The panel, run, map and map panel made
// early are reused by each later step, so the steps must run in this order.
ulong seed = ulong.Parse(args.FirstOrDefault(a => !a.StartsWith("--")) ?? "7");
bool fog = args.Contains("--fog"), vanilla = args.Contains("--vanilla");

// 1. BepInEx creates the plugin's game object; AddComponent runs Awake.
new GameObject("BepInEx_Manager").AddComponent<BepinexPlugin>();
// The path printed is where the ConfigFile stub reads and writes the plugin's settings, under the
// program's own folder.
Console.WriteLine($"\nConfig {Path.Combine(BepInEx.Paths.ConfigPath, PInfo.GUID + ".cfg")}: FogOfWar.VisionRange = {BepinexPlugin.VisionRangeConfig.Value}, FogOfWar.HideBoss = {BepinexPlugin.HideBossConfig.Value}");

// 2. The game shows the new-run panel with its own stages; the player clicks the StS map toggle.
var panel = new GameObject("StartGamePanel").AddComponent<StartGamePanel>();
panel.Show(new StartGameData
{
    StagesCreateFunc = () => new Stage[]
    {
        Library.CreateStage<BambooForest>(), Library.CreateStage<XuanwuRavine>(),
        Library.CreateStage<WindGodLake>().AsNormalFinal(), Library.CreateStage<FinalStage>().AsTrueEndFinal(),
    },
});
// Find walks the path one child name at a time and gives null as soon as a name is missing.
var toggle = panel.transform.Find("DifficultyPanel/MainRoot/StSMapToggle");
Console.WriteLine($"\nToggle: \"{toggle.Find("TextRoot/TextOn").GetComponent<TMPro.TextMeshProUGUI>().text}\" / \"{toggle.Find("TextRoot/TextOff").GetComponent<TMPro.TextMeshProUGUI>().text}\", tooltip \"{toggle.GetComponent<SimpleTooltipSource>().Title}\"");
// With --vanilla the toggle is never clicked, so the panel keeps the state it had after Show.
if (!vanilla) ExecuteEvents.Execute(toggle.gameObject, new PointerEventData(), ExecuteEvents.pointerClickHandler);

// 3. The run starts with the panel's stages (and the jade box) and enters its first stage.
var run = panel.StartGame(seed, fog ? new[] { Library.CreateJadeBox("FogOfWarJadeBox") } : Array.Empty<JadeBox>());
Console.WriteLine("\nStages: " + string.Join(", ", run.Stages.Select(s => s.Id + (s.IsNormalFinal ? " (normal final)" : "") + (s.IsTrueEndFinal ? " (true-end final)" : ""))));
foreach (var jadeBox in run.JadeBoxes) Console.WriteLine($"Jade box: {jadeBox.Name}: {jadeBox.Description} (Value1 = {jadeBox.Value1})");
run.EnterStage(0);
var map = run.CurrentMap;
// Turns a grid cell into one character: an empty (null) cell prints as a dot and any station type
// not listed as a dash.
string Letter(MapNode n) => n == null ? "." : n.StationType switch
{
    StationType.Entry => "S", StationType.Enemy => "M", StationType.EliteEnemy => "E", StationType.Adventure => "?",
    StationType.Gap => "R", StationType.Shop => "$", StationType.Select => "C", StationType.Trade => "T",
    StationType.Supply => "P", StationType.Boss => "B", _ => "-",
};
Console.WriteLine($"\nMap of {run.CurrentStage.Id} ({map.Levels} x {map.Width}), S entry M enemy E elite ? adventure R gap $ shop C select T trade P supply B boss");
// Rows are y (0 to Width-1) and columns are the level x (0 to Levels-1), so each level prints as a
// column; Nodes is indexed [x, y].
for (int y = 0; y < map.Width; y++)
    Console.WriteLine($"  y{y} " + string.Join(" ", Enumerable.Range(0, map.Levels).Select(x => Letter(map.Nodes[x, y]))));
Console.WriteLine("Edges (x: y>followers):");
// Followers are y values in level x+1 (the walk below indexes them that way), sorted for stable
// output: e.g. 2>1,3 links (x,2) to (x+1,1) and (x+1,3).
for (int x = 0; x < map.Levels; x++)
    Console.WriteLine($"  x{x,-2}: " + string.Join("  ", Enumerable.Range(0, map.Width).Where(y => map.Nodes[x, y] != null)
        .Select(y => $"{y}>{string.Join(",", map.Nodes[x, y].FollowerList.OrderBy(f => f))}")));

// 4. The map panel opens; the player right-clicks a node and presses Escape.
var mapPanel = new GameObject("MapPanel").AddComponent<MapPanel>();
mapPanel.Show(run);
Console.WriteLine("\nMap panel nodes (x,y station: icon | boss name | tooltip | y | size):");
// Empty cells of the widget grid are skipped; "-" means the icon or boss name object is inactive.
foreach (var w in mapPanel._mapNodeWidgets.Cast<LBoL.Presentation.UI.Widgets.MapNodeWidget>().Where(w => w != null))
    Console.WriteLine($"  ({w.MapNode.X},{w.MapNode.Y}) {w.MapNode.StationType,-10}: {(w.iconImage.gameObject.activeSelf ? w.iconImage.sprite?.name : "-"),-12} | {(w.bossName.gameObject.activeSelf ? w.bossName.text : "-"),-16} | {w.GetComponent<SimpleTooltipSource>().Title,-10} | {w.transform.localPosition.y,8:0.0} | {w.GetComponent<RectTransform>().sizeDelta.x:0.0}");
// The entry is read at level 0, so its first follower is a level-1 node; the widget grid shares
// the [x, y] indexing of map.Nodes.
var marked = mapPanel._mapNodeWidgets[1, map.Nodes[0, map.StartNode.Y].FollowerList[0]];
ExecuteEvents.Execute(marked.gameObject, new PointerEventData { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
var ring = marked.transform.Find("RightClickHighlightRing");
// The ring is looked up by name under the widget, so "missing" means no child of that name exists
// after the click.
Console.WriteLine($"\nRight-clicked ({marked.MapNode.X},{marked.MapNode.Y}): ring {(ring == null ? "missing" : $"shown {ring.gameObject.activeSelf}, color {ring.GetComponent<UnityEngine.UI.Image>().color}, scale {ring.localScale}")}");
((IInputActionHandler)mapPanel).OnCancel();
Console.WriteLine($"Escape pressed: map panel still open = {mapPanel.IsVisible}");

// 5. The player walks to the boss along followers; the map refreshes after each move.
int Fogged() => mapPanel._mapNodeWidgets.Cast<LBoL.Presentation.UI.Widgets.MapNodeWidget>()
    .Count(w => w != null && w.iconImage.gameObject.activeSelf && w.iconImage.sprite == w.bossUnselect);
Console.WriteLine($"\nWalk: at entry, fogged {Fogged()}");
// The walk always takes the follower with the smallest y and ends at the first node without
// followers; e.g. from (0,3) with followers 1 and 4 it moves to (1,1).
for (var node = map.StartNode; node.FollowerList.Count > 0;)
{
    node = map.Nodes[node.X + 1, node.FollowerList.Min()];
    run.EnterMapNode(node);
    // The refresh comes after EnterMapNode so the fog count and boss name below reflect the node
    // just entered.
    mapPanel.UpdateMapNodesStatus();
    var boss = mapPanel._mapNodeWidgets[map.BossNode.X, map.BossNode.Y];
    Console.WriteLine($"  ({node.X},{node.Y}) {node.StationType,-10} fogged {Fogged(),2}, boss name {(boss.bossName.gameObject.activeSelf ? "shown" : "hidden")}");
}
