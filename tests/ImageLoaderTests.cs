/*
 * Checks the plugin's image loader against a 3 by 2 PNG embedded in this test assembly. It covers
 * the sprite size, an effect object that is cached by name and parented under EffectParent with
 * its particles idle, a renderer that stays hidden for one frame and shows on the next, and a
 * fallback object named with a _Failed suffix when no file is found.
 */
using LBoLEntitySideloader.Resource;
using StsMap.ImageLoader;
using UnityEngine;
using Xunit;

namespace StsMap.Tests
{
    public class ImageLoaderTests
    {
        [Fact]
        public void EffectObject_IsBuiltFromTheEmbeddedPng_KeptByName_AndShownAfterAFrame()
        {
            Host.Load();
            // Points the loader at this assembly's embedded resources, which hold the Melrevan
            // PNG.
            BepinexPlugin.embeddedSource = new EmbeddedSource(typeof(ImageLoaderTests).Assembly);
            Assert.Equal(new Rect(0f, 0f, 3f, 2f), MelrevanImageLoader.LoadSprite("Melrevan").rect);

            var effect = MelrevanImageLoader.LoadEffectGameObject("Melrevan");
            Assert.Same(effect, MelrevanImageLoader.LoadEffectGameObject("Melrevan"));
            Assert.Equal(("EffectParent", new Vector3(-10f, 0f, 0f)), (effect.transform.parent.name, effect.transform.parent.position));
            var renderer = effect.GetComponent<SpriteRenderer>();
            Assert.Equal(new Rect(0f, 0f, 3f, 2f), renderer.sprite.rect);
            var particles = effect.GetComponent<ParticleSystem>();
            Assert.Equal((false, ParticleSystemStopAction.Disable, false), (particles.main.playOnAwake, particles.main.stopAction, particles.emission.enabled));

            // The first frame leaves the renderer off. The second frame logs the message, turns
            // the renderer on and resets the local position.
            Frame.Step();
            Assert.False(renderer.enabled);
            Assert.Contains("Melrevan Exists!", Host.Capture(Frame.Step));
            Assert.True(renderer.enabled);
            Assert.Equal(default, effect.transform.localPosition);

            GameObject missing = null;
            Assert.Contains("Failed to load effect sprite at path: Nothing.png", Host.Capture(() => missing = MelrevanImageLoader.LoadEffectGameObject("Nothing")));
            Assert.Equal("Nothing_Failed", missing.name);
        }
    }
}
