namespace NivalisUnofficialPatch.Core;

internal static class DistantPresentationPolicy
{
    internal static float SquaredDistance(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        float x = x1 - x2, y = y1 - y2, z = z1 - z2;
        return x * x + y * y + z * z;
    }

    // Hysteresis: far from farMetres on, and stays far until closer than nearMetres. Unknown distances count as near.
    internal static bool Far(float sqDistance, bool wasFar, float farMetres, float nearMetres) =>
        float.IsFinite(sqDistance) && sqDistance >= (wasFar ? nearMetres * nearMetres : farMetres * farMetres);

    // Verified small panels: one flat quad whose size matches its name's grid at no more than two metres a cell,
    // drawn with a world (not UI or text) shader.
    internal static bool SmallPanel(string objectName, string meshName, uint indexCount, string materialName, string shaderName, float width, float height)
    {
        (float columns, float rows) = objectName switch
        {
            "Animated_Billboard_1x1" => (1f, 1f),
            "Animated_Billboard_1x2" => (1f, 2f),
            "Animated_Billboard_2x1" => (2f, 1f),
            _ => (0f, 0f),
        };
        if (columns == 0 || indexCount != 6 || string.IsNullOrEmpty(meshName) || string.IsNullOrEmpty(materialName) ||
            string.IsNullOrEmpty(shaderName) || shaderName.StartsWith("UI/", StringComparison.Ordinal) ||
            shaderName.Contains("TextMeshPro", StringComparison.Ordinal) || !float.IsFinite(width) || !float.IsFinite(height)) return false;
        float cellWidth = width / columns, cellHeight = height / rows, cell = Math.Max(cellWidth, cellHeight);
        return cell is > 0f and <= 2f && Math.Abs(cellWidth - cellHeight) <= cell * .25f;
    }
}

internal static class BalancedDetailPolicy
{
    private const float SmallProp = 2f, Closer = .05f;

    // Scene copies carry "(Clone)"; numbered variants such as "_2" are distinct models and keep their suffix.
    internal static string ObjectName(string name)
    {
        if (name == null) return "";
        name = name.Trim();
        while (name.EndsWith("(Clone)", StringComparison.Ordinal)) name = name[..^7].TrimEnd();
        return name;
    }

    // Middle transitions move 5% closer per unit of strength; the near model's range and the final draw distance stay.
    internal static float[]? Heights(string name, float worldSize, float[] heights, bool characterOwns, float strength)
    {
        if (heights == null || heights.Length < 3 || !float.IsFinite(strength) || strength <= 0f) return null;
        if (!characterOwns && !(worldSize is > 0f and <= SmallProp)) return null;
        for (int i = 0; i < heights.Length; i++)
            if (!float.IsFinite(heights[i]) || heights[i] <= 0f || heights[i] > 1f || i > 0 && heights[i] >= heights[i - 1]) return null;
        float factor = 1f - Closer * Math.Min(strength, 2f);
        float[] result = (float[])heights.Clone();
        for (int i = 1; i < result.Length - 1; i++)
            result[i] = Math.Min(heights[i] / factor, MathF.BitDecrement(result[i - 1]));
        return result;
    }

    private static readonly string[] clothParts = ["breast", "boob", "chest", "hair", "ponytail", "braid", "skirt", "dress", "coat", "jacket", "scarf", "cloth"];

    // Authored NPC cloth that carries distance limits but never switched them on.
    internal static bool MissingClothLimit(string character, string cloth, bool active, float distance, float fadeDistance)
    {
        if (active || !float.IsFinite(distance) || !float.IsFinite(fadeDistance) || distance <= 0f || fadeDistance < 0f) return false;
        string owner = ObjectName(character), part = ObjectName(cloth);
        if (owner.Length == 0 || owner.Contains("Player", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (string name in clothParts) if (part.Contains(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
