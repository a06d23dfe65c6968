/*
 * Keeps in one place the bit values, names and stage tables that ShaderKeyModel and ShaderMacros
 * share. System gives code-side constants for system bits, and the dictionaries map flag names to
 * the same kind of bit values. The four stage arrays run in parallel, indexed by ShaderKey.Stage.
 */
namespace JalleDex.Orchestration.Engine.Shaders;

/// <summary>
/// Names and masks that have one home.
/// </summary>
public static class ShaderNames
{
    /// <summary>
    /// These constants carry the same bit positions as the matching SystemFlags entries, for
    /// example Cloth and enable_cloth_simulation both at bit 8.
    /// </summary>
    public static class System
    {
        public const uint DepthPrepass = 1 << 1;
        public const uint OutputAlphaToGbuffer = 1 << 2;
        public const uint Blood = 1 << 3;
        public const uint Rain = 1 << 4;
        public const uint Snow = 1 << 5;
        public const uint FloraInstancing = 1 << 7;
        public const uint Cloth = 1 << 8;
        public const uint LowQuality = 1 << 9;
        public const uint HighQuality = 1 << 10;
        public const uint Ssr = 1 << 13;
        public const uint Instancing = 1 << 15;
        public const uint Dxt5Normal = 1 << 16;
        public const uint Dxt5DetailNormal = 1 << 17;
        public const uint Bc5Normal = 1 << 18;
        public const uint Bc5DetailNormal = 1 << 19;
        public const uint SmoothFadeOut = 1 << 20;
        public const uint DepthFlip = 1 << 21;
        public const uint TwoSided = 1 << 22;
        public const uint MotionVectors = 1 << 23;
        public const uint Clip = 1 << 29;
        public const uint DynamicInstancing = 1 << 30;
        public const uint Prt = 1u << 31;
    }

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive. Bits 11 and 32 and up have no name here,
    /// and the 1u form is used from bit 29 up.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, uint> SystemFlags = new Dictionary<string, uint>(StringComparer.Ordinal)
    {
        ["parallax_debug_mode"] = 1 << 0,
        ["depth_prepass"] = 1 << 1,
        ["output_alpha_to_gbuffer"] = 1 << 2,
        ["blood_enabled"] = 1 << 3,
        ["rain_enabled"] = 1 << 4,
        ["snow_enabled"] = 1 << 5,
        ["use_compressed_flora_instancing"] = 1 << 7,
        ["use_point_lights"] = 1 << 6,
        ["enable_cloth_simulation"] = 1 << 8,
        ["low_quality_shaders"] = 1 << 9,
        ["high_quality_shaders"] = 1 << 10,
        ["show_tiled_render_light_overdraw"] = 1 << 12,
        ["use_ssr"] = 1 << 13,
        ["dont_fetch_textures"] = 1 << 14,
        ["instancing_enabled"] = 1 << 15,
        ["use_dxt5_normalmap"] = 1 << 16,
        ["use_dxt5_detail_normalmap"] = 1 << 17,
        ["use_bc5_normalmap"] = 1 << 18,
        ["use_bc5_detail_normalmap"] = 1 << 19,
        ["use_smooth_fade_out"] = 1 << 20,
        ["use_depth_buffer_flipping"] = 1 << 21,
        ["two_sided_render"] = 1 << 22,
        ["write_motion_vectors"] = 1 << 23,
        ["draw_entity_ids"] = 1 << 24,
        ["show_shader_complexity"] = 1 << 25,
        ["show_vertex_colors"] = 1 << 26,
        ["show_texture_density"] = 1 << 27,
        ["show_tiled_render_decal_overdraw"] = 1 << 28,
        ["use_custom_clipping"] = 1u << 29,
        ["use_dynamic_instancing"] = 1u << 30,
        ["use_prt_ambient"] = 1u << 31,
    };

    /// <summary>
    /// The names map shader flag bits. Bits 0 to 3 and some others, such as 13 to 15, have no
    /// entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, uint> ShaderFlags = new Dictionary<string, uint>(StringComparer.Ordinal)
    {
        ["render_reflection"] = 1 << 4,
        ["uses_instancing"] = 1 << 5,
        ["is_compute_shader"] = 1 << 6,
        ["render_refraction"] = 1 << 7,
        ["render_refraction_optional"] = 1 << 8,
        ["uses_geometry_pass"] = 1 << 9,
        ["tessellation_always"] = 1 << 10,
        ["tessellation_displacement"] = 1 << 11,
        ["disable_early_depth_stencil"] = 1 << 12,
        ["require_local_wind_params"] = 1 << 16,
        ["deferred_pass"] = 1 << 19,
        ["require_albedo"] = 1 << 20,
        ["require_gbuffer"] = 1 << 21,
        ["require_world_inverse"] = 1 << 23,
        ["custom_inverse_world_matrix"] = 1 << 30,
        ["uses_gpu_billboards"] = 1 << 24,
        ["uses_gpu_cloth_animation"] = 1 << 25,
        ["uses_decal_rendering"] = 1 << 26,
        ["enforces_vector_arguments_to_mesh"] = 1 << 27,
        ["uses_depth"] = 1 << 28,
        ["shader_cache_always_valid"] = 1 << 29,
    };

    /// <summary>
    /// billboard_none maps to 0, so testing it with a bitwise AND is never true. A missing
    /// billboard bit is what marks it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, uint> MaterialFlags = new Dictionary<string, uint>(StringComparer.Ordinal)
    {
        ["render_front_to_back"] = 1 << 0,
        ["no_depth_test"] = 1 << 1,
        ["dont_draw_to_gbuffer"] = 1 << 2,
        ["no_modify_depth_buffer"] = 1 << 3,
        ["cull_front_faces"] = 1 << 4,
        ["two_sided"] = 1 << 5,
        ["alpha_blend_sort"] = 1 << 6,
        ["dont_optimize_mesh"] = 1 << 7,
        ["dont_cast_shadow"] = 1 << 8,
        ["disable_streaming"] = 1 << 9,
        ["billboard_none"] = 0,
        ["billboard_2d"] = 1 << 12,
        ["billboard_3d"] = 1 << 13,
        ["skybox"] = 1 << 17,
        ["multi_pass_alpha"] = 1 << 18,
        ["gbuffer_alpha_blend"] = 1 << 19,
        ["needs_forward_rendering"] = 1 << 20,
        ["avoid_recomputation_of_normals"] = 1 << 21,
        ["render_after_postfx"] = 1 << 29,
        ["render_to_ao_buffer"] = 1 << 30,
        ["use_depth_bias"] = 1u << 31,
    };

    /// <summary>
    /// Only the high bits 24 to 31 are named, and bits 26 and 29 have no entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, uint> VertexFlags = new Dictionary<string, uint>(StringComparer.Ordinal)
    {
        ["bumpmap"] = 1 << 24,
        ["skinning"] = 1 << 25,
        ["doubleuv"] = 1 << 27,
        ["postFX"] = 1 << 28,
        ["empty"] = 1 << 30,
        ["skinning_precise"] = 1u << 31,
    };

    /// <summary>
    /// Blend mode numbers run from 0 to 11. ShaderKeyModel compares them with ShaderMaterial.Blend,
    /// using 0, 1 and 6.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, byte> BlendModes = new Dictionary<string, byte>(StringComparer.Ordinal)
    {
        ["no_alpha_blend"] = 0,
        ["modulate"] = 1,
        ["add_alpha"] = 2,
        ["multiply"] = 3,
        ["add"] = 4,
        ["max"] = 5,
        ["factor"] = 6,
        ["add_modulate_combined"] = 7,
        ["no_alpha_blend_no_write"] = 8,
        ["modulate_no_write"] = 9,
        ["gbuffer_alpha_blend"] = 10,
        ["gbuffer_alpha_blend_with_vt_resolve"] = 11,
    };

    /// <summary>
    /// The four stage arrays share indices, so entry i in each describes the same stage. Index 0 is
    /// vertex and 1 is pixel.
    /// </summary>
    public static readonly string[] StageMacro = { "VERTEX_SHADER", "PIXEL_SHADER", "DOMAIN_SHADER", "HULL_SHADER", "COMPUTE_SHADER", "GEOMETRY_SHADER" };
    public static readonly string[] StageProfile = { "vs_5_0", "ps_5_0", "ds_5_0", "hs_5_0", "cs_5_0", "gs_5_0" };
    public static readonly char[] StageLetter = { 'v', 'p', 'd', 'h', 'c', 'g' };
    public static readonly string[] StageEntry = { "main_vs", "main_ps", "main_ds", "main_hs", "main_cs", "main_gs" };

    /// <summary>
    /// Declarations 12 to 15 map to the same names as 2, 3, 7 and 8. Any value not listed, 0
    /// included, becomes VDECL_REGULAR.
    /// </summary>
    public static string VertexDeclaration(int vdecl) => vdecl switch
    {
        1 => "VDECL_BUMP",
        2 or 12 => "VDECL_SKINNING",
        3 or 13 => "VDECL_SKINNING_BUMP",
        4 => "VDECL_POSTFX",
        5 => "VDECL_REGULAR_DOUBLEUV",
        6 => "VDECL_BUMP_DOUBLEUV",
        7 or 14 => "VDECL_SKINNING_DOUBLEUV",
        8 or 15 => "VDECL_SKINNING_BUMP_DOUBLEUV",
        9 => "VDECL_EMPTY",
        10 => "VDECL_DEPTH_ONLY",
        11 => "VDECL_DEPTH_ONLY_WITH_ALPHA",
        _ => "VDECL_REGULAR"
    };
}
