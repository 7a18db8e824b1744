/*
 * Prices and prepares people for hauling work: Quote copies a template into runtime data, sets one
 * skill's experience through SetSkill, and reads the wage from that runtime data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Nivalis;
using Nivalis.GhostSystem.Ai;
using Nivalis.InventorySystem;
using Nivalis.SkillSystem;
using NivalisUnofficialPatch.Core;
using UnityEngine;

// IL2CPP person access and persistence for haulers and venue workers.
namespace NivalisUnofficialPatch.Hauling
{

    // Managed wages and native person restoration for specialist hauling.
    internal static class HaulPeople
    {
        internal static int Quote(Person template, SkillDefinition skill, float experience)
        {
            var runtime = new RuntimePersonData(template);
            SetSkill(runtime, skill, experience);
            // Only the wage's y component is used, and it is floored at zero, so a negative y
            // quotes 0.
            return Math.Max(0, runtime.CalculateBaseWage().y);
        }

        internal static void Prepare(Person person)
            => person._skills = new Il2CppSystem.Collections.Generic.List<SkillLevelDefinition>();

        internal static void SetSkill(RuntimePersonData runtime, SkillDefinition skill, float experience)
        {
            // A null skill, or experience that is NaN, infinite or negative, throws instead of
            // being stored; zero is accepted.
            if (skill == null || !float.IsFinite(experience) || experience < 0f)
                throw new InvalidOperationException("Invalid hauler skill definition.");
            runtime.Skills[skill] = experience;
        }
    }
}
