/*
 * Holds one shader material's settings as an immutable record, and derives a vertex declaration
 * number and a skinning flag from the packed Vertex bits.
 */
using System;

namespace JalleDex.Orchestration.Engine.Shaders;

public sealed record ShaderMaterial(
    Guid Guid,
    string Name,
    ShaderDefinition Shader,
    ulong Options,
    uint Flags,
    uint Vertex,
    byte Blend,
    float AlphaReference,
    bool DiffuseHasAlpha,
    uint NormalMapBits
)
{
    public int VertexDeclaration
    {
        get
        {
            uint vertex = this.Vertex;

            // Checks run from highest precedence down, so bit 30 wins over everything and gives 9,
            // then bit 28 gives 4.
            if (((vertex >> 30) & 1u) != 0)
            {
                return 9;
            }

            if (((vertex >> 28) & 1u) != 0)
            {
                return 4;
            }

            int hack = (int)((vertex >> 24) & 1u);

            // With bit 31 set, bit 24 is ORed onto 12, or onto 14 when bit 27 is set; bits 31 and
            // 24 alone give 13.
            if ((vertex & 0x80000000u) != 0)
            {
                return ((vertex >> 27) & 1u) == 0 ? hack | 12 : hack | 14;
            }

            if (((vertex >> 25) & 1u) == 0)
            {
                return hack;
            }

            // With bits 25 and 27 both set, bit 24 picks 8 over 7.
            if (((vertex >> 27) & 1u) != 0)
            {
                return ((vertex >> 24) & 1u) == 0 ? 7 : 8;
            }

            return hack | 2;
        }
    }

    public bool Skinned
    {
        get
        {
            // True when any bit of the skinning mask is also set in Vertex.
            return (this.Vertex & ShaderNames.VertexFlags["skinning"]) != 0;
        }
    }
}
