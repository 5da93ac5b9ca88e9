/*
 * Tests the Sts stages. Each one copies its vanilla stage's settings and pools, and it picks up
 * stage modifications registered under the vanilla id. Maps generated for a boss-selecting stage
 * and a trading stage are checked against the layout rules over six seeds, and generation must be
 * repeatable from the seed.
 */
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.EntityLib.Stages.NormalStages;
using LBoLEntitySideloader;
using StsMap.Source.Stages;
using Xunit;

namespace StsMap.Tests
{
    public class StageTests
    {
        [Fact]
        public void StsStage_CopiesItsVanillaStage_AndTakesItsModifications()
        {
            Host.Load();
            // The modification is keyed by the vanilla id "XuanwuRavine", yet it must reach
            // XuanwuRavineSts and leave BambooForestStS alone.
            var modification = ("XuanwuRavine", new Func<Stage, Stage>(s => { s.StoryBossId = "Modded"; return s; }));
            UniqueTracker.Instance.modifyStageActions.Add(modification);
            try
            {
                var vanilla = Library.CreateStage<XuanwuRavine>();
                var sts = Library.CreateStage<XuanwuRavineSts>();
                Assert.Equal("XuanwuRavineSts", sts.Config.MainName);
                Assert.Equal((vanilla.Level, vanilla.CardUpgradedChance, vanilla.IsSelectingBoss, vanilla.TradeAdventureType),
                             (sts.Level, sts.CardUpgradedChance, sts.IsSelectingBoss, sts.TradeAdventureType));
                Assert.Equal(vanilla.EnemyPoolAct1.Concat(vanilla.EnemyPoolAct3).Concat(vanilla.EliteEnemyPool).Concat(vanilla.BossPool),
                             sts.EnemyPoolAct1.Concat(sts.EnemyPoolAct3).Concat(sts.EliteEnemyPool).Concat(sts.BossPool));
                Assert.Equal(vanilla.AdventurePool, sts.AdventurePool);
                Assert.Equal("Modded", sts.StoryBossId);
                Assert.NotEqual("Modded", Library.CreateStage<BambooForestStS>().StoryBossId);
            }
            finally
            {
                // The modification list is shared, so the entry is removed even if an assertion
                // fails, to keep other tests unaffected.
                UniqueTracker.Instance.modifyStageActions.Remove(modification);
            }
        }

        /// <summary>
        /// FollowerList holds row indices in the next column, so a node at column X with follower 3
        /// leads to Nodes[X + 1, 3].
        /// </summary>
        private static IEnumerable<MapNode> Followers(MapNode node) => node.FollowerList.Select(y => node.Map.Nodes[node.X + 1, y]);

        // The rules of StsGameMap.CreateStSStyleMap, over maps of a few seeds for a stage that selects its boss and one that trades.
        [Fact]
        public void StsMaps_KeepTheLayoutRules()
        {
            foreach (ulong seed in new ulong[] { 1, 2, 3, 4, 5, 6 })
            {
                var run = Host.ShowPanel(stsMap: true).StartGame(seed);
                foreach (int stage in new[] { 0, 1 })
                {
                    run.EnterStage(stage);
                    var map = run.CurrentMap;
                    var nodes = map.Nodes.Cast<MapNode>().Where(n => n != null).ToList();
                    // There are 17 columns, 0 through 16, each up to 8 rows wide.
                    Assert.Equal((17, 8), (map.Levels, map.Width));
                    Assert.Equal(StationType.Entry, map.StartNode.StationType);
                    Assert.Equal((0, 0), (map.StartNode.X, map.StartNode.Y));
                    // 3 or 4 fanned out, then at most the divergent at row 1 that the entry autoconnects to.
                    Assert.InRange(map.StartNode.FollowerList.Count, 3, 5);
                    // A fifth follower may only be row 1.
                    Assert.True(map.StartNode.FollowerList.Count < 5 || map.StartNode.FollowerList[4] == 1);
                    // Column 5 holds the landmark, which is Select for a stage that picks its boss
                    // and Trade otherwise.
                    var landmark = run.CurrentStage.IsSelectingBoss ? StationType.Select : StationType.Trade;
                    Assert.All(nodes.Where(n => n.X == 5), n => Assert.Equal(landmark, n.StationType));
                    Assert.All(nodes.Where(n => n.X == 10), n => Assert.Equal(StationType.Supply, n.StationType));
                    // Only two nodes sit in columns 15 and up: the gap at row 0 feeding the boss
                    // at row 0.
                    Assert.Equal(new[] { (StationType.Gap, 15, 0), (StationType.Boss, 16, 0) }, nodes.Where(n => n.X >= 15).Select(n => (n.StationType, n.X, n.Y)));
                    Assert.Equal(new[] { 0 }, map.Nodes[15, 0].FollowerList);
                    Assert.Same(map.BossNode, map.Nodes[16, 0]);
                    Assert.All(nodes.Where(n => n.X == 1), n => Assert.Equal(StationType.Enemy, n.StationType));
                    // No gap or shop may appear in columns 0 to 3 or in column 14.
                    Assert.DoesNotContain(nodes, n => (n.X < 4 || n.X == 14) && n.StationType is StationType.Gap or StationType.Shop);
                    Assert.DoesNotContain(nodes, n => n.X < 4 && n.StationType == StationType.EliteEnemy);
                    // Two linked nodes may share a station type only when both are Enemy or both
                    // are Adventure.
                    Assert.DoesNotContain(nodes, n => Followers(n).Any(f => f.StationType == n.StationType && n.StationType is not (StationType.Enemy or StationType.Adventure)));

                    // Every node is reached from the entry and leads on to the boss.
                    var reached = new HashSet<MapNode> { map.StartNode };
                    // Edges only go from column x to x + 1, so walking the columns in order
                    // reaches every reachable node in one pass.
                    for (int x = 0; x < 16; x++)
                        foreach (var node in reached.Where(n => n.X == x).ToList()) reached.UnionWith(Followers(node));
                    // Equal counts mean no node is left unreached.
                    Assert.Equal(nodes.Count, reached.Count);
                    Assert.All(nodes.Where(n => n.X < 16), n => Assert.NotEmpty(n.FollowerList));

                    // No two edges between the same columns cross.
                    var edges = nodes.SelectMany(n => n.FollowerList.Select(y => (n.X, from: n.Y, to: y))).ToList();
                    // Two edges from the same column cross when their start rows and end rows
                    // differ in opposite directions. For example, 1→3 against 2→0 gives
                    // (1−2)·(3−0) = −3, which is below 0.
                    Assert.DoesNotContain(edges, a => edges.Any(b => a.X == b.X && (a.from - b.from) * (a.to - b.to) < 0));
                }
                // After the loop the run is on stage 1. Building stage 1's map directly from a
                // fresh run with the same seed must give identical station types, which shows the
                // layout depends only on the seed.
                Assert.Equal(run.CurrentMap.Nodes.Cast<MapNode>().Select(n => n?.StationType),
                             Host.ShowPanel(stsMap: true).StartGame(seed).Stages[1].CreateMap().Nodes.Cast<MapNode>().Select(n => n?.StationType));
            }
        }
    }
}
