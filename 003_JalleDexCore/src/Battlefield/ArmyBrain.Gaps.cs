using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    public sealed partial class ArmyBrain
    {
        // The body narrowed at its own spacing until it stands at least LeastRanksRoundTheEnd
        // ranks deep; width times depth stays the same, and a body already that deep is kept.
        private AdvanceBody AtLeastEightDeep(AdvanceBody body)
        {
            if (body.Men <= 0 || body.Width <= 0f || body.Depth <= 0f)
                return body;
            float spacing = Math.Max(RankDepth.LeastSpacingMetres,
                Math.Min(RankDepth.MostSpacingMetres, (float)Math.Sqrt(body.Width * body.Depth / body.Men)));
            if (body.Depth / spacing >= LeastRanksRoundTheEnd)
                return body;
            float files = (float)Math.Ceiling(body.Men / (double)LeastRanksRoundTheEnd);
            return AtWidth(body, Math.Min(body.Width, files * spacing));
        }

        // A close support stands no deeper than a reserve's most ranks, and no wider than the
        // front it backs when there is one.
        private float SupportWidth(Block block, in BrainRegiment regiment, float frontWidth, bool there)
        {
            float width = RankDepth.WidthFor(regiment.Men, regiment.Width, regiment.Depth, MostRanksOfAReserve);
            return frontWidth > 0f ? Math.Min(width, frontWidth) : width;
        }

        // Archers of a row behind take their post behind the posts of the rows in front that
        // they overlap across, a row's gap behind those rows' rear.
        private void PostsInTheirRows(IReadOnlyDictionary<int, (float Width, float Depth)> shapes, int? only)
        {
            foreach (var r in _own)
            {
                if (r.Kind != ArrayKind.Archers || only.HasValue && r.Id != only.Value
                    || !_blocks.TryGetValue(r.Id, out var block) || block.Role != ArrayRole.Archers) continue;
                var mine = ArcherRowOf(r.Id);
                if (mine <= 0) continue;
                foreach (var other in _own)
                {
                    if (other.Id == r.Id || other.Kind != ArrayKind.Archers || ArcherRowOf(other.Id) >= mine
                        || !_blocks.TryGetValue(other.Id, out var front) || front.Role != ArrayRole.Archers) continue;
                    var (width, depth) = shapes.TryGetValue(other.Id, out var shape) ? shape : (other.Width, other.Depth);
                    if (Math.Abs(front.RearAcross - block.RearAcross) >= (width + r.Width) / 2) continue;
                    block.RearAhead = Math.Min(block.RearAhead, front.RearAhead - depth - ArcherRowsGapMetres);
                }
            }
        }

        // A regiment the shape laid at the opening binds: its own foot with a block, and when a
        // shape was laid, one of those it holds.
        private bool Binds(in BrainRegiment regiment, DrawnUpShape laid)
            => IsFoot(in regiment) && regiment.Ours && _blocks.ContainsKey(regiment.Id)
               && (laid == null || laid.Here.ContainsKey(regiment.Id));

        // A body of the opening's front row.
        private static bool BodyWhole((ArrayRole Role, float Across, float Ahead, ArrayKind Kind) opening)
            => opening.Role == ArrayRole.Front;

        // Whether the regiment is still on the field as the kind it opened as, with a block and
        // men, not covering.
        private bool OpenedToTheirValue(int id, out (ArrayRole Role, float Across, float Ahead, ArrayKind Kind) opening)
        {
            foreach (var r in _own)
                if (r.Id == id && r.Men > 0 && !Covers(in r) && _blocks.ContainsKey(id))
                    return OpenedAs(in r, out opening);
            opening = default;
            return false;
        }

        // How deep a body stood at the opening.
        private float BodyAheadAs(int id)
        {
            if (_openingFrontage.TryGetValue(id, out var drawnUp)) return drawnUp.Deep;
            foreach (var r in _own)
                if (r.Id == id) return r.Depth;
            return 0f;
        }

        // How wide a body stood at the opening.
        private float GapAt(int id)
        {
            if (_openingFrontage.TryGetValue(id, out var drawnUp)) return drawnUp.RideBy;
            foreach (var r in _own)
                if (r.Id == id) return r.Width;
            return 0f;
        }

        // The row a block come since the opening is fitted into: 0 the front, 1 the archers',
        // 2 due back behind the line.
        private int RowOf(int id)
            => _blocks[id].Role == ArrayRole.Front ? 0 : _blocks[id].Role == ArrayRole.Archers ? 1 : 2;

        private void SayTheShape(Dictionary<int, BrainRegiment> here, IReadOnlyDictionary<int, (float Width, float Depth)> shapes)
            => _formingNews.Add($"forms up again in the shape it was drawn up in, {here.Count} groups: "
                + string.Join(", ", here.Keys.Where(shapes.ContainsKey).OrderBy(id => id)
                    .Select(id => $"group {id + 1} {shapes[id].Width:0} m wide")));
    }
}
