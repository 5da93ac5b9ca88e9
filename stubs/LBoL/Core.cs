// Stand-in for Lost Branch of Legend (the game): its random numbers, entity library and config tables, runs,
// stages, jade boxes and maps, with plain content of its own. No combat, story or save data.
using LBoL.Base;
using LBoL.ConfigData;
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Core.Stories;
using LBoL.EntityLib.Stages.NormalStages;

namespace LBoL.Base
{
    // Seeded 64-bit generator (splitmix64): the same seed gives the same numbers.
    public sealed class RandomGen
    {
        private ulong state;
        public RandomGen(ulong seed) => state = seed;

        public ulong NextULong()
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        // Between min and max, both included.
        public int NextInt(int min, int max) => min + (int)(NextULong() % (ulong)(max - min + 1));
        public float NextFloat() => (NextULong() >> 40) / 16777216f;
    }
}

namespace LBoL.Base.Extensions
{
    public static class CollectionsExtensions
    {
        public static void Shuffle<T>(this IList<T> list, RandomGen rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.NextInt(0, i);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}

namespace LBoL.ConfigData
{
    public sealed record StageConfig(string MainName, string Stage0Event, string Stage1Event, int Stage1, string Stage2Event,
                                     int Stage2, string Stage3Event, int Stage3, string EmptyEvent, int Length)
    {
        private static readonly Dictionary<string, StageConfig> Table = new Dictionary<string, StageConfig>();
        public static void Add(string id, StageConfig config) => Table[id] = config;
        public static StageConfig FromId(string id) => Table.GetValueOrDefault(id);
    }

    public sealed class JadeBoxConfig
    {
        private static readonly Dictionary<string, JadeBoxConfig> Table = new Dictionary<string, JadeBoxConfig>();
        public static void Add(string id, JadeBoxConfig config) => Table[id] = config;
        public static JadeBoxConfig FromId(string id) => Table.GetValueOrDefault(id);

        public string Id { get; set; }
        public int Value1 { get; set; }
    }
}

namespace LBoL.Core.Stations
{
    public enum StationType { None, Entry, Enemy, EliteEnemy, Adventure, Gap, Shop, Select, Trade, Supply, Boss }
}

namespace LBoL.Core.Stories
{
    public sealed class BambooForest0 { }
    public sealed class BambooForest1 { }
    public sealed class BambooForest2 { }
    public sealed class BambooForest3 { }

    public sealed class BlackPattern
    {
        public const string Id = nameof(BlackPattern);
    }
}

namespace LBoL.Core
{
    public enum Locale { En, Zh, Ja }

    // The game's texts for the current locale.
    public static class Localization
    {
        public static Locale CurrentLocale { get; set; } = Locale.En;
        public static readonly Dictionary<string, string> Texts = Enum.GetValues<StationType>().ToDictionary(t => $"Map.{t}", t => t.ToString());

        public static string Localize(this string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }

    // The game's entities by Id: its own stages, and what mods register.
    public static class Library
    {
        private static readonly Dictionary<string, Type> Types = new[] { typeof(BambooForest), typeof(XuanwuRavine), typeof(WindGodLake), typeof(FinalStage) }
            .ToDictionary(t => t.Name);

        public static void Register(string id, Type type) => Types[id] = type;

        public static Stage CreateStage(Type type)
        {
            var stage = (Stage)Activator.CreateInstance(Types[type.Name]);
            stage.Initialize();
            return stage;
        }

        public static T CreateStage<T>() where T : Stage => (T)CreateStage(typeof(T));

        public static JadeBox CreateJadeBox(string id)
        {
            var jadeBox = (JadeBox)Activator.CreateInstance(Types[id]);
            jadeBox.Initialize();
            return jadeBox;
        }
    }

    public sealed class EnemyGroupEntry
    {
        public EnemyGroupEntry(string id) => Id = id;
        public string Id { get; }
    }

    public abstract class Stage
    {
        public string Id => GetType().Name;
        public StageConfig Config { get; private set; }
        public int Level { get; set; }
        public float CardUpgradedChance { get; set; }
        public bool IsSelectingBoss { get; set; }
        public string StoryBossId { get; set; }
        public string[] EnemyPoolAct1 { get; set; }
        public string[] EnemyPoolAct2 { get; set; }
        public string[] EnemyPoolAct3 { get; set; }
        public string[] EliteEnemyPool { get; set; }
        public string[] BossPool { get; set; }
        public Type[] AdventurePool { get; set; }
        public Type[] FirstAdventurePool { get; set; }
        public Type TradeAdventureType { get; set; }
        public ulong MapSeed { get; set; }
        public EnemyGroupEntry Boss { get; set; }
        public bool IsNormalFinal { get; private set; }
        public bool IsTrueEndFinal { get; private set; }

        public Stage AsNormalFinal()
        {
            IsNormalFinal = true;
            return this;
        }

        public Stage AsTrueEndFinal()
        {
            IsTrueEndFinal = true;
            return this;
        }

        public virtual void Initialize() => Config = StageConfig.FromId(Id);

        public virtual GameMap CreateMap() => GameMap.CreateNormalMap(new RandomGen(MapSeed), Boss?.Id, IsSelectingBoss);
    }

    public class JadeBox
    {
        public string Id => GetType().Name;
        public JadeBoxConfig Config { get; private set; }
        public int Value1 => Config.Value1;
        public string Name => $"{Id}.Name".Localize();
        public string Description => $"{Id}.Description".Localize();

        public virtual void Initialize() => Config = JadeBoxConfig.FromId(Id);
    }

    public sealed class GameRunController
    {
        // Each stage gets its map seed, and its boss from its pool, from the run's seed.
        public GameRunController(ulong seed, Stage[] stages, params JadeBox[] jadeBoxes)
        {
            var rng = new RandomGen(seed);
            foreach (var stage in stages)
            {
                stage.MapSeed = rng.NextULong();
                stage.Boss = new EnemyGroupEntry(stage.BossPool[rng.NextInt(0, stage.BossPool.Length - 1)]);
            }
            Stages = stages;
            JadeBoxes = jadeBoxes;
        }

        public Stage[] Stages { get; }
        public IReadOnlyList<JadeBox> JadeBoxes { get; }
        public Stage CurrentStage { get; private set; }
        public GameMap CurrentMap { get; private set; }

        public bool HasJadeBox<T>() where T : JadeBox => JadeBoxes.Any(j => j is T);

        public void EnterStage(int index)
        {
            CurrentStage = Stages[index];
            CurrentMap = CurrentStage.CreateMap();
            CurrentMap.VisitingNode = CurrentMap.StartNode;
        }

        public void EnterMapNode(MapNode node)
        {
            CurrentMap.VisitingNode.Status = MapNodeStatus.Passed;
            node.Status = MapNodeStatus.Visiting;
            CurrentMap.VisitingNode = node;
        }
    }

    public enum MapNodeStatus { None, Visiting, Passed, Cleared }

    public sealed class MapNode
    {
        public MapNode(GameMap map, int x, int y, int act)
        {
            Map = map;
            X = x;
            Y = y;
            Act = act;
        }

        public GameMap Map { get; }
        public int X { get; }
        public int Y { get; }
        public int Act { get; }
        public StationType StationType { get; set; }
        public List<int> FollowerList { get; } = new List<int>();
        public MapNodeStatus Status { get; set; }
    }

    public sealed class GameMap
    {
        public enum UiType { Normal, WindGod }

        public GameMap(int levels, int width, UiType uiType, string bossId)
        {
            Nodes = new MapNode[levels, width];
            Levels = levels;
            Width = width;
            BossId = bossId;
        }

        public MapNode[,] Nodes { get; }
        public int Levels { get; }
        public int Width { get; }
        public string BossId { get; }
        public MapNode StartNode { get; set; }
        public MapNode BossNode { get; set; }
        public MapNode EndNode { get; set; }
        public MapNode VisitingNode { get; set; }

        // The game's plain map, 5 rows wide: entry, four columns of lanes, select or trade, boss.
        public static GameMap CreateNormalMap(RandomGen rng, string bossId, bool isSelectingBoss)
        {
            var map = new GameMap(7, 5, UiType.Normal, bossId);
            var types = new[] { StationType.Enemy, StationType.Adventure, StationType.EliteEnemy, StationType.Shop, StationType.Gap };
            map.StartNode = map.Nodes[0, 2] = new MapNode(map, 0, 2, 1) { StationType = StationType.Entry, Status = MapNodeStatus.Cleared };
            for (int x = 1; x <= 4; x++)
                for (int y = 0; y < 5; y++)
                {
                    map.Nodes[x, y] = new MapNode(map, x, y, 1) { StationType = x == 1 ? StationType.Enemy : types[rng.NextInt(0, types.Length - 1)] };
                    map.Nodes[x - 1, x == 1 ? 2 : y].FollowerList.Add(y);
                    if (x == 4) map.Nodes[x, y].FollowerList.Add(2);
                }
            map.Nodes[5, 2] = new MapNode(map, 5, 2, 1) { StationType = isSelectingBoss ? StationType.Select : StationType.Trade };
            map.Nodes[5, 2].FollowerList.Add(2);
            map.BossNode = map.EndNode = map.Nodes[6, 2] = new MapNode(map, 6, 2, 1) { StationType = StationType.Boss };
            return map;
        }
    }
}

namespace LBoL.EntityLib.Stages.NormalStages
{
    public abstract class NormalStageBase : Stage
    {
        // Fills the stage's content, named after the stage.
        protected void SetContent(int level, bool selectsBoss, Type[] adventures, Type tradeAdventure)
        {
            Level = level;
            CardUpgradedChance = level * 0.1f;
            IsSelectingBoss = selectsBoss;
            StoryBossId = Id + "StoryBoss";
            EnemyPoolAct1 = new[] { Id + "Enemy1", Id + "Enemy2" };
            EnemyPoolAct2 = new[] { Id + "Enemy3", Id + "Enemy4" };
            EnemyPoolAct3 = new[] { Id + "Enemy5", Id + "Enemy6" };
            EliteEnemyPool = new[] { Id + "Elite1", Id + "Elite2" };
            BossPool = new[] { Id + "Boss1", Id + "Boss2", Id + "Boss3" };
            AdventurePool = adventures;
            FirstAdventurePool = adventures.Take(1).ToArray();
            TradeAdventureType = tradeAdventure;
        }
    }

    public sealed class BambooForest : NormalStageBase
    {
        public BambooForest() => SetContent(1, false, new[] { typeof(BambooForest1), typeof(BambooForest2) }, typeof(BambooForest3));
    }

    public sealed class XuanwuRavine : NormalStageBase
    {
        public XuanwuRavine() => SetContent(2, true, new[] { typeof(BambooForest2) }, typeof(BlackPattern));
    }

    public sealed class WindGodLake : NormalStageBase
    {
        public WindGodLake() => SetContent(3, true, new[] { typeof(BambooForest0), typeof(BambooForest1) }, null);
    }

    public sealed class FinalStage : NormalStageBase
    {
        public FinalStage() => SetContent(4, false, Type.EmptyTypes, null);
    }
}
