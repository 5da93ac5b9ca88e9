// Stand-in for Lost Branch of Legend's UI (the game's presentation layer): the new-run panel and the map panel
// built as the game's prefabs are, with the widgets the mod reaches into.
using LBoL.Core;
using LBoL.Core.Stations;
using LBoL.Presentation.I10N;
using LBoL.Presentation.UI.ExtraWidgets;
using LBoL.Presentation.UI.Widgets;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LBoL.Presentation.I10N
{
    public sealed class LocalizedText : MonoBehaviour
    {
        public string key;
    }
}

namespace LBoL.Presentation.UI
{
    public interface IInputActionHandler
    {
        void OnCancel();
    }

    internal static class Prefab
    {
        internal static GameObject Child(Transform parent, string name, params Type[] components)
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(parent, false);
            return child;
        }
    }
}

namespace LBoL.Presentation.UI.ExtraWidgets
{
    public sealed class SimpleTooltipSource : MonoBehaviour
    {
        public string Title { get; private set; }
        public string Content { get; private set; }

        public void SetDirect(string title, string content = null)
        {
            Title = title;
            Content = content;
        }
    }
}

namespace LBoL.Presentation.UI.Widgets
{
    public sealed class SwitchWidget : MonoBehaviour, IPointerClickHandler
    {
        public UnityEvent<bool> onToggleChanged = new UnityEvent<bool>();
        public bool IsOn { get; private set; }

        public void AddListener(UnityAction<bool> call) => onToggleChanged.AddListener(call);
        public void SetValueWithoutNotifier(bool value, bool instant) => IsOn = value;

        public void OnPointerClick(PointerEventData eventData)
        {
            IsOn = !IsOn;
            onToggleChanged.Invoke(IsOn);
        }
    }

    public sealed class MapNodeWidget : MonoBehaviour
    {
        private static readonly Dictionary<StationType, Sprite> StationSprites = new Dictionary<StationType, Sprite>();

        public Image iconImage;
        public Image outerImage;
        public TextMeshProUGUI bossName;
        public Sprite bossUnselect;

        public MapNode MapNode { get; private set; }

        // A boss shows its name instead of an icon.
        public void Initialize(MapNode mapNode)
        {
            MapNode = mapNode;
            bool isBoss = mapNode.StationType == StationType.Boss;
            GetComponent<SimpleTooltipSource>().SetDirect($"Map.{mapNode.StationType}".Localize());
            bossName.text = isBoss ? mapNode.Map.BossId : null;
            bossName.gameObject.SetActive(isBoss);
            iconImage.gameObject.SetActive(!isBoss);
            UpdateStatus();
        }

        internal void UpdateStatus()
        {
            var type = MapNode.StationType;
            if (type == StationType.Boss) return;
            if (!StationSprites.TryGetValue(type, out var sprite)) StationSprites[type] = sprite = new Sprite(type + "Icon", default);
            iconImage.sprite = sprite;
        }
    }
}

namespace LBoL.Presentation.UI.Panels
{
    public sealed class StartGameData
    {
        public Func<Stage[]> StagesCreateFunc { get; set; }
    }

    public sealed class StartGamePanel : MonoBehaviour
    {
        private Stage[] _stages;
        private bool _randomResult;

        private void Awake()
        {
            var mainRoot = Prefab.Child(Prefab.Child(transform, "DifficultyPanel").transform, "MainRoot");
            var randomResult = Prefab.Child(mainRoot.transform, "RandomResult", typeof(RectTransform), typeof(SwitchWidget), typeof(SimpleTooltipSource));
            randomResult.GetComponent<SwitchWidget>().AddListener(isOn => _randomResult = isOn);
            randomResult.GetComponent<SimpleTooltipSource>().SetDirect("Random Result");
            var textRoot = Prefab.Child(randomResult.transform, "TextRoot").transform;
            foreach (var state in new[] { "On", "Off" })
            {
                var text = Prefab.Child(textRoot, "Text" + state, typeof(LocalizedText), typeof(TextMeshProUGUI));
                text.GetComponent<LocalizedText>().key = "StartGame.RandomResult" + state;
                text.GetComponent<TextMeshProUGUI>().text = "Random Result " + state;
            }
        }

        public bool IsVisible { get; private set; }

        public void Show(StartGameData data)
        {
            IsVisible = true;
            OnShowing(data);
        }

        private void OnShowing(StartGameData data) => _stages = data.StagesCreateFunc();

        public GameRunController StartGame(ulong seed, params JadeBox[] jadeBoxes) => new GameRunController(seed, _stages, jadeBoxes);
    }

    public sealed class MapPanel : MonoBehaviour, IInputActionHandler
    {
        public MapNodeWidget[,] _mapNodeWidgets;
        private GameObject _nodePrefab;
        private Transform _mapRoot;

        private void Awake()
        {
            _mapRoot = Prefab.Child(transform, "MapRoot").transform;
            _nodePrefab = new GameObject("MapNodeWidget", typeof(RectTransform), typeof(MapNodeWidget), typeof(SimpleTooltipSource));
            _nodePrefab.GetComponent<RectTransform>().sizeDelta = new Vector2(140f, 140f);
            var widget = _nodePrefab.GetComponent<MapNodeWidget>();
            widget.outerImage = Prefab.Child(_nodePrefab.transform, "Outer", typeof(Image)).GetComponent<Image>();
            widget.iconImage = Prefab.Child(_nodePrefab.transform, "Icon", typeof(Image)).GetComponent<Image>();
            widget.bossName = Prefab.Child(_nodePrefab.transform, "BossName", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            widget.bossUnselect = new Sprite("BossUnselect", default);
        }

        public GameRunController GameRun { get; private set; }
        public bool IsVisible { get; private set; }

        public void Show(GameRunController gameRun)
        {
            GameRun = gameRun;
            IsVisible = true;
            GenerateMapUI();
            UpdateMapNodesStatus();
        }

        public void GenerateMapUI()
        {
            var map = GameRun.CurrentMap;
            _mapNodeWidgets = new MapNodeWidget[map.Levels, map.Width];
            for (int x = 0; x < map.Levels; x++)
                for (int y = 0; y < map.Width; y++)
                {
                    var mapNode = map.Nodes[x, y];
                    if (mapNode == null) continue;
                    var widget = Instantiate(_nodePrefab, _mapRoot).GetComponent<MapNodeWidget>();
                    widget.transform.localPosition = new Vector3(mapNode.X * 240f, (mapNode.Y - 2.50f) * 350f);
                    widget.Initialize(mapNode);
                    _mapNodeWidgets[x, y] = widget;
                }
        }

        // Called when the map opens and after each move.
        public void UpdateMapNodesStatus()
        {
            foreach (var widget in _mapNodeWidgets) widget?.UpdateStatus();
        }

        void IInputActionHandler.OnCancel() => IsVisible = false;
    }
}
