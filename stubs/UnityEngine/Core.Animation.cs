// Stand-in for the UnityEngine pieces the greenhouse workers use beyond the core: Vector2Int, Pose, Random.Range
// and the Animator parameters and root motion (AnimationModule).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public partial struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }

    public static partial class Random
    {
        private static readonly System.Random source = new(1);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : source.Next(minInclusive, maxExclusive);
    }

    public partial class Animator
    {
        private readonly Dictionary<int, float> floats = new();
        private readonly Dictionary<int, bool> bools = new();
        public bool applyRootMotion { get; set; } = true;
        public static int StringToHash(string name) => name.GetHashCode();
        public void SetFloat(int id, float value) => floats[id] = value;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
    }
}
