using CrazyMinnow.SALSA;
using HarmonyLib;
using Nivalis;
using UnityEngine;

namespace NivalisUnofficialPatch;

// Ava's dialogue voice is the AudioSource her lip sync follows. Muting it keeps playback time, so subtitles and
// dialogue timing stay, and every other speaker keeps its own source.
internal static class AvaVoice
{
    static bool mute;
    static readonly Dictionary<IntPtr, (AudioSource Source, bool Original)> muted = new();

    internal static void Apply(bool value)
    {
        if (!value) { Clear(); return; }
        mute = true;
        foreach (Character character in UnityEngine.Object.FindObjectsOfType<Character>()) Mute(character);
    }

    internal static void Clear()
    {
        mute = false;
        foreach ((AudioSource source, bool original) in muted.Values)
            if (source != null) source.mute = original;
        muted.Clear();
    }

    static void Mute(Character character)
    {
        if (!mute || character == null || Name(character.name) != "Ava") return;
        Salsa salsa = character.Communication == null ? null : character.Communication.Salsa;
        AudioSource voice = salsa == null ? null : salsa.audioSrc;
        if (voice == null || muted.ContainsKey(voice.Pointer)) return;
        muted.Add(voice.Pointer, (voice, voice.mute));
        voice.mute = true;
    }

    static string Name(string name) => name.Replace("(Clone)", "").Trim();

    // Ava may enter the scene after the setting is applied: her voice is muted before her dialogue starts.
    [HarmonyPatch]
    static class Dialogue
    {
        static IEnumerable<System.Reflection.MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(CharacterCommunication))
            .Where(method => method.Name is "StartDialogue" or "StartTalk");
        static void Prefix(CharacterCommunication __instance)
        {
            try { if (mute) Mute(__instance.GetComponentInParent<Character>()); }
            catch (Exception exception) { ModFaults.Report("Ava voice", exception); }
        }
    }
}
