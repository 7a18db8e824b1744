using Nivalis;
using UnityEngine;

namespace Cyvevia.NivalisMods;

// A character's projected capsule passes through triggers and the character's own colliders; anything else blocks it.
internal static class CharacterClearance
{
    internal static bool Blocks(Character character, Collider hit) =>
        hit != null && !hit.isTrigger && (character == null || !hit.transform.IsChildOf(character.transform));
}
