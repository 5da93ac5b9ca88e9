using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Base;
using LBoL.Base.Extensions;
using LBoL.EntityLib.Stages.NormalStages;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

namespace StsMap.Source.Stages
{

    /*    CONSTANT MAP LAYOUT — the immutable scaffolding.
      x axis is horizontal, progressing towards the boss at X=16.
      Columns between the landmarks are hallways of generated nodes,
      a landmark column holds a fixed node type.

    The start node and the gap and boss columns sit at Y=0; hallway and landmark nodes use Y=1..7.
    Hallway 1 is X={1,2,3,4}, hallway 2 is X={6,7,8,9}, hallway 3 is X={11,12,13,14}.

    The type of X determines its behaviour:
    X=0: Entry, with 3 or 4 outgoing edges.
    X=5: Select or Trade.
    X=10: Supply.
    X=15: Gap, a single node all of hallway 3 converges to.
    X=16: Boss, with no outgoing edges.
    Hallway nodes get their types from shuffled buckets, checked against their neighbours.*/

    public class StsGameMap
    {
        // Landmark X columns
        private const int XLandmark1 = 5;   // boss select / trade
        private const int XLandmark2 = 10;  // supply
        private const int XGap = 15;     // gap
        private const int XBoss = 16;    // boss

        private const int MapWidth = 8;  // Maximum nodes in the Y axis
        private const int MapLevels = XBoss + 1; // Maximum nodes in the X axis


        // Determine which act (vanilla difficulty tier) a given x-column belongs to.
        private static int GetAct(int x)
        {
            // For example, columns 0-5 are act 1, 6-10 are act 2 and 11-16 are act 3. Landmark
            // nodes are created with matching acts.
            if (x <= XLandmark1) return 1;
            if (x <= XLandmark2) return 2;
            return 3;
        }

        // Build an StS-style map conforming to the vanilla engine's expectations.
        //
        // Returns a GameMap instance with vanilla rules regarding reachability.
        public static GameMap CreateStSStyleMap(RandomGen rng, [CanBeNull] string bossId, bool isSelectingBoss)
        {
            //───────────────────────────────────────────────────────────────────────────
            // Determine path structure.
            // the total room count `roomCount` has about a ±2 deviance, make sure to record that.
            //───────────────────────────────────────────────────────────────────────────
            int roomCount = 48 + rng.NextInt(-2, 2);

            // Combined count of gap and shop nodes.
            int restSiteCount = rng.NextInt(7, 9);

            int gapCount = rng.NextInt(3, restSiteCount - 3); // gaps
            // After both floors run, gapCount + shopCount still equals restSiteCount.
            int shopCount = restSiteCount - gapCount; // shops

            // make sure each of the two gets at least 3.
            if (shopCount < 3)
            {
                shopCount = 3;
                gapCount = restSiteCount - 3;
            }
            if (gapCount < 3)
            {
                gapCount = 3;
                shopCount = restSiteCount - 3;
            }

            int h1EndElites = rng.NextInt(1, 2); // Elites at the end of the first hallway.

            int eliteRoll1 = rng.NextInt(2, 4); // Elites
            int eliteRoll2 = rng.NextInt(2, 4); // Elites

            int specialRoomCount = h1EndElites + eliteRoll1 + eliteRoll2; // The set specialty rooms that have longevity over guaranteeing path count.
            // For example, 48 rooms, 8 rest sites and 1+3+3 special rooms give 48-8-7 = 33 normal
            // rooms.
            int normalRoomCount = roomCount - restSiteCount - specialRoomCount; // The _normal_ room mass we have target for
            normalRoomCount = Math.Max(normalRoomCount, 0);

            // 33 * 0.4 = 13.2 rounds to 13 adventures, leaving 20 enemies.
            int adventureCount = Mathf.RoundToInt(normalRoomCount * 0.4f); // Adventures
            int enemyCount = normalRoomCount - adventureCount; // Enemies

            //───────────────────────────────────────────────────────────────────────────
            // Placement type of bucket.  This bucket is the flexible bucket we CAN
            // delete nodes from.  This lets the bucket dynamically hit its target depending on the initial path generation.
            //───────────────────────────────────────────────────────────────────────────

            //───────────────── CONSTRUCTING THE BUCKET OF NODES──────────────────

            // wide reaching for node types available.
            var bucket = new List<StationType>();
            // for statements filling the bucket with the copies of items equal to the parameters of the bucket.
            for (int i = 0; i < gapCount; i++) bucket.Add(StationType.Gap);
            for (int i = 0; i < shopCount; i++) bucket.Add(StationType.Shop);
            for (int i = 0; i < eliteRoll1 + eliteRoll2; i++) bucket.Add(StationType.EliteEnemy);
            for (int i = 0; i < adventureCount; i++) bucket.Add(StationType.Adventure);
            for (int i = 0; i < enemyCount; i++) bucket.Add(StationType.Enemy);

            // With no clamping of normalRoomCount, the bucket holds roomCount - h1EndElites
            // entries, since those elites live in h1EndBucket. The order after shuffling decides
            // types, because PullFromBucket takes the first entry that fits.
            bucket.Shuffle(rng);



            //───────────────── CONSTRUCTING THE BUCKET FOR THE END OF THE FIRST HALLWAY──────────────────

            // Small bucket used for the last column of the first hallway.
            var h1EndBucket = new List<StationType>();

            for (int i = 0; i < h1EndElites; i++) h1EndBucket.Add(StationType.EliteEnemy);
            // Column 4 gets the rolled elites plus four fixed entries. Extra column-4 nodes fall
            // back to Enemy, and entries not placed here are dropped because h1EndBucket is not
            // used again.
            h1EndBucket.Add(StationType.Enemy);
            h1EndBucket.Add(StationType.Adventure);
            h1EndBucket.Add(StationType.Enemy);
            h1EndBucket.Add(StationType.Enemy);

            h1EndBucket.Shuffle(rng);
            //───────────────────────────────────────────────────────────────────────────
            // Fixed nodes: start, landmark columns, gap and boss.
            //───────────────────────────────────────────────────────────────────────────



            var map = new GameMap(MapLevels, MapWidth, GameMap.UiType.WindGod, bossId);
            // ── Start node (STS: Neow starter node) ──
            map.Nodes[0, 0] = new MapNode(map, 0, 0, act: 1) { StationType = StationType.Entry };

            // ── Landmark columns ──
            // X = 5: boss select / trade
            for (int row = 1; row < MapWidth; row++)
            {
                // All rows 1-7 are filled, whether or not a walker will reach them. Unreached rows
                // are removed by the sweep.
                map.Nodes[XLandmark1, row] = new MapNode(map, XLandmark1, row, act: 1)
                {
                    // If we're selecting a boss, this is a boss select node; otherwise a trade node.
                    StationType = isSelectingBoss ? StationType.Select : StationType.Trade,
                };
                // X = 10: supply
                map.Nodes[XLandmark2, row] = new MapNode(map, XLandmark2, row, act: 2)
                {
                    StationType = StationType.Supply,
                };
            }

            // X = 15: gap.
            map.Nodes[XGap, 0] = new MapNode(map, XGap, 0, act: 3)
            {
                StationType = StationType.Gap,
            };
            map.Nodes[XBoss, 0] = new MapNode(map, XBoss, 0, act: 3)
            {
                StationType = StationType.Boss,
            };

            //───────────────────────────────────────────────────────────────────────────
            // Generating the edges. Core map shape
            //───────────────────────────────────────────────────────────────────────────

            var edges = new List<(int fromX, int fromY, int toY)>();

            // initial fan-out: 3 or 4 edges out of the start node.
            int initialPathCount = rng.NextInt(3, 4); // starting amount of edges
            var starterTargets = Enumerable.Range(1, MapWidth - 1).ToList();
            starterTargets.Shuffle(rng);
            starterTargets = starterTargets.Take(initialPathCount).ToList();

            // These edges go straight into the start node's FollowerList and not into `edges`. The
            // entry TryAddEdge in WalkHallway then sees a duplicate and returns false, so
            // start-node edges stay out of the crossing checks. They cannot cross anyway, since
            // all of them leave Y=0. The sweep and KillNode therefore read the start node's list
            // directly for column 1.
            foreach (int target in starterTargets)
                map.Nodes[0, 0].FollowerList.Add(target);

            // Build each H1 hallway edge
            foreach (int entryY in starterTargets)
            {
                WalkHallway(map, edges, rng, xStart: 1, xEnd: 4, entryX: 0, entryY: 0, startY: entryY, landmarkX: XLandmark1);
            }

            // Landmark column: extend edges out of x=5 landmarks
            WalkFromLandmark(map, edges, rng, XLandmark1, 6, 9, XLandmark2);
            WalkFromLandmark(map, edges, rng, XLandmark2, 11, 14, XGap);

            // The last hallway route conveges toward a single node on both treasure and boss
            ConvergeToSingle(map, edges, 14, XGap, 0);


            // The gap node leads on to the boss.
            map.Nodes[XGap, 0].FollowerList.Add(0);
            //───────────────────────────────────────────────────────────────────────────
            // CONFIGURATION OF HALLWAY
            //───────────────────────────────────────────────────────────────────────────


            // INDIRECT TYPE ASSIGNMENTS - x != [0, 5, 10, 15, 16]
            AssignTypesToHallway(map, rng, 1, 4, h1EndBucket, bucket, isH1: true);
            // Types are assigned only after all walked edges exist, so predecessor checks see the
            // graph. Columns to the right are still untyped at this point and do not constrain a
            // choice.
            AssignTypesToHallway(map, rng, 6, 9, bucket);
            AssignTypesToHallway(map, rng, 11, 14, bucket);
            BepinexPlugin.log.LogInfo($"Remaining in bucket: {bucket.Count}");

            //───────────────────────────────────────────────────────────────────────────
            // CROSSING CONNECTIONS
            //
            // In STS, ~2/3 of per-node edges are alternate-path connections to other
            // hallway lanes.
            //───────────────────────────────────────────────────────────────────────────

            // Split what is left in the bucket across the three hallways.
            int remaining = bucket.Count;
            // For example, 10 leftover entries split as 3, 3 and 3+1, with the remainder going to
            // H3.
            int perHallway = remaining / 3;
            int leftover = remaining % 3;

            // Pepper in extra nodes via alt paths with crossing avoidance.
            PepperNodes(map, edges, rng, bucket, xStart: 1, xEnd: 4, act: 1, isH1: true, maxNodes: perHallway);
            PepperNodes(map, edges, rng, bucket, xStart: 6, xEnd: 9, act: 2, maxNodes: perHallway);
            PepperNodes(map, edges, rng, bucket, xStart: 11, xEnd: 14, act: 3, maxNodes: perHallway + leftover);

            AddCrossConnections(map, edges, rng, xStart: 1, xEnd: 4);   // H1
            AddCrossConnections(map, edges, rng, xStart: 6, xEnd: 9);   // H2
            AddCrossConnections(map, edges, rng, xStart: 11, xEnd: 14);  // H3

            //───────────────────────────────────────────────────────────────────────────
            // SWEEP: Pull all nodes into line with vanilla requirements.
            //───────────────────────────────────────────────────────────────────────────
            SweepAndPruneOrphans(map, edges);

            //───────────────────────────────────────────────────────────────────────────
            // Start node setup:
            //───────────────────────────────────────────────────────────────────────────
            map.StartNode = map.Nodes[0, 0];
            map.StartNode.Status = MapNodeStatus.Cleared;
            map.BossNode = map.EndNode = map.Nodes[XBoss, 0];
            LogMapShape(map, initialPathCount);
            return map;
        }


        private static void LogMapShape(GameMap map, int pathCount)
        {
            BepinexPlugin.log.LogInfo("=================== MAP SHAPE DIAGNOSTICS ===================");

            int act1Nodes = 0;
            int act2Nodes = 0;
            int act3Nodes = 0;
            int totalNodes = 0;

            // Count nodes per column to look for structural bottlenecks
            int[] columnNodeCounts = new int[MapLevels];

            for (int x = 0; x < MapLevels; x++)
            {
                int colCount = 0;
                for (int y = 0; y < MapWidth; y++)
                {
                    if (map.Nodes[x, y] != null)
                    {
                        colCount++;
                        totalNodes++;
                        if (x <= XLandmark1) act1Nodes++;
                        else if (x <= XLandmark2) act2Nodes++;
                        else act3Nodes++;
                    }
                }
                columnNodeCounts[x] = colCount;
            }

            BepinexPlugin.log.LogInfo($"Initial Path Count: {pathCount}");
            BepinexPlugin.log.LogInfo($"Total Nodes in Grid: {totalNodes}");
            BepinexPlugin.log.LogInfo($"Act 1 Nodes (Columns 0-{XLandmark1}): {act1Nodes}");
            BepinexPlugin.log.LogInfo($"Act 2 Nodes (Columns {XLandmark1 + 1}-{XLandmark2}): {act2Nodes}");
            BepinexPlugin.log.LogInfo($"Act 3 Nodes (Columns {XLandmark2 + 1}+): {act3Nodes}");

            string colProfile = "Nodes per Column: ";
            for (int x = 0; x < MapLevels; x++)
            {
                colProfile += $"[X{x}:{columnNodeCounts[x]}] ";
            }
            BepinexPlugin.log.LogInfo(colProfile);

            // Draw a simple ASCII map coordinate grid
            BepinexPlugin.log.LogInfo("Visual Grid Profile:");
            for (int y = 0; y < MapWidth; y++)
            {
                string row = $"Y={y} | ";
                for (int x = 0; x < MapLevels; x++)
                {
                    row += map.Nodes[x, y] != null ? "O " : ". ";
                }
                BepinexPlugin.log.LogInfo(row);
            }
            BepinexPlugin.log.LogInfo("=============================================================");
        }

        // Walk a hallway from (xStart, startY) to (xEnd, ~) by pseudorandomly choosing connections.
            private static void WalkHallway(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                                RandomGen rng, int xStart, int xEnd,
                                                int entryX, int entryY, int startY, int landmarkX)
        {
            int curY = startY;
            EnsureNode(map, xStart, curY, GetAct(xStart));
            TryAddEdge(map, edges, entryX, entryY, xStart, curY);

            for (int x = xStart; x < xEnd; x++)
            {
                bool advanced = false;
                // Values 0 and 8 fall outside the hallway rows and are folded back by ClampY. At
                // curY=1 the candidates 0,1,2 become 1,1,2, so the same target can be tried twice.
                var candidates = new List<int> { curY - 1, curY, curY + 1 };
                candidates.Shuffle(rng);

                foreach (int nextY in candidates)
                {
                    int clampedY = ClampY(x + 1, nextY);
                    // The node is created before the edge is tried. A failed edge can leave a node
                    // with no incoming edge, and the sweep later patches or removes it.
                    EnsureNode(map, x + 1, clampedY, GetAct(x + 1));
                    // Nodes are shared between walkers, so a walker can land on a node that
                    // already has this edge. TryAddEdge then refuses it as a duplicate (or as a
                    // crossing), and the next shuffled candidate is tried.
                    if (TryAddEdge(map, edges, x, curY, x + 1, clampedY))
                    {
                        curY = clampedY;
                        advanced = true;
                        break;
                    }
                }

                // An early stop leaves curY in a column before xEnd. The finale edge below is
                // still tried from (xEnd, curY) and only succeeds if some other walker created
                // that node.
                if (!advanced) break;
            }

            // hallways finale: synchronize into the next landmark at the chosen Y
            if ((landmarkX == XGap) || (landmarkX == XBoss))
            {
                // Gap and boss exist only at row 0, while landmark columns keep the walker's row.
                TryAddEdge(map, edges, xEnd, curY, landmarkX, 0);
            }
            else
            {
                TryAddEdge(map, edges, xEnd, curY, landmarkX, curY);
            }
        }

        // Extend hallways out of a landmark column.
        // Each node in the landmark connects to a path wlaker at its corresponding Y.
        private static void WalkFromLandmark(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                             RandomGen rng, int landmarkX, int xHallStart, int xHallEnd,
                                             int nextLandmarkX)
        {
            // The map start/gap/boss launch a singular route per x != [xn], but they are just points on a hallway in the grandscheme of things.
            // This just gets the index right.
            int startRow = (landmarkX == 0 || landmarkX == XGap || landmarkX == XBoss) ? 0 : 1;

            for (int y = startRow; y < MapWidth; y++)
            {
                var node = map.Nodes[landmarkX, y];
                if (node == null) continue;

                // only landmark nodes that are reached from the previous hallway
                bool hasIncoming = edges.Any(e => e.fromX == landmarkX - 1 && e.toY == y);
                // Only rows that H1 or H2 walkers reached spawn a walker into the next hallway.
                if (!hasIncoming) continue;

                WalkHallway(map, edges, rng,
                    xStart: xHallStart, xEnd: xHallEnd,
                    entryX: landmarkX, entryY: y,           // entry at same Y = straight vertical edge
                    startY: y,
                    landmarkX: nextLandmarkX);
            }
        }

        // Connect every node of the last hallway column to a single landmark node.
        private static void ConvergeToSingle(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                             int xFrom, int xTo, int toY)
        {
            var activeRows = new List<int>();
            for (int y = 1; y < MapWidth; y++)
                if (map.Nodes[xFrom, y] != null) activeRows.Add(y);

            // Rare degenerate case
            if (activeRows.Count == 1)
            {
                int lone = activeRows[0];
                // At row 7 the partner is row 6, otherwise it is the row below. This guarantees at
                // least two column-14 nodes lead into the gap.
                int partner = (lone + 1 < MapWidth) ? lone + 1 : lone - 1;
                EnsureNode(map, xFrom, partner, GetAct(xFrom));
                activeRows.Add(partner);

                // The first column-13 node whose edge does not cross wins; the source row is not
                // limited to neighbours of partner. If none fits, partner has no predecessor and
                // is left to the sweep.
                for (int prevY = 1; prevY < MapWidth; prevY++)
                {
                    if (map.Nodes[xFrom - 1, prevY] != null &&
                        TryAddEdge(map, edges, xFrom - 1, prevY, xFrom, partner))
                        break;
                }
            }

            // Every edge here ends at the same row, so toDelta is always 0 and WouldCross never
            // rejects one. These edges fail only as duplicates of the ones the H3 walkers already
            // added. With no active rows, nothing is connected.
            foreach (int fromY in activeRows)
                TryAddEdge(map, edges, xFrom, fromY, xTo, toY);
        }

        // Assign types of nodes:
        // Only nodes without a type yet are filled from the bucket.
        private static void AssignTypesToHallway(GameMap map, RandomGen rng,
                                                 int xStart, int xEnd,
                                                 List<StationType> bucket,
                                                 [CanBeNull] List<StationType> mainBucket = null,
                                                 bool isH1 = false)
        {
            for (int x = xStart; x <= xEnd; x++)
            {
                int minY = (x == 0 || x == XGap || x == XBoss) ? 0 : 1;

                for (int y = minY; y < MapWidth; y++)
                {
                    var node = map.Nodes[x, y];
                    if (node == null || node.StationType != StationType.None)
                        continue;

                    // H1 is called with bucket = h1EndBucket and mainBucket = the shared bucket.
                    // Only column 4 (xEnd) draws from h1EndBucket, and columns 1-3 draw from the
                    // shared bucket. H2 and H3 pass no mainBucket, so every column uses the shared
                    // bucket.
                    var hallwayBucket = (isH1 && x == xEnd)
                        ? bucket
                        : mainBucket ?? bucket;

                    node.StationType = PullFromBucket(hallwayBucket, node, map, x, xEnd, isH1);
                }
            }
        }

        private static StationType PullFromBucket(List<StationType> bucket, MapNode node, GameMap map, int x, int xEnd, bool isH1)
        {
            for (int i = 0; i < bucket.Count; i++)
            {
                var candidate = bucket[i];
                if (!IsPlacementValid(candidate, map, x, node.Y, xEnd, isH1)) continue;
                bucket.RemoveAt(i);
                return candidate;
            }
            // If no entry fits, nothing is removed and Enemy is returned. Enemy passes every rule
            // in IsPlacementValid, so this fallback never breaks placement. Because of it, entries
            // can be left over in a bucket.
            return StationType.Enemy;
        }

        // A Node's placement is determined by Station type and the columns they occupy, plus neighbours...
        // so we force these types of rules, and check neighbours with helper methods in a pipeline of checks.
        private static bool IsPlacementValid(StationType candidate, StationType? neighbour, int x, int xEnd, bool isH1)
        {
            // Column 1 only takes Enemy, so every start branch opens on an enemy.
            if (x == 1 && candidate != StationType.Enemy) return false;     // since x=0 persistently autoconnects to x=1 divergents
            // Columns 4 and 14 are hard-coded here. Moving the hallway columns requires updating
            // these rules.
            if (x < 4 && IsRestSite(candidate)) return false;
            if (x == 14 && IsRestSite(candidate)) return false;
            // The elite limit only applies under isH1. In H2 and H3, elites may go in any column.
            if (isH1 && candidate == StationType.EliteEnemy && x != xEnd) return false;

            // no two of the same type in a row, except enemies and adventures.
            if (neighbour.HasValue && neighbour.Value == candidate &&
                candidate != StationType.Enemy && candidate != StationType.Adventure)
                return false;

            return true;
        }


        private static bool IsPlacementValid(StationType candidate, GameMap map, int x, int y, int xEnd, bool isH1)
        {
            var node = map.Nodes[x, y];

            // look ahead and behind for continutiy anomalies
            if (!IsPlacementValid(candidate, neighbour: null, x, xEnd, isH1)) return false;

            if (node != null)
            {
                // Each neighbour is checked separately, so one repeat of a non-enemy,
                // non-adventure type rejects the candidate.
                foreach (var pred in GetPredecessorTypes(map, node))
                    if (!IsPlacementValid(candidate, pred, x, xEnd, isH1)) return false;
                foreach (var succ in GetSuccessorTypes(map, node))
                    if (!IsPlacementValid(candidate, succ, x, xEnd, isH1)) return false;
            }

            return true;
        }

        private static bool IsRestSite(StationType t) =>
            t == StationType.Gap || t == StationType.Shop;

        private static List<StationType> GetPredecessorTypes(GameMap map, MapNode node)
        {
            var types = new List<StationType>();
            for (int py = 0; py < MapWidth; py++)
            {
                var pred = map.Nodes[node.X - 1, py];
                if (pred != null && pred.FollowerList.Contains(node.Y))
                    if (!types.Contains(pred.StationType)) types.Add(pred.StationType);
            }
            return types;
        }

        private static List<StationType> GetSuccessorTypes(GameMap map, MapNode node)
        {
            var types = new List<StationType>();
            for (int sy = 0; sy < MapWidth; sy++)
            {
                if (!node.FollowerList.Contains(sy)) continue;
                var succ = map.Nodes[node.X + 1, sy];
                if (succ != null)
                    if (!types.Contains(succ.StationType)) types.Add(succ.StationType);
            }
            return types;
        }

        // Alternative path connections.
        // After placement is done, random nodes are added into empty slots, each with a single input and a single output.
        //
        // We need to respect Y-axis lanes, and try our hardest to avoid crossings otherwire npode distrubtion protections
        // may collapse.
        private static void PepperNodes(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                        RandomGen rng, List<StationType> bucket,
                                        int xStart, int xEnd, int act, bool isH1 = false, int maxNodes = int.MaxValue)
        {
            if (bucket.Count == 0 || maxNodes <= 0) return;

            var emptySlots = new List<(int x, int y)>();
            for (int x = xStart; x <= xEnd; x++)
                for (int y = 1; y < MapWidth; y++)
                    if (map.Nodes[x, y] == null)
                        emptySlots.Add((x, y));

            emptySlots.Shuffle(rng);
            int createdCount = 0;

            foreach (var slot in emptySlots)
            {
                int x = slot.x;
                int y = slot.y;

                if (bucket.Count == 0 || createdCount >= maxNodes) break;

                // A column-1 slot may link back to the start node at row 0 only. GetNeighbours at
                // x=0 returns row 0 only when y is 1.
                int predMinY = (x - 1 == 0) ? 0 : 1;
                // Column 14 links forward to the gap at row 0, which GetNeighbours only returns
                // for y=1. Pepper nodes in column 14 can therefore only appear at row 1.
                int succMinY = (x + 1 == XGap) ? 0 : 1;

                var preds = GetNeighbours(map, x - 1, y).Where(py => py >= predMinY).ToList();
                var succs = GetNeighbours(map, x + 1, y).Where(sy => sy >= succMinY).ToList();

                // A slot qualifies only when both adjacent columns hold a node within one row of
                // it.
                if (preds.Count == 0 || succs.Count == 0) continue;





                var okayPreds = new List<int>();
                var okaySuccs = new List<int>();

                // The pred check does not depend on succ and the succ check does not depend on
                // pred. So any entry of okayPreds pairs safely with any entry of okaySuccs, and
                // they are shuffled independently below.
                foreach (int pred in preds)
                    foreach (int succ in succs)
                        if (!WouldCross(edges, x - 1, pred, y) && !WouldCross(edges, x, y, succ))
                        {
                            if (!okayPreds.Contains(pred)) okayPreds.Add(pred);
                            if (!okaySuccs.Contains(succ)) okaySuccs.Add(succ);
                        }

                if (okayPreds.Count == 0 || okaySuccs.Count == 0) continue;

                var newNode = new MapNode(map, x, y, act);
                map.Nodes[x, y] = newNode;

                okayPreds.Shuffle(rng);
                okaySuccs.Shuffle(rng);

                TryAddEdge(map, edges, x - 1, okayPreds[0], x, y);
                TryAddEdge(map, edges, x, y, x + 1, okaySuccs[0]);

                // The type is pulled after both edges exist, so the new node is checked against
                // its actual predecessor and successor types.
                newNode.StationType = PullFromBucket(bucket, newNode, map, x, xEnd, isH1);

                createdCount++;
            }
        }

        // Rows next to cy (cy-1..cy+1) in column x that hold a node.
        private static List<int> GetNeighbours(GameMap map, int x, int cy)
        {
            var result = new List<int>();
            if (x < 0 || x >= MapLevels) return result;

            int min = (x == 0 || x == XGap || x == XBoss) ? 0 : 1;
            int max = (x == 0 || x == XGap || x == XBoss) ? 0 : MapWidth - 1;

            for (int dy = -1; dy <= 1; dy++)
            {
                int ny = cy + dy;
                if (ny < min || ny > max) continue;
                if (map.Nodes[x, ny] != null) result.Add(ny);
            }
            return result;
        }

        // Lane crossings: extra edges to neighbouring lanes
        private static void AddCrossConnections(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                                RandomGen rng, int xStart, int xEnd)
        {
            for (int x = xStart; x < xEnd; x++)
            {
                for (int y = 1; y < MapWidth; y++)
                {
                    var node = map.Nodes[x, y];
                    if (node == null) continue;

                    var validTargets = new List<(int fromY, int toY)>();

                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int tgtY = y + dy;
                        if (tgtY < 1 || tgtY >= MapWidth) continue;

                        var succ = map.Nodes[x + 1, tgtY];
                        if (succ == null) continue;
                        if (node.FollowerList.Contains(tgtY)) continue;

                        // Must not create two identical node-type predecessors for the same successor
                        if (!IsPlacementValid(succ.StationType, node.StationType, x + 1, xEnd, isH1: false))
                            continue;

                        // Each node gets at most one extra edge, and its target lies within one
                        // row. Edges into the landmark or gap columns are never added here.
                        if (WouldCross(edges, x, y, tgtY)) continue;

                        validTargets.Add((y, tgtY));
                    }

                    if (validTargets.Count < 1) continue;
                    // The rng is drawn only when targets exist. Changing these conditions shifts
                    // every later roll for the same seed.
                    if (rng.NextFloat() < 0.5f) continue;

                    validTargets.Shuffle(rng);
                    var chosen = validTargets.First();
                    TryAddEdge(map, edges, x, chosen.fromY, x + 1, chosen.toY);
                }
            }
        }

        // --- Cleanup / Integrity Sweep ---
        // Hallway nodes missing a predecessor or a successor are patched with a single edge if one fits,
        // otherwise removed. The sweep repeats until no node is removed.

        private static void SweepAndPruneOrphans(GameMap map, List<(int fromX, int fromY, int toY)> edges)
        {
            bool needsSweep = true;

            // Removing a node can strip the only link of a neighbour already checked in this pass.
            // So the pass repeats until nothing is removed. It ends because each repeat needs at
            // least one node to be removed.
            while (needsSweep)
            {
                needsSweep = false;

                // Covers columns 1-14, including landmark columns 5 and 10. Landmark rows that no
                // hallway walker reached have neither side connected and are removed here. Start,
                // gap and boss are never checked.
                for (int x = 1; x < XGap; x++)
                {
                    for (int y = 1; y < MapWidth; y++)
                    {
                        var node = map.Nodes[x, y];
                        if (node == null) continue;

                        bool hasSuccessors = node.FollowerList.Count > 0;
                        bool hasPredecessors = false;

                        if (x == 1)
                        {
                            hasPredecessors = map.Nodes[0, 0] != null && map.Nodes[0, 0].FollowerList.Contains(y);
                        }
                        else
                        {
                            for (int prevY = 1; prevY < MapWidth; prevY++)
                            {
                                var pred = map.Nodes[x - 1, prevY];
                                if (pred != null && pred.FollowerList.Contains(y))
                                {
                                    hasPredecessors = true;
                                    break;
                                }
                            }
                        }

                        if (hasPredecessors && hasSuccessors) continue;

                        // A node with neither side connected is removed without a rescue attempt.
                        // The rescue below therefore only ever fixes one missing side.
                        if (!hasPredecessors && !hasSuccessors)
                        {
                            KillNode(map, edges, x, y);
                            needsSweep = true;
                            continue;
                        }

                        if (!TryRescue(map, edges, x, y, missingPred: !hasPredecessors, missingSucc: !hasSuccessors))
                        {
                            KillNode(map, edges, x, y);
                            needsSweep = true;
                        }
                    }
                }
            }
        }

        // Try to patch a node that lacks one kind of connection.
        private static bool TryRescue(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                      int x, int y, bool missingPred, bool missingSucc)
        {
            var station = map.Nodes[x, y].StationType;

            // Missing succ: look rightward at x+1 for a valid target
            if (missingSucc)
            {
                int nextX = x + 1;
                int minY = (nextX == 0 || nextX == XGap || nextX == XBoss) ? 0 : 1;

                for (int dy = -1; dy <= 1; dy++)
                {
                    int tgtY = y + dy;
                    if (tgtY < minY || tgtY >= MapWidth) continue;

                    var succ = map.Nodes[nextX, tgtY];
                    if (succ == null) continue;

                    // This compares the node's own type at its own column against one neighbour.
                    // The H1 elite limit is not applied here, because isH1 is false.
                    if (IsPlacementValid(station, succ.StationType, x, xEnd: 14, isH1: false))
                        if (TryAddEdge(map, edges, x, y, nextX, tgtY)) return true;
                }
            }

            // Missing pred: look leftward at x-1 for a valid source
            if (missingPred)
            {
                int prevX = x - 1;
                int minY = (prevX == 0 || prevX == XGap || prevX == XBoss) ? 0 : 1;

                for (int dy = -1; dy <= 1; dy++)
                {
                    int tgtY = y + dy;
                    if (tgtY < minY || tgtY >= MapWidth) continue;

                    var pred = map.Nodes[prevX, tgtY];
                    if (pred == null) continue;

                    if (IsPlacementValid(station, pred.StationType, x, xEnd: 14, isH1: false))
                        if (TryAddEdge(map, edges, prevX, tgtY, x, y)) return true;
                }
            }

            return false;
        }

        // Remove a node and all edges referencing it.
        private static void KillNode(GameMap map, List<(int fromX, int fromY, int toY)> edges, int x, int y)
        {
            map.Nodes[x, y] = null;

            // Purge incoming edges stored on the predecessors
            if (x == 1)
            {
                map.Nodes[0, 0]?.FollowerList.Remove(y);
            }
            else
            {
                for (int prevY = 1; prevY < MapWidth; prevY++)
                {
                    var pred = map.Nodes[x - 1, prevY];
                    pred?.FollowerList.Remove(y);
                }
            }

            // The node's own outgoing edges disappear with the slot. Here the list entries from it
            // and the entries into it from column x-1 are purged.
            edges.RemoveAll(e =>
                (e.fromX == x && e.fromY == y) ||
                (e.fromX == x - 1 && e.toY == y));
        }

        // Add an edge if legal (not crossing, not duplicate, both nodes exist).
        private static bool TryAddEdge(GameMap map, List<(int fromX, int fromY, int toY)> edges,
                                       int fx, int fy, int tx, int ty)
        {
            // Endpoints must both exist. A missing node yields false and not an exception.
            if (map.Nodes[fx, fy] == null || map.Nodes[tx, ty] == null) return false;
            if (map.Nodes[fx, fy].FollowerList.Contains(ty)) return false;
            // The duplicate check must come first, because WouldCross skips an exact match and
            // would let a duplicate through.
            if (WouldCross(edges, fx, fy, ty)) return false;

            map.Nodes[fx, fy].FollowerList.Add(ty);
            edges.Add((fx, fy, ty));
            return true;
        }

        // True if an edge from x to x+1 would cross an existing edge.
        // Crossing = strictly opposing Y directions between adjacent columns.
        private static bool WouldCross(List<(int fromX, int fromY, int toY)> edges, int x, int fromY, int toY)
        {
            foreach (var (ex, efy, ety) in edges)
            {
                if (ex != x) continue;
                if (efy == fromY && ety == toY) continue;  // exact match handled by caller
                int fromDelta = efy - fromY;
                int toDelta = ety - toY;
                // A crossing needs the other edge to start strictly on one side and end strictly
                // on the other. Existing (x, 3→4) against new (x, 4→3) gives fromDelta -1 and
                // toDelta 1, which is a cross. A shared end row (delta 0) never counts.
                if (fromDelta != 0 && toDelta != 0 && (fromDelta > 0) != (toDelta > 0)) return true;
            }
            return false;
        }

        // ──────────────────────────────────────────────────────────────────────
        // Utility helpers
        // ──────────────────────────────────────────────────────────────────────

        private static void EnsureNode(GameMap map, int x, int y, int act)
        {
            if (map.Nodes[x, y] == null)
                map.Nodes[x, y] = new MapNode(map, x, y, act);
        }

        // Start, gap and boss columns are strictly Y=0. Other nodes are forced to Y=1-7.
        private static int ClampY(int x, int y)
        {
            if (x == 0 || x == XGap || x == XBoss) return 0;
            // ClampY(3, 0) gives 1, and ClampY(3, 8) gives 7.
            return Math.Max(1, Math.Min(MapWidth - 1, y));
        }
    }

    // Stage decleration:
    public abstract class StSStageBase<T> : StSStageBase where T : Stage
    {
        protected StSStageBase()
        {
            CopyFromVanilla<T>();
        }

        public override void Initialize()
        {
            base.Initialize();
            // Mods registered for the vanilla stage T are applied after base initialization, so
            // they can overwrite values copied in the constructor.
            ListenToVanilla<T>();
        }
    }

    // ── StSStageBase ─────────────────────────────────────────────────────────────
    // Extends NormalStageBase and overrides CreateMap() to produce an StS-style
    // branching map instead of the vanilla wind-god layout.
    public abstract class StSStageBase : NormalStageBase
    {
        // Override CreateMap to produce an StS-style branching map
        public override GameMap CreateMap()
        {
            // MapSeed is read once, so the vanilla fallback gets the same seed as the failed
            // attempt.
            ulong seed = MapSeed;
            string bossId = Boss?.Id;

            try
            {
                BepinexPlugin.log.LogInfo("Creating STS-style map");
                return StsGameMap.CreateStSStyleMap(new RandomGen(seed), bossId, IsSelectingBoss);
            }
            catch (Exception e)
            {
                BepinexPlugin.log.LogError($"Map generation failed, falling back to vanilla: {e.Message}");
                BepinexPlugin.log.LogError(e.StackTrace);
                // A fresh RandomGen is used, so the fallback does not depend on how far the failed
                // attempt consumed the rng.
                return GameMap.CreateNormalMap(new RandomGen(seed), bossId, IsSelectingBoss);
            }
        }
        // copy over values from the specified stage class
        // Make sure Vanilla stage AND this stage file are initialized before copying.
        public void CopyFromVanilla(Type vanillaType)
        {
            if (!typeof(Stage).IsAssignableFrom(vanillaType))
            {
                BepinexPlugin.log.LogError($"The stage type being copied: {vanillaType.Name} is not a stage at all.");
            }
            Stage cache = Library.CreateStage(vanillaType);
            Level = cache.Level;
            CardUpgradedChance = cache.CardUpgradedChance;
            IsSelectingBoss = cache.IsSelectingBoss;
            StoryBossId = cache.StoryBossId;
            EnemyPoolAct1 = cache.EnemyPoolAct1;
            EnemyPoolAct2 = cache.EnemyPoolAct2;
            EnemyPoolAct3 = cache.EnemyPoolAct3;
            EliteEnemyPool = cache.EliteEnemyPool;
            BossPool = cache.BossPool;
            AdventurePool = cache.AdventurePool;
            FirstAdventurePool = cache.FirstAdventurePool;
            TradeAdventureType = cache.TradeAdventureType;
        }
        public void CopyFromVanilla<T>() where T : Stage => CopyFromVanilla(typeof(T));

        //Listen for vanilla modifications to the stage, and copyover if necessary.
        public void ListenToVanilla<T>() where T : Stage
        {
            // Entries are matched by T's class name.
            string vanillaId = typeof(T).Name;
            foreach (var mod in LBoLEntitySideloader.UniqueTracker.Instance.modifyStageActions)
            {
                if (mod.Id == vanillaId)
                {
                    mod.mod.Invoke(this);
                }
            }
        }
    }

    // ── WindGodLakeStsDef ────────────────────────────────────────────────────────
    // A StageTemplate stage that overrides the vanilla Wind God route-building algorithm with the STS-style algorithme
    public sealed class WindGodLakeStsDef : LBoLEntitySideloader.Entities.StageTemplate
    {
        public override LBoLEntitySideloader.IdContainer GetId() => "WindGodLakeSts";

        public override LBoL.ConfigData.StageConfig MakeConfig() => new LBoL.ConfigData.StageConfig(
     "WindGodLakeSts",
     "WindGodLake1", "",
     1,
     "WindGodLake2", 6,
     "", 11,
     "", 16
 );
    }

}
