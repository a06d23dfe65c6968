/*
 * Builds the set of shader keys that one material needs at one quality tier, turns keys into
 * preprocessor defines, and holds the bit tables both steps use. Preload and Spawn call Keys with
 * different system toggles, and Keys decides which passes the material gets. For each pass, Combos
 * expands the system-bit toggles and OptionVariants expands the shader-option toggles. Each
 * surviving pair becomes a vertex-stage key and a pixel-stage key. All keys land in one HashSet,
 * so repeats from overlapping passes or masked combinations are kept once.
 */
namespace JalleDex.Orchestration.Engine.Shaders;

public sealed record ShaderKey(
    string Variant,
    uint Hash,
    ushort VertexDeclaration,
    ulong Options,
    uint System,
    byte Stage,
    ShaderDefinition Shader)
{
    /// <summary>
    /// Leaves out Variant and Shader, so two keys whose files hash alike share an Identity even
    /// when their records differ.
    /// </summary>
    public (uint, ushort, ulong, uint, byte) Identity => (Hash, VertexDeclaration, Options, System, Stage);
}

/// <summary>
/// The per-material shader key model: every key a material's passes need,
/// for one quality tier.
/// </summary>
public static class ShaderKeyModel
{
    /// <summary>
    /// The values match ShaderNames.System.HighQuality (1024) and LowQuality (512); 0 sets neither
    /// bit, which ShaderMacros treats as the medium tier.
    /// </summary>
    public static readonly uint[] Qualities = { 1024u, 512u, 0u };

    /// <summary>
    /// Adds blood and smooth-fade systems to the toggles and keeps the material options as they
    /// are.
    /// </summary>
    public static IEnumerable<ShaderKey> Preload(ShaderMaterial material, bool cloth, uint quality)
        => Keys(material, material.Options, cloth, quality, blood: true, fade: true, spawn: false);

    /// <summary>
    /// Drops blood and fade, and ORs extraOptions into the material options before the variants are
    /// expanded.
    /// </summary>
    public static IEnumerable<ShaderKey> Spawn(ShaderMaterial material, bool cloth, uint quality, ulong extraOptions = 0)
        => Keys(material, material.Options | extraOptions, cloth, quality, blood: false, fade: false, spawn: true);

    private static IEnumerable<ShaderKey> Keys(
        ShaderMaterial m, ulong materialOptions, bool cloth, uint quality,
        bool blood, bool fade, bool spawn)
    {
        // Record equality covers every field, so a key reached through two passes or two masked
        // combos is stored once.
        HashSet<ShaderKey> keys = new();
        ShaderDefinition sh = m.Shader;
        bool particle = sh.Name.Contains("particle_shading", StringComparison.Ordinal);
        int type = sh.Type;
        uint material_flags = m.Flags;

        bool alpha_blend = m.Blend is 0 or 6;
        // needs_forward_rendering, render_after_postfx | render_to_ao_buffer,
        // deferred_pass | custom_inverse_world_matrix.
        bool deferred = (material_flags & 1048576u) == 0
                        && (material_flags & 1610612736u) == 0
                        && (sh.Flags & 1074266112u) == 0
                        && type is (>= 1 and <= 3) or (>= 5 and <= 9)
                        && (alpha_blend || (sh.Flags >> 26 & 1) != 0);
        bool gbuffer_blend = (material_flags & 524288u) != 0;   // gbuffer_alpha_blend
        bool multi_pass = (material_flags & 262144u) != 0;      // multi_pass_alpha
        bool decal = sh.Name.Contains("decal", StringComparison.Ordinal);

        // For deferred materials without gbuffer blending, only multi-pass alpha opens the main
        // pass; otherwise any non-decal opens it, and so does a multi-pass decal.
        bool main_pass = deferred && !gbuffer_blend ? multi_pass : !decal || multi_pass;
        // dont_draw_to_gbuffer
        bool gbuffer_pass = (alpha_blend || gbuffer_blend) && (material_flags & 4u) == 0;
        // render_after_postfx, dont_cast_shadow, no_modify_depth_buffer, dont_draw_to_gbuffer
        bool shadow_pass = (material_flags & 536871180u) == 0 && (alpha_blend || multi_pass);
        bool multipass = false;
        // Blend mode 1 with gbuffer blending moves the material to gbuffer-only rendering, and the
        // multipass flag later adds OutputAlphaToGbuffer to the gbuffer base bits.
        if (m.Blend == 1 && gbuffer_blend)
        {
            multipass = true;
            main_pass = false;
            gbuffer_pass = true;
        }

        // Overrides the condition computed above, so every shader whose name lacks
        // "particle_shading" gets a gbuffer pass.
        if (!particle)
        {
            gbuffer_pass = true;
        }

        bool dynamic_instancing = type is 1 or 2 or 5 or 6 or 8 or 11 or 12;
        uint two_sided = (material_flags & 32u) != 0 ? ShaderNames.System.TwoSided : 0u;
        bool known_group = new[] { "pbr", "deform", "flora_bark", "outer_mesh", "terrain_mesh_blend", "faceshader", "hair", "decal", "horse", "ship", "bridge_plank" }
            .Any(w => sh.Name.Contains(w, StringComparison.Ordinal));
        // disable_streaming
        bool plain_normals = (material_flags & 512u) == 0 && known_group
                             && (gbuffer_blend || multi_pass || decal || alpha_blend);
        // When plain_normals holds, the material's normal-map format bits are left out of all
        // system values built from it.
        uint normal_bits = plain_normals ? 0u : m.NormalMapBits;

        // Virtual texturing is cleared from the base so that OptionVariants can add it back as a
        // toggle, giving keys with and without it.
        ulong baseOptions = materialOptions & ~sh.Bit("use_virtual_texturing");
        if (!m.DiffuseHasAlpha)
        {
            baseOptions |= sh.Bit("do_not_use_alpha");
        }

        List<ulong> rules = new();
        // OptionVariants appends the virtual-texturing bit itself too; a bit listed twice only
        // yields variants that the set collapses.
        if (!spawn)
        {
            rules.Add(sh.Bit("use_virtual_texturing"));
        }
        if (cloth)
        {
            rules.Add(sh.Bit("disable_vertex_color_alpha"));
            rules.Add(sh.Bit("use_mapped_cloth_simulation"));
        }

        IReadOnlyList<ulong> options = OptionVariants(sh, baseOptions, rules);
        ulong mapped = sh.Bit("use_mapped_cloth_simulation");
        ushort declaration = (ushort)m.VertexDeclaration;

        // Silently skips a pass whose suffix has no entry in sh.Variants, so shaders without a
        // given pass add no keys for it.
        void Emit(string suffix, IEnumerable<uint> systems, ushort declaration)
        {
            if (!sh.Variants.TryGetValue(suffix, out string? file))
            {
                return;
            }

            uint hash = sh.HashOf(file);

            foreach (uint system in systems)
            {
                // Depth-only declarations 10 and 11 never take cloth system values; cloth shadow
                // keys instead come from the second _shadowmap call with the material's
                // declaration.
                bool depth_declaration = declaration is 10 or 11;
                if (depth_declaration && (system & ShaderNames.System.Cloth) != 0)
                {
                    continue;
                }

                foreach (ulong option in options)
                {
                    // Strips the mapped-cloth option from keys whose system lacks the cloth bit,
                    // so cloth-only options never pair with non-cloth systems.
                    ulong fetched = mapped != 0 && (system & ShaderNames.System.Cloth) == 0 ? option & ~mapped : option;
                    // Stages 0 and 1 index ShaderNames.StageMacro, meaning every key is emitted
                    // once for the vertex shader and once for the pixel shader.
                    keys.Add(new ShaderKey(file, hash, declaration, fetched, system, 0, sh));
                    keys.Add(new ShaderKey(file, hash, declaration, fetched, system, 1, sh));
                }
            }
        }

        if (main_pass)
        {
            List<uint> systems = new();
            if (blood)
            {
                systems.Add(ShaderNames.System.Blood);
            }
            systems.AddRange(new uint[] { ShaderNames.System.Snow, ShaderNames.System.Rain, ShaderNames.System.Prt, ShaderNames.System.DepthFlip });
            if (fade && m.Blend == 6)
            {
                systems.Add(ShaderNames.System.SmoothFadeOut);
            }
            if (dynamic_instancing)
            {
                systems.Add(ShaderNames.System.DynamicInstancing);
            }
            if (cloth)
            {
                systems.Add(ShaderNames.System.Cloth);
            }
            systems.Add(ShaderNames.System.Ssr);

            // With all ten toggles present, Combos walks 1024 subsets before the mask and the
            // exclusion rules shrink the list.
            Emit("", Combos(quality | normal_bits | two_sided, systems, sh.SystemMask), declaration);
        }

        if (gbuffer_pass)
        {
            List<uint> systems = new();
            if (blood)
            {
                systems.Add(ShaderNames.System.Blood);
            }
            systems.Add(ShaderNames.System.MotionVectors);
            if (fade && m.Blend == 6)
            {
                systems.Add(ShaderNames.System.SmoothFadeOut);
            }
            if (dynamic_instancing)
            {
                systems.Add(ShaderNames.System.DynamicInstancing);
            }
            if (cloth)
            {
                systems.Add(ShaderNames.System.Cloth);
            }

            uint gbuffer_base = quality | normal_bits | two_sided | (multipass ? ShaderNames.System.OutputAlphaToGbuffer : 0u);
            // Masking after Combos can merge different combos into one value, which is why
            // Distinct follows.
            Emit("_gbuffer", Combos(gbuffer_base, systems, sh.SystemMask).Select(v => v & 553633679u).Distinct(), declaration);
        }

        if (shadow_pass)
        {
            List<uint> systems = new();
            if (dynamic_instancing)
            {
                systems.Add(ShaderNames.System.DynamicInstancing);
            }
            if (cloth)
            {
                systems.Add(ShaderNames.System.Cloth);
            }
            List<uint> shadow_systems = Combos(quality | two_sided, systems, sh.SystemMask)
                .Select(v => v & 1610645890u)
                .Distinct()
                .ToList();

            // require_local_wind_params keeps the material's own layout.
            bool depth_only = deferred && type is 1 or 2 && !m.Skinned && alpha_blend && (sh.Flags & 65536u) == 0;
            // Picks declaration 11 when the alpha_test option is set and AlphaReference is
            // positive, and 10 otherwise.
            ushort shadow_declaration = depth_only
                ? (ushort)((materialOptions & sh.Bit("alpha_test")) != 0 && m.AlphaReference > 0 ? 11 : 10)
                : declaration;
            Emit("_shadowmap", shadow_systems, shadow_declaration);
            if (cloth)
            {
                // When depth_only is false, shadow_declaration equals declaration, and this call
                // only repeats keys the set already holds.
                Emit("_shadowmap", shadow_systems, declaration);
            }

            List<uint> point = new();
            if (cloth)
            {
                point.Add(ShaderNames.System.Cloth);
            }
            // Point-light keys vary only in quality and, for cloth, the cloth bit.
            Emit("_pointlight", Combos(quality, point, sh.SystemMask).Select(v => v & 2131842u).Distinct(), declaration);
        }

        List<uint> both = new() { ShaderNames.System.DynamicInstancing, ShaderNames.System.Clip };
        if (cloth)
        {
            both.Add(ShaderNames.System.Cloth);
        }
        // Emitted whatever the pass flags say, so a shader with a _constant_output variant always
        // gets these keys.
        Emit("_constant_output", Combos(quality, both, sh.SystemMask).Select(v => v & 1612743040u).Distinct(), declaration);

        return keys;
    }

    /// <summary>
    /// The base bits over every subset of the toggles, masked, leaving out
    /// combinations that carry both quality tiers, both instancing bits or
    /// both rain and snow.
    /// </summary>
    public static IReadOnlyList<uint> Combos(uint baseBits, IReadOnlyList<uint> toggles, uint mask)
    {
        // Each pair below marks bits that are never both kept in one value.
        const uint tiers = ShaderNames.System.LowQuality | ShaderNames.System.HighQuality;
        const uint instancing = ShaderNames.System.DynamicInstancing | ShaderNames.System.Instancing;
        const uint weather = ShaderNames.System.Rain | ShaderNames.System.Snow;

        HashSet<uint> combos = new();
        // Counts through all 2^n subsets of the toggles, with bit i of combo choosing toggles[i].
        for (int combo = 0; combo < (1 << toggles.Count); combo++)
        {
            uint bits = baseBits;
            for (int i = 0; i < toggles.Count; i++)
            {
                if ((combo >> i & 1) != 0) bits |= toggles[i];
            }

            // The mask is applied before the exclusion test, so toggles outside SystemMask neither
            // appear in results nor cause exclusions. For example, base 0 with toggles Rain and
            // Snow gives 0, 16, 32, 48; 48 carries both weather bits and is dropped, leaving 0,
            // 16, 32.
            bits &= mask;
            if ((bits & tiers) != tiers && (bits & instancing) != instancing && (bits & weather) != weather)
            {
                combos.Add(bits);
            }
        }

        // Results are sorted ascending, so the output order does not depend on the order of the
        // toggles.
        return combos.OrderBy(v => v).ToList();
    }

    /// <summary>
    /// The material's bits over every subset of the optional ones.
    /// </summary>
    public static IReadOnlyList<ulong> OptionVariants(ShaderDefinition shader, ulong baseOptions, IEnumerable<ulong> rules)
    {
        // Zero bits, which stand for options the shader does not define, are dropped so they do
        // not double the subset count.
        List<ulong> variable = rules.Where(b => b != 0).ToList();
        ulong vt = shader.Bit("use_virtual_texturing");
        if (vt != 0)
        {
            variable.Add(vt);
        }

        ulong tableau = shader.Bit("use_tableau_blending");
        ulong scar = shader.Bit("use_double_colormap_with_mask_texture");
        HashSet<ulong> variants = new();
        for (int combo = 0; combo < (1 << variable.Count); combo++)
        {
            ulong bits = 0;
            for (int i = 0; i < variable.Count; i++)
            {
                if ((combo >> i & 1) != 0) bits |= variable[i];
            }

            // Tableau blending and the double colormap never go together.
            if ((tableau & bits) != 0 && (scar & bits) != 0)
            {
                continue;
            }
            // Base options are ORed into every variant, so a toggle bit that is already in the
            // base does not create a new value.
            variants.Add(bits | baseOptions);
        }

        return variants.OrderBy(v => v).ToList();
    }
}
