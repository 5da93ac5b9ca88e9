// Stand-in for the LBoL Entity Sideloader (the game's modding framework): entity ids, templates and their
// registration with the game's Library and config tables, resource sources, sprites, localization files and
// the stage modifications that mods register.
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using LBoL.ConfigData;
using LBoL.Core;
using LBoLEntitySideloader.Attributes;
using LBoLEntitySideloader.Entities;
using LBoLEntitySideloader.Resource;
using UnityEngine;
using YamlDotNet.Serialization;

namespace LBoLEntitySideloader
{
    public static class EntityManager
    {
        public const string guid = "LBoLEntitySideloader";

        // Registers every template of the calling assembly with its [EntityLogic] class under the template's Id.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterSelf()
        {
            var assembly = Assembly.GetCallingAssembly();
            var types = assembly.GetTypes();
            int count = 0;
            foreach (var type in types.Where(t => !t.IsAbstract && typeof(EntityDefinition).IsAssignableFrom(t)))
            {
                var definition = (EntityDefinition)Activator.CreateInstance(type);
                string id = (string)definition.GetId();
                var logic = types.Single(t => t.GetCustomAttribute<EntityLogicAttribute>()?.DefinitionType == type);
                definition.Register(id);
                Library.Register(id, logic);
                count++;
            }
            Console.WriteLine($"[Info   :{"Sideloader",10}] Registered {count} entities of {assembly.GetName().Name}");
        }
    }

    public readonly struct IdContainer
    {
        private readonly string id;
        private IdContainer(string id) => this.id = id;
        public static implicit operator IdContainer(string id) => new IdContainer(id);
        public static explicit operator string(IdContainer container) => container.id;
        public override string ToString() => id;
    }

    public sealed class UniqueTracker
    {
        public static UniqueTracker Instance { get; } = new UniqueTracker();

        // Stage modifications that mods register, by the Id of the stage they modify.
        public readonly List<(string Id, Func<Stage, Stage> mod)> modifyStageActions = new List<(string Id, Func<Stage, Stage> mod)>();
    }
}

namespace LBoLEntitySideloader.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntityLogicAttribute : Attribute
    {
        public EntityLogicAttribute(Type definitionType) => DefinitionType = definitionType;
        public Type DefinitionType { get; }
    }
}

namespace LBoLEntitySideloader.Entities
{
    public abstract class EntityDefinition
    {
        public abstract IdContainer GetId();
        internal abstract void Register(string id);
    }

    public abstract class StageTemplate : EntityDefinition
    {
        public abstract StageConfig MakeConfig();
        internal override void Register(string id) => StageConfig.Add(id, MakeConfig());
    }

    public abstract class JadeBoxTemplate : EntityDefinition
    {
        public abstract JadeBoxConfig MakeConfig();
        public abstract LocalizationOption LoadLocalization();
        public JadeBoxConfig DefaultConfig() => new JadeBoxConfig { Id = (string)GetId() };

        internal override void Register(string id)
        {
            LoadLocalization();
            JadeBoxConfig.Add(id, MakeConfig());
        }
    }
}

namespace LBoLEntitySideloader.Resource
{
    public interface IResourceSource
    {
        // The file's bytes, or null when the source has no such file.
        byte[] Load(string id);
    }

    // The manifest resources embedded in an assembly, found by their file name.
    public sealed class EmbeddedSource : IResourceSource
    {
        private readonly Assembly assembly;
        public EmbeddedSource(Assembly assembly) => this.assembly = assembly;

        public byte[] Load(string id)
        {
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == id || n.EndsWith("." + id.Replace('/', '.')));
            if (name == null) return null;
            using var stream = new MemoryStream();
            assembly.GetManifestResourceStream(name).CopyTo(stream);
            return stream.ToArray();
        }
    }

    // A plugin's own folder, BepInEx/plugins/<name>.
    public sealed class DirectorySource : IResourceSource
    {
        private readonly string root;
        public DirectorySource(string name) => root = Path.Combine(BepInEx.Paths.PluginPath, name);

        public byte[] Load(string id)
        {
            string path = Path.Combine(root, id);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }

    public static class ResourceLoader
    {
        // A sprite of the PNG file's size (read from its header), or null when the source has no such file.
        public static Sprite LoadSprite(string id, IResourceSource source, Rect? rect = null, int ppu = 100)
        {
            var png = source.Load(id);
            if (png == null) return null;
            var size = new Rect(0f, 0f, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
            return new Sprite(Path.GetFileNameWithoutExtension(id), rect ?? size, ppu);
        }
    }

    public sealed class LocalizationOption
    {
        public LocalizationOption(BatchLocalization batch) => Batch = batch;
        public BatchLocalization Batch { get; }
    }

    // Entity texts from <suffix>/<prefix><Locale>.yaml files: one map per entity Id, keyed by Name, Description...
    public sealed class BatchLocalization
    {
        private readonly IResourceSource source;
        private readonly string suffix;
        private readonly Dictionary<Locale, Dictionary<string, Dictionary<string, string>>> files = new Dictionary<Locale, Dictionary<string, Dictionary<string, string>>>();

        public BatchLocalization(IResourceSource source, Type templateType, string locFilesLocationSuffix = "", Locale exportToLocFilesLocation = Locale.En)
        {
            this.source = source;
            suffix = locFilesLocationSuffix;
        }

        public void DiscoverAndLoadLocFiles(string fileName)
        {
            foreach (var locale in Enum.GetValues<Locale>())
            {
                var yaml = source.Load(Path.Combine(suffix, fileName + locale + ".yaml"));
                if (yaml != null)
                    files[locale] = new Deserializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(Encoding.UTF8.GetString(yaml));
            }
        }

        // Hands the entity's texts for the game's current locale to the game.
        public LocalizationOption AddEntity(EntityDefinition entity)
        {
            string id = (string)entity.GetId();
            if (files.TryGetValue(Localization.CurrentLocale, out var entities) && entities.TryGetValue(id, out var texts))
                foreach (var (key, text) in texts) Localization.Texts[$"{id}.{key}"] = text;
            return new LocalizationOption(this);
        }
    }
}
