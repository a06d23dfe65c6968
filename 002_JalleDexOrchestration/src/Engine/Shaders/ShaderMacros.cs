/*
 * Turns one shader key into an ordered list of name/value defines. It starts with fixed platform
 * defines and the stage macro, then adds one define for each set system bit, with the quality tier
 * placed between two bit tables. It ends with one define for every shader option and one for the
 * vertex declaration. The order of the tables fixes the order of the defines.
 */
namespace JalleDex.Orchestration.Engine.Shaders;

/// <summary>
/// The preprocessor defines a shader key is compiled with.
/// </summary>
public static class ShaderMacros
{
    public static IReadOnlyList<(string, string)> For(ShaderKey key)
    {
        // key.Stage indexes ShaderNames.StageMacro directly, so it must be below six.
        List<(string, string)> defines = new()
        {
            ("USE_DIRECTX11", "1"),
            ("RGL_USE_VIRTUAL_TEXTURING", "1"),
            ("SHADER_MODEL_5", "1"),
            (ShaderNames.StageMacro[key.Stage], "1"),
        };

        foreach ((int bit, string macro) in SystemBeforeQuality)
        {
            if (((key.System >> bit) & 1) != 0)
            {
                defines.Add((macro, "1"));
            }
        }

        // The quality tier.
        defines.Add((
            ((key.System >> 10) & 1) != 0 ? "SYSTEM_HIGH_QUALITY_SHADERS" :
            ((key.System >> 9) & 1) != 0 ? "SYSTEM_LOW_QUALITY_SHADERS" :
            "SYSTEM_MEDIUM_QUALITY_SHADERS",
            "1"));

        foreach ((int bit, string macro) in SystemAfterQuality)
        {
            if (((key.System >> bit) & 1) != 0)
            {
                defines.Add((macro, "1"));
            }
        }

        // Every shader option, set or not.
        for (int option = 0; option < key.Shader.Options.Count && option < 64; option++)
        {
            // Each option is defined as "1" or "0" under its upper-cased name; the loop stops at
            // 64 because key.Options holds only 64 bits.
            defines.Add((key.Shader.Options[option].ToUpperInvariant(), ((key.Options >> option) & 1) is not 0 ? "1" : "0"));
        }

        defines.Add(("VERTEX_DECLARATION", ShaderNames.VertexDeclaration(key.VertexDeclaration)));

        return defines;
    }

    /// <summary>
    /// Bits 9 and 10 are absent because the quality define handles them. Bits that appear in
    /// neither table, such as 12 and 14, add no define.
    /// </summary>
    private static readonly (int, string)[] SystemBeforeQuality =
    {
        (21, "USE_DEPTH_BUFFER_FLIPPING"),
        (1, "SYSTEM_DEPTH_PREPASS"),
        (22, "SYSTEM_TWO_SIDED_RENDER"),
        (31, "SYSTEM_USE_PRT"),
        (20, "USE_SMOOTH_FADE_OUT"),
        (5, "SYSTEM_SNOW_LAYER"),
        (7, "SYSTEM_USE_COMPRESSED_FLORA_INSTANCING"),
        (4, "SYSTEM_RAIN_LAYER"),
        (2, "SYSTEM_OUTPUT_ALPHA_TO_GBUFER"),
        (3, "SYSTEM_BLOOD_LAYER"),
        (0, "PARALLAX_DEBUG_MODE"),
        (6, "USE_POINT_LIGHTS"),
        (13, "USE_SSR"),
        (23, "SYSTEM_WRITE_MOTION_VECTORS"),
    };

    private static readonly (int, string)[] SystemAfterQuality =
    {
        (8, "SYSTEM_CLOTH_SIMULATION_ENABLED"),
        (15, "SYSTEM_INSTANCING_ENABLED"),
        (16, "SYSTEM_DXT5_NORMALMAP"),
        (17, "SYSTEM_DXT5_DETAIL_NORMALMAP"),
        (18, "SYSTEM_BC5_NORMALMAP"),
        (19, "SYSTEM_BC5_DETAIL_NORMALMAP"),
        (29, "SYSTEM_USE_CUSTOM_CLIPPING"),
        (30, "SYSTEM_USE_DYNAMIC_INSTANCING"),
    };
}
