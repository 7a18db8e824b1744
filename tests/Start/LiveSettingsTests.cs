using BepInEx.Configuration;
using CrazyMinnow.SALSA;
using Nivalis;
using Nivalis.DayNightCycle;
using UnityEngine;
using Xunit;

namespace NivalisUnofficialPatch.Tests;

public class LiveSettingsTests
{
    static ConfigEntry<bool> Setting(string section, string key) => (ConfigEntry<bool>)PluginHost.Config[new ConfigDefinition(section, key)];

    [Fact]
    public void ChangingLightingRefreshCacheInvalidatesTheLightingCache()
    {
        PluginHost.Start();
        var go = new GameObject("Lighting");
        var manager = go.AddComponent<LightCycleManager>();
        manager.sunLightComponent = go.AddComponent<SunLight>();
        for (int i = 0; i < 3; i++) manager.UpdateLightingInternal(true, true);
        long skipped = LightingPatches.Skipped;
        manager.UpdateLightingInternal(true, true);
        Assert.Equal(skipped + 1, LightingPatches.Skipped); // an unchanged refresh is reused
        var cache = Setting("Performance", "LightingRefreshCache");
        cache.Value = false;
        cache.Value = true;
        manager.UpdateLightingInternal(true, true);
        Assert.Equal(skipped + 1, LightingPatches.Skipped);
        UnityEngine.Object.DestroyImmediate(go);
    }

    static (GameObject Character, AudioSource Voice, CharacterCommunication Communication) Speaker(string name)
    {
        var go = new GameObject(name);
        var character = go.AddComponent<Character>();
        var salsa = go.AddComponent<Salsa>();
        salsa.audioSrc = go.AddComponent<AudioSource>();
        character.Communication = go.AddComponent<CharacterCommunication>();
        character.Communication.Salsa = salsa;
        return (go, salsa.audioSrc, character.Communication);
    }

    [Fact]
    public void MuteAvaVoiceMutesOnlyAvaAndRestoresHer()
    {
        PluginHost.Start();
        var ava = Speaker("Ava");
        var other = Speaker("Marco");
        var mute = Setting("Audio", "MuteAvaVoice");
        mute.Value = true;
        Assert.True(ava.Voice.mute);
        Assert.False(other.Voice.mute);
        var arriving = Speaker("Ava(Clone)");
        arriving.Communication.StartDialogue();
        Assert.True(arriving.Voice.mute);
        mute.Value = false;
        Assert.False(ava.Voice.mute);
        Assert.False(arriving.Voice.mute);
        foreach (var go in new[] { ava.Character, other.Character, arriving.Character }) UnityEngine.Object.DestroyImmediate(go);
    }
}
