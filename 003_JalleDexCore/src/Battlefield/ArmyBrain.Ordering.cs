/*
 * Works out where each of the army's blocks stands in the formation its brain keeps, by re-forming
 * the shape recorded at the opening. FormAsItWasDrawnUp settles each block's role and fitted
 * width, then finds a centre, a facing toward the enemy and an anchor, which are stored in _anchor
 * and _forward for every later placement. When the shape is laid anew, InTheShapeItWasDrawnUp
 * first closes the opening's front row up about its middle, then posts reserve, horse and archers.
 * After that, WhatHasComeSinceTheOpening fits in regiments the opening left unplaced. Archer posts
 * are settled last against the foot line, through PostsBehindTheLine and PostAheadIn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield
{
    // The brain forms up as it was drawn up at the opening, re-forming what
    // has come undone about the blocks still there.
    public sealed partial class ArmyBrain
    {
        public void DrawnUpInTwoRows(IEnumerable<int> behind)
        {
            // The set is replaced rather than added to, so a null argument leaves no archer listed
            // behind the line.
            _archersBehind.Clear();
            if (behind != null)
                foreach (var r in behind)
                    _archersBehind.Add(r);
        }

        public IReadOnlyCollection<int> ArchersDrawnUpBehind => _archersBehind;

        // The row a regiment draws up into: the second only for archers listed
        // to stand behind the line while not formed as drawn up; everywhere
        // else, the first.
        private int ArcherRowOf(int id)
        {
            // Formed as drawn up, no archer takes the second row, even one listed in
            // _archersBehind.
            if (_asDrawnUp) return 0;
            if (!_archersBehind.Contains(id)) return 0;
            if (!_blocks.TryGetValue(id, out var block)) return 0;
            return block.Role == ArrayRole.Archers ? 1 : 0;
        }

        // Form up as the shape was first drawn up, about a rallying point (none,
        // the middle of the foot). With anew the shape is laid out again from
        // the opening, about the middle of the regiments it binds.
        private void FormAsItWasDrawnUp(Spot? rally, bool anew = false)
        {
            // Laying out anew only counts while the brain is not already formed as drawn up;
            // otherwise the call re-forms the current layout in place.
            bool firstTime = anew && !_asDrawnUp;
            foreach (var r in _own)
            {
                if (!_blocks.TryGetValue(r.Id, out var block)) continue;
                // Role precedence: the drawn-up role wins when formed as drawn up; next comes the
                // role recorded at the opening; only a fresh layout falls back to judging the
                // regiment by what it is.
                block.Role = _asDrawnUp ? RoleAsDrawnUp(block, r)
                           : OpenedAs(r, out var opening) ? opening.Role
                           : firstTime ? PartByWhatItIs(r) : RoleAsDrawnUp(block, r);
                // Men still coming count toward the starting strength and toward the fitted width
                // below.
                block.StartMen = r.Men + r.Coming;
                var fit = InTheLinesRanks(AtItsDrawnUpWidth(
                    new ArrayRegiment(r.Id, r.Kind, r.Men + r.Coming, r.Width, r.Depth, r.Front, false, false),
                    block.Role), block.Role);
                // NaN marks a block that need not change width; a fresh layout leaves this to
                // InTheShapeItWasDrawnUp, which sets ReformWidth again for the blocks it lays.
                block.ReformWidth = !_asDrawnUp && !firstTime && fit.Width != r.Width ? fit.Width : float.NaN;
            }
            var laid = firstTime ? InTheShapeItWasDrawnUp() : null;
            var centre = rally ?? MiddleOfFoot();
            // Without a rallying point, a fresh layout centres on the men-weighted middle of the
            // bound regiments' fronts; e.g. 100 men at x 0 and 300 at x 40 give x 30. With no men
            // it keeps the middle of the foot.
            if (rally == null && laid != null)
            {
                float men = 0, x = 0, y = 0;
                foreach (var r in _own)
                    if (Binds(r, laid))
                    {
                        men += r.Men;
                        x += r.Front.X * r.Men;
                        y += r.Front.Y * r.Men;
                    }
                centre = men > 0 ? new Spot(x / men, y / men) : centre;
            }
            // Facing where the enemy stands, where he is to be found.
            var facing = _forward;
            var enemy = EnemyMiddle();
            // The facing only changes when the enemy stands more than 0.01 from the centre, so a
            // zero-length direction is never normalised.
            if (enemy != null && Distance(centre, enemy.Value) > 0.01f)
                facing = Toward(SharesTheWay ? MiddleOfSide(centre) : centre, enemy.Value);
            _forward = Unit(facing);
            float menTotal = 0, across = 0, ahead = float.MinValue, partAhead = float.MinValue;
            foreach (var r in _own)
                if (Binds(r, laid))
                {
                    var b = _blocks[r.Id];
                    menTotal += r.Men;
                    across += b.Across * r.Men;
                    // a is how far a block's front stands ahead of its slot along the facing; the
                    // largest over front-role blocks (or over all blocks, with none in front)
                    // becomes the forward offset of the anchor.
                    var a = Dot(Minus(r.Front, centre), facing) - b.Ahead;
                    ahead = Math.Max(ahead, a);
                    if (b.Role == ArrayRole.Front) partAhead = Math.Max(partAhead, a);
                }
            // Example: front blocks with a of 5 and -2 give merged 5, so the slot of the first
            // block falls where it now stands. A rallying point or a fresh layout keeps the anchor
            // on the centre itself.
            var merged = rally.HasValue || firstTime ? 0 : partAhead != float.MinValue ? partAhead
                : ahead == float.MinValue ? 0 : ahead;
            // shift moves the anchor sideways by minus the men-weighted mean slot offset; with
            // slots at -10 and +30 holding 100 men each the mean is 10, so shift is -10 and the
            // men's middle stays on the centre.
            var shift = menTotal > 0 ? -across / menTotal : 0;
            _anchor = Along(Along(centre, Right, shift), _forward, merged);
            // Turned toward the enemy again from the new anchor, at most three
            // times.
            for (int spin = 0; firstTime && spin < 3; spin++)
            {
                // Each pass re-aims from the newly moved anchor, since moving the anchor changes
                // the bearing to the enemy; the loop stops early once the enemy is gone or the
                // anchor stands on him.
                enemy = EnemyMiddle();
                if (enemy == null || Distance(_anchor, enemy.Value) <= 0.01f) break;
                _forward = Toward(SharesTheWay ? MiddleOfSide(_anchor) : _anchor, enemy.Value);
                _anchor = Along(Along(centre, Right, shift), _forward, merged);
            }
            // Only without a rallying point, and only between waves, is the anchor moved clear of
            // the enemy's entry.
            if (!rally.HasValue && _betweenWaves) _anchor = ClearOfHisEntry(_anchor, _forward);
            // The unplaced regiments are fitted only after the anchor is final, because their
            // slots are measured from it.
            if (laid != null) WhatHasComeSinceTheOpening(laid);
        }

        // Where each block of it laid down. The row of the opening is laid out
        // outward from its middle, the reserve and horse behind it, and the
        // archers at their opening places.
        private DrawnUpShape InTheShapeItWasDrawnUp()
        {
            var laid = new DrawnUpShape();
            // These aliases fill the returned shape's own dictionaries, so everything written
            // below travels back to the caller in laid.
            Dictionary<int, (float Width, float Depth)> shapes = laid.Shapes;
            Dictionary<int, BrainRegiment> here = laid.Here;
            Dictionary<int, (float Across, float Ahead, float Width, float Depth)> placed = laid.Placed;
            foreach (var r in _own)
            {
                if (Covers(r)) continue;
                if (!_blocks.TryGetValue(r.Id, out var block)) continue;
                here[r.Id] = r;
                var fit = InTheLinesRanks(AtItsDrawnUpWidth(
                    new ArrayRegiment(r.Id, r.Kind, r.Men + r.Coming, r.Width, r.Depth, r.Front, false, false),
                    block.Role), block.Role);
                shapes[r.Id] = (fit.Width, fit.Depth);
                // Only foot regiments whose role is front or reserve, and which opened with a
                // recorded place, are given a width to reform to.
                block.ReformWidth = IsFoot(r) && ((block.Role == ArrayRole.Front
                    || block.Role == ArrayRole.Reserve) && OpenedAs(r, out _)) ? fit.Width : float.NaN;
            }
            // Despite its name, drawnAcross holds the furthest-ahead depth of any whole body at
            // the opening, or NaN when none is whole.
            var drawnAcross = _opening.Values.Where(BodyWhole)
                .Select(opening => opening.Ahead).DefaultIfEmpty(float.NaN).Max();
            var row = new List<(int Id, float Across, float Frontage, bool Whole, bool Body, float Gap)>();
            foreach (var opening in _opening)
            {
                var whole = BodyWhole(opening.Value);
                // An opening within 3 of that depth counts as part of the front row even if its
                // body is no longer whole.
                var frontRow = !float.IsNaN(drawnAcross) && Math.Abs(opening.Value.Ahead - drawnAcross) <= 3f;
                if (!whole && !frontRow) continue;
                var body = OpenedToTheirValue(opening.Key, out _);
                var width = _openingFrontage.TryGetValue(opening.Key, out var given) ? given.Item1
                    : body ? shapes[opening.Key].Width : 0;
                // Gap is how much the row closes up at this entry: a hole gives its whole
                // frontage, a whole body its opened frontage less its fitted width, and a part
                // body nothing.
                row.Add((opening.Key, opening.Value.Across, width, whole, body,
                         !body ? width : whole ? width - shapes[opening.Key].Width : 0));
            }
            // Sorting by across, then by id for ties, keeps the layout the same from call to call.
            row.Sort((one, other) => one.Across != other.Across
                ? one.Across.CompareTo(other.Across) : one.Id.CompareTo(other.Id));
            var full = row.Where(body => body.Whole).ToList();
            if (full.Count > 0)
            {
                // mid is the middle of the span from the left edge of the leftmost whole body to
                // the right edge of the rightmost one.
                var mid = (full.Min(body => body.Across - body.Frontage / 2)
                        + full.Max(body => body.Across + body.Frontage / 2)) / 2;
                var centre = -1;
                for (int i = 0; i < row.Count; i++)
                {
                    var gap = row[i];
                    // Only an entry whose frontage strictly straddles mid can be the centre; if
                    // several do, the one whose across lies nearest mid wins.
                    if (gap.Across - gap.Frontage / 2 >= mid || gap.Across + gap.Frontage / 2 <= mid) continue;
                    if (centre < 0 || Math.Abs(gap.Across - mid) < Math.Abs(row[centre].Across - mid))
                        centre = i;
                }
                // With no centre entry, the row splits at mid: indices below it are walked
                // downward and those above it upward.
                var right = centre >= 0 ? centre - 1 : row.FindLastIndex(body => body.Across < mid);
                var left = centre >= 0 ? centre + 1 : right + 1;
                float leftReach = 0, rightReach = 0;
                if (centre >= 0)
                {
                    CommitTo(centre, row[centre].Across, shapes, here, ref placed);
                    // A centre body gives each side half its slack; a centre hole gives half its
                    // frontage plus the ground to that neighbour.
                    leftReach = (row[centre].Body ? row[centre].Gap
                              : row[centre].Frontage + GapBetween(centre, centre - 1, shapes, here)) / 2;
                    rightReach = (row[centre].Body ? row[centre].Gap
                               : row[centre].Frontage + GapBetween(centre, centre + 1, shapes, here)) / 2;
                }
                for (int i = right; i >= 0; i--)
                {
                    // Blocks on the low-across side move toward the middle by all slack closed so
                    // far plus half their own. Example: centre slack 4 gives reach 2, so a
                    // neighbour with slack 6 moves 2 + 3 = 5, and the next block out moves 8.
                    CommitTo(i, row[i].Across + leftReach + (row[i].Body ? row[i].Gap / 2 : 0), shapes, here, ref placed);
                    leftReach += RowStep(i, i + 1, shapes, here);
                }
                for (int i = left; i < row.Count; i++)
                {
                    // The mirror of the walk above: blocks on the high-across side move down by
                    // the reach gathered on that side.
                    CommitTo(i, row[i].Across - rightReach - (row[i].Body ? row[i].Gap / 2 : 0), shapes, here, ref placed);
                    rightReach += RowStep(i, i - 1, shapes, here);
                }
            }
            var posted = new List<(int Id, float Across, float Ahead)>();
            foreach (var r in here.Values)
            {
                if (placed.ContainsKey(r.Id)) continue;
                if (!OpenedToTheirValue(r.Id, out var opening)) continue;
                if (opening.Role == ArrayRole.Reserve || opening.Role == ArrayRole.Horse)
                    posted.Add((r.Id, opening.Across, opening.Ahead));
            }
            // Posts are settled from the furthest ahead backward, so a post already placed can
            // push back the ones that stood behind it.
            posted.Sort((one, other) => one.Ahead != other.Ahead
                ? other.Ahead.CompareTo(one.Ahead) : one.Id.CompareTo(other.Id));
            var recent = new List<(float Start, float Room)>();
            foreach (var post in posted)
            {
                var id = post.Id;
                var across = post.Across;
                var ahead = post.Ahead;
                recent.Clear();
                foreach (var at in placed)
                {
                    if (_blocks[at.Key].Role == ArrayRole.Archers) continue;
                    var opened = _opening[at.Key];
                    var behind = opened.Ahead - BodyAheadAs(at.Key);
                    // A placed block only governs this post when their opening places overlap
                    // across by the mean of their gaps, and the post stood no more than 3 ahead of
                    // that block's opened rear.
                    if (Math.Abs(opened.Across - across) >= (GapAt(at.Key) + GapAt(id)) / 2
                        || ahead > behind + 3f) continue;
                    // Start is how far the post stood behind that rear; Room is how far the rear
                    // has moved since opening, negative when it has gone back.
                    recent.Add((behind - ahead, at.Value.Ahead - at.Value.Depth - behind));
                }
                float pushBack = 0;
                if (recent.Count > 0)
                {
                    float nearest = recent.Min(one => one.Start);
                    // Among the blocks nearest behind which the post stood (within 3 of the
                    // closest), the smallest Room wins, so the post keeps at least its old
                    // distance behind each of them. E.g. rooms of -2 and 1 give -2, and the post
                    // steps 2 back.
                    pushBack = recent.Where(one => one.Start <= nearest + 3f).Min(one => one.Room);
                }
                placed[id] = (across, ahead + pushBack, shapes[id].Width, shapes[id].Depth);
            }
            foreach (var r in here.Values)
            {
                if (placed.ContainsKey(r.Id)) continue;
                if (!OpenedToTheirValue(r.Id, out var opening)) continue;
                // Archers not already placed in the row go back to their exact opening spots.
                if (opening.Role != ArrayRole.Archers) continue;
                placed[r.Id] = (opening.Across, opening.Ahead, shapes[r.Id].Width, shapes[r.Id].Depth);
            }
            foreach (var at in placed)
            {
                var block = _blocks[at.Key];
                block.Across = at.Value.Across;
                block.Ahead = at.Value.Ahead;
                // Every laid block faces straight ahead along the formation's forward axis.
                block.FacingAcross = 0;
                block.FacingAhead = 1;
            }
            return laid;

            // A block of the row laid at the across given, as deep as it opened and in its
            // fitted shape; a block no longer here leaves its place empty.
            void CommitTo(int i, float across, Dictionary<int, (float Width, float Depth)> shapes,
                Dictionary<int, BrainRegiment> here, ref Dictionary<int, (float Across, float Ahead, float Width, float Depth)> placed)
            {
                var id = row[i].Id;
                // A row entry whose regiment is gone or has no fitted shape is skipped, so its
                // place stays empty.
                if (!here.ContainsKey(id) || !shapes.TryGetValue(id, out var shape)) return;
                // The depth comes from the opening, so the row keeps the depth it opened at.
                placed[id] = (across, _opening[id].Ahead, shape.Width, shape.Depth);
            }

            // The open ground between two blocks of the row as they opened; none past its ends.
            float GapBetween(int i, int j, Dictionary<int, (float Width, float Depth)> shapes, Dictionary<int, BrainRegiment> here)
                => j < 0 || j >= row.Count ? 0
                    : Math.Max(0, Math.Abs(row[i].Across - row[j].Across) - (row[i].Frontage + row[j].Frontage) / 2);

            // How far the row closes up in passing a block toward its neighbour j: a body its own
            // slack, a hole its whole frontage and the ground between.
            float RowStep(int i, int j, Dictionary<int, (float Width, float Depth)> shapes, Dictionary<int, BrainRegiment> here)
                => row[i].Body ? row[i].Gap : row[i].Frontage + GapBetween(i, j, shapes, here);
        }

        // Places what the opening did not: regiments fitted into a row clear
        // of the blocks there, those due back laid side by side behind the
        // line, and blocks standing inside a front body moved behind it.
        private void WhatHasComeSinceTheOpening(DrawnUpShape laid)
        {
            Dictionary<int, (float Width, float Depth)> shapes = laid.Shapes;
            Dictionary<int, BrainRegiment> here = laid.Here;
            Dictionary<int, (float Across, float Ahead, float Width, float Depth)> placed = laid.Placed;
            // The front row's depth is the furthest-ahead placed front block, or 0 when no front
            // block was placed.
            var drawnAcross = placed.Where(one => _blocks[one.Key].Role == ArrayRole.Front)
                .Select(pair => pair.Value.Ahead).DefaultIfEmpty(0f).Max();
            var frontAt = new Dictionary<int, (float Across, float Ahead, float Width, float Depth)>();
            var dueBack = new List<BrainRegiment>();
            // Regiments are taken by RowOf, then id, so those fitted earlier are already in
            // frontAt and count as blocks of the row for those after.
            foreach (var r in here.Values.Where(r => _blocks.ContainsKey(r.Id) && !placed.ContainsKey(r.Id)).OrderBy(r => RowOf(r.Id)).ThenBy(r => r.Id))
            {
                var kind = RowOf(r.Id);
                // Those with RowOf 2 are held back and laid side by side behind the line below.
                if (kind == 2) { dueBack.Add(r); continue; }
                var (frontage, depth) = shapes[r.Id];
                var furthest = placed.Concat(frontAt).Where(pair => _blocks[pair.Key].Role == ArrayRole.Archers)
                    .Select(pair => pair.Value.Ahead).DefaultIfEmpty(float.NaN).Max();
                // RowOf 0 joins the front row; any other value joins the furthest-ahead archer
                // row, or stands 8 plus its depth ahead of the front row when no archers have been
                // placed.
                var ahead = kind == 0 ? drawnAcross : !float.IsNaN(furthest) ? furthest : drawnAcross + 8 + depth;
                var inRow = new List<(float Across, float Frontage)>();
                // A block belongs to the row when its depth lies within 3 of the chosen one.
                foreach (var at in placed.Concat(frontAt))
                    if (Math.Abs(at.Value.Ahead - ahead) <= 3f)
                        inRow.Add((at.Value.Across, at.Value.Width));
                // The regiment's own across is its present front measured from the anchor along
                // Right, so it keeps its side of the line when there is room.
                frontAt[r.Id] = (ClearOfTheRow(Dot(Minus(r.Front, _anchor), Right), frontage, inRow), ahead, frontage, depth);
            }
            if (dueBack.Count > 0)
            {
                var body = placed.Concat(frontAt).Where(pair => _blocks[pair.Key].Role == ArrayRole.Front)
                               .Select(pair => pair.Value).ToList();
                var mid = body.Count == 0 ? 0 : (body.Min(at => at.Across - at.Width / 2)
                                               + body.Max(at => at.Across + at.Width / 2)) / 2;
                // Blocks due back stand 4 behind the rearmost rear among blocks not charging;
                // blocks charging are left out so their rush does not drag the line back.
                var ahead = placed.Where(pair => !_blocks[pair.Key].ChargingNow)
                                  .Concat(frontAt.Where(pair => !_blocks[pair.Key].ChargingNow))
                                  .Select(pair => pair.Value.Ahead - pair.Value.Depth)
                                  .DefaultIfEmpty(drawnAcross).Min() - 4;
                // Laid centred on the front body's middle with 6 between; widths 10 and 14 start
                // at mid - 15, giving centres mid - 10 and mid + 8.
                var across = mid - (dueBack.Sum(r => shapes[r.Id].Width) + 6 * (dueBack.Count - 1)) / 2;
                // Ordered by where they now stand across, so each keeps its side relative to the
                // others.
                foreach (var r in dueBack.OrderBy(r => Dot(Minus(r.Front, _anchor), Right)).ThenBy(r => r.Id))
                {
                    var (frontage, depth) = shapes[r.Id];
                    frontAt[r.Id] = (across + frontage / 2, ahead, frontage, depth);
                    across += frontage + 6;
                }
            }
            foreach (var at in frontAt)
            {
                var block = _blocks[at.Key];
                block.Across = at.Value.Across;
                block.Ahead = at.Value.Ahead;
                block.FacingAcross = 0;
                block.FacingAhead = 1;
            }
            // Every block laid here, placed or fitted, stands facing the current forward.
            foreach (var id in placed.Keys.Concat(frontAt.Keys)) _blocks[id].StandFacing = _forward;
            PostsBehindTheLine(shapes);
            // The fitted shapes are stored so that later placements read the same widths and
            // depths.
            _formedUpIn = shapes;
            // Front bodies as they now stand, measured from the anchor and ordered from furthest
            // ahead, using their present width and depth rather than their fitted shapes.
            var body2 = here.Values.Where(r => _blocks[r.Id].Role == ArrayRole.Front)
                .Select(r => (Dot(Minus(r.Front, _anchor), Right), Dot(Minus(r.Front, _anchor), _forward), r.Width, r.Depth))
                .OrderByDescending(post => post.Item2).ToList();
            foreach (var at in placed.Concat(frontAt))
            {
                var block = _blocks[at.Key];
                if (block.Role == ArrayRole.Front || block.Role == ArrayRole.Archers) continue;
                // Reserves laid at their opening posts keep them; only reserves fitted in since
                // the opening are checked.
                if (block.Role == ArrayRole.Reserve && !frontAt.ContainsKey(at.Key)) continue;
                var (across, ahead, frontage, depth) = at.Value;
                foreach (var post in body2)
                {
                    if (Math.Abs(post.Item1 - across) >= (post.Item3 + frontage) / 2) continue;
                    // Together these tests find a block whose depth span overlaps the body's span;
                    // such a block is moved to 4 behind that body's rear. Bodies come from the
                    // front backward, so a block moved behind one is tested again against those
                    // further back.
                    if (block.Ahead <= post.Item2 - post.Item4) continue;
                    if (block.Ahead - depth >= post.Item2) continue;
                    block.Ahead = post.Item2 - post.Item4 - 4f;
                }
            }
            SayTheShape(here, shapes);
        }

        // The across a block takes in a row: its own where it overlaps no
        // block there and lies within the row, otherwise just past the nearer
        // end of the row.
        private static float ClearOfTheRow(float across, float width,
            List<(float Across, float Frontage)> row)
        {
            // With nothing in the row the block keeps its own across.
            if (row.Count == 0) return across;
            var inner = float.MaxValue;
            var outer = float.MinValue;
            var clear = false;
            foreach (var at in row)
            {
                var low = at.Across - at.Frontage / 2;
                var high = at.Across + at.Frontage / 2;
                inner = Math.Min(inner, low);
                outer = Math.Max(outer, high);
                // Despite its name, clear becomes true when the block comes within 6 of the room
                // it needs beside any block of the row.
                clear = clear || Math.Abs(at.Across - across) < (width + at.Frontage) / 2 + 6f;
            }
            // The block keeps its across only when it is near no block and lies wholly inside the
            // row's span.
            if (!clear && across - width / 2 > inner && across + width / 2 < outer) return across;
            // Otherwise it goes 6 past the nearer end, ties going low. Example: a row from -30 to
            // 30 and a block 10 wide at 5 gives 30 + 6 + 5 = 41; a block standing beyond the row
            // at 50 is also brought to 41.
            return across - inner <= outer - across ? inner - 6f - width / 2
                : outer + 6f + width / 2;
        }

        // Archers formed as archers are posted behind the foot line where it
        // does not cover them.
        private void PostsBehindTheLine(
            IReadOnlyDictionary<int, (float Width, float Depth)> shapes, int? only = null)
        {
            foreach (var r in _own)
            {
                if (r.Kind != ArrayKind.Archers) continue;
                // When only is given, just that one archer regiment is posted.
                if (only.HasValue && r.Id != only.Value) continue;
                if (!_blocks.TryGetValue(r.Id, out var block)) continue;
                if (block.Role != ArrayRole.Archers) continue;
                // The rear post keeps the block's across; only its depth is worked out, using the
                // regiment's own width.
                block.RearAcross = block.Across;
                block.RearAhead = PostAheadIn(r.Id, block.Across, block.Ahead, r.Width, shapes);
            }
            PostsInTheirRows(shapes, only);
        }

        // How far ahead an archer post stands: where less than a quarter of
        // its width is covered by the foot, it stands back behind the front
        // block over it, or else the nearest one beside it.
        private float PostAheadIn(int id, float across, float ahead, float width,
            IReadOnlyDictionary<int, (float Width, float Depth)> shapes)
        {
            var half = width / 2;
            float covered = 0, underIt = float.NaN, coveredUnder = float.NaN, coveredNearest = float.MaxValue;
            foreach (var block in _own)
            {
                // Only other foot blocks count here, and only those with a role of front or
                // reserve.
                if (block.Id == id || !IsFoot(block) || Covers(block)
                    || !_blocks.TryGetValue(block.Id, out var entry)) continue;
                if (entry.Role != ArrayRole.Front && entry.Role != ArrayRole.Reserve) continue;
                var frontage = shapes.TryGetValue(block.Id, out var shape) ? shape.Width : block.Width;
                var depth = shapes.TryGetValue(block.Id, out shape) ? shape.Depth : block.Depth;
                var behind = entry.Ahead - depth;
                var clear = Math.Abs(entry.Across - across) - frontage / 2 - half;
                // A block covers the post only if the post stands no more than 3 ahead of that
                // block's rear; covered adds up the width they overlap across.
                if (ahead <= behind + 3f)
                    covered += Math.Max(0, Math.Min(across + half, entry.Across + frontage / 2)
                                         - Math.Max(across - half, entry.Across - frontage / 2));
                if (entry.Role == ArrayRole.Reserve) continue;
                // Reserves count toward cover only. Among front blocks, an overlapping one gives
                // its deepest rear; otherwise the nearest block beside the post gives its rear.
                if (clear < 0) underIt = float.IsNaN(underIt) ? behind : Math.Min(underIt, behind);
                else if (clear < coveredNearest)
                {
                    coveredNearest = clear;
                    coveredUnder = behind;
                }
            }
            // A front block over the post wins over the nearest one beside it; with no front block
            // at all, anchor stays NaN.
            var anchor = float.IsNaN(underIt) ? coveredUnder : underIt;
            // Example: a post 20 wide with 4 covered falls short of the 5 needed, so it stands
            // back StandsBackMetres behind the anchor, but never further forward than it already
            // is.
            if (covered <= 0 || covered < width * 0.25f)
                return float.IsNaN(anchor) ? ahead : Math.Min(ahead, anchor - OverTheirHeads.StandsBackMetres);
            return ahead;
        }
    }
}
