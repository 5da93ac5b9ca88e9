/*
 * Loads embedded PNG sprites by name and, for effects, wraps each sprite in a cached GameObject
 * that carries a SpriteRenderer and an idle ParticleSystem. These objects sit under one persistent
 * hidden root. LoadEffectGameObject creates that root on its first call. For a name it has already
 * built it returns the cached object, and otherwise it builds and caches a new one. The
 * EffectHider attached to each built object keeps its sprite invisible for one frame, then moves
 * it to its parent's origin and shows it again.
 */
using UnityEngine;
using System.Collections.Generic;
using LBoL.Base;
using LBoL.Core;
using LBoLEntitySideloader;
using LBoLEntitySideloader.Resource;
using System.Collections;

namespace StsMap.ImageLoader
{
    public sealed class MelrevanImageLoader
    {
        // Holds all of our effect objects
        public static Dictionary<string, GameObject> effectObjects = new Dictionary<string, GameObject>();

        // A hidden, static parent to keep the scene hierarchy clean and prevent destruction
        public static GameObject effectParent;

        // Standard image extension
        public static string file_extension = ".png";

        public class EffectHider : MonoBehaviour
        {
            private void Start()
            {
                // Unity appends "(Clone)" to instantiated copies, so only the objects built by
                // LoadEffectGameObject run the hide-and-reset coroutine; copies keep their own
                // position.
                if (!base.name.Contains("Clone"))
                {
                    base.StartCoroutine(HideAfterFrame());
                }
            }

            private IEnumerator HideAfterFrame()
            {
                if (TryGetComponent<SpriteRenderer>(out SpriteRenderer renderer))
                {
                    renderer.enabled = false;
                }
                // Waiting one frame keeps the sprite hidden during its first render; afterwards
                // the object is snapped to the parent's origin and shown again.
                yield return null;
                transform.localPosition = new Vector3(0f, 0f, 0f);

                if (renderer != null)
                {
                    renderer.enabled = true;
                }
                Debug.Log("Melrevan Exists!");
            }

        }
        public static GameObject LoadEffectGameObject(string imageName)
        {
            if (effectParent == null)
            {
                Debug.Log("Spawned effect parent");
                effectParent = new GameObject("EffectParent");
                // Kept across scene loads so the objects cached in effectObjects stay valid, and
                // placed at x = -10, the point every effect child is reset to.
                UnityEngine.Object.DontDestroyOnLoad(effectParent);
                effectParent.transform.position = new Vector3(-10f, 0f, 0f);
            }

            if (effectObjects.TryGetValue(imageName, out GameObject existingEffect))
            {
                return existingEffect;
            }
            // Append the image extension to the name
            string fileName = imageName + file_extension;

            // Load the base sprite from the embedded source
            Sprite baseSprite = ResourceLoader.LoadSprite(
                fileName,
                BepinexPlugin.embeddedSource,
                null,
                256
            );
            Debug.Log("Trying to load " + imageName);

            if (baseSprite == null)
            {
                Debug.LogWarning($"Failed to load effect sprite at path: {fileName}");
                // A failed load returns a fresh empty object that is not cached, so each later
                // call with the same name retries the load and creates another object.
                return new GameObject(imageName + "_Failed");
            }

            // Spawn an empty object that will act as the container for the effect sprite
            GameObject effectObj = new GameObject(imageName + "_Effect");
            effectObj.transform.parent = effectParent.transform;
            effectObj.AddComponent<EffectHider>();

            SpriteRenderer spriteRenderer = effectObj.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = baseSprite;

            ParticleSystem particleSystem = effectObj.AddComponent<ParticleSystem>();
            var main = particleSystem.main;
            main.playOnAwake = false;
            // Because playback on awake and emission are both off, the particle system emits
            // nothing as built here.
            main.stopAction = ParticleSystemStopAction.Disable;

            var emission = particleSystem.emission;
            emission.enabled = false;

            Debug.Log($"Spawning the effect object of {imageName} successful!");
            effectObjects[imageName] = effectObj;

            return effectObj;
        }

        public static Sprite LoadSprite(IdContainer ID)
        {
            // The ID is converted to its string and given the .png extension; unlike the effect
            // path, this result is not cached.
            string path = (string)ID + file_extension;

            // Load the sprite from the embedded source
            return ResourceLoader.LoadSprite(path, BepinexPlugin.embeddedSource);
        }
    }
}
