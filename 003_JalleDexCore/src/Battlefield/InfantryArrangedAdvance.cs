/*
 * Plans a walking path for an infantry body around manned friendly bodies by building a visibility
 * graph and running Dijkstra over it. Find aims at a fixed spot, while FindApproach aims at an
 * enemy body's front and stops at the first node from which InfantryApproach.FormedGoal makes
 * useful progress; both delegate to FindCore. Nodes are the body's own front, the destination when
 * there is one, and four padded corner points around each friendly body; edges exist only where
 * LocalFootAssault.ClearRoute allows the move. Returned paths leave out the start point, and null
 * means bad input or no path.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
   /// <summary>
   /// Flat snapshot of one infantry unit's planning state: role and state labels, commitments,
   /// targets, the fields of any given order, the current approach plan and a foot task. It holds
   /// no logic.
   /// </summary>
   public sealed record InfantryDiagnosticState(
      int Id,
      BrainRegiment Regiment,
      string Role,
      string State,
      bool Committed,
      bool OwnFight,
      int Target,
      int ApproachTarget,
      Spot? Backs,
      InfantryEdgeTaskDiagnostic EdgeTask,
      bool HasGiven,
      ArmyOrderKind GivenKind,
      Spot GivenPlace,
      Spot GivenFacing,
      int GivenTarget,
      bool GivenStands,
      bool GivenRuns,
      bool GivenKeepsArrangement,
      InfantryApproachPlan? CurrentPlan,
      int? FootTask);

   /// <summary>
   /// Finds a ground passage between already formed friendly allied infantry
   /// fronts.
   /// </summary>
   public static class InfantryFriendlyRoute
   {
      /// <summary>
      /// Returns the spots to pass through, ending at destination, or null; when the straight move
      /// is already clear the list holds only destination.
      /// </summary>
      public static IReadOnlyList<Spot> Find(AdvanceBody own, Spot destination,
         IReadOnlyList<AdvanceBody> friends)
      {
         return FindCore(own, destination, friends, null, 0f);
      }

      /// <summary>
      /// Plans the same ground route, but ends at the first point from which
      /// the formed goal against the target moves more than one unit and
      /// comes closer to the target.
      /// </summary>
      public static IReadOnlyList<Spot> FindApproach(AdvanceBody own,
         AdvanceBody target, IReadOnlyList<AdvanceBody> friends, float lookAhead)
      {
         // A target with invalid geometry, or a lookAhead that is NaN, infinite, zero or negative,
         // yields null before any planning.
         if (!Body(target) || !Finite(lookAhead) || lookAhead <= 0f) return null;
         return FindCore(own, target.Front, friends, target, lookAhead);
      }

      private static IReadOnlyList<Spot> FindCore(AdvanceBody own, Spot destination,
         IReadOnlyList<AdvanceBody> friends, AdvanceBody? target, float lookAhead)
      {
         if (!Body(own) || !Finite(destination) || friends == null) return null;
         // A friend with men but invalid geometry rejects the whole request because its footprint
         // cannot be built, while friends without men are ignored.
         foreach (var b in friends) if (b.Men > 0 && !Body(b)) return null;

         // Normalise facings once so the geometry below works on unit vectors.
         own = own with { Facing = Unit(own.Facing) };
         var friendly = new List<AdvanceBody>(friends.Count);
         // Bodies with no men are dropped here, so every later check sees only manned friends with
         // unit facings.
         foreach (var b in friends) if (b.Men > 0) friendly.Add(b with
         {
            Facing = Unit(b.Facing) });
         friends = friendly;

         // The current pose must be valid: a body whose only access is
         // through another allied occupant is invalid, not passable.
         if (!Standing(own, own.Front, friends)) return null;
         // With a fixed destination the end pose must be standable too, and a directly clear route
         // short-circuits to a one-point path.
         if (target == null && !Standing(own, destination, friends)) return null;
         if (target == null && LocalFootAssault.ClearRoute(own, destination, friends))
            return new[] { destination };

         // Visibility graph over the start, the destination and the corner
         // candidates around each friendly body.
         var nodes = new List<Spot> { own.Front };
         // Index 0 is the start and, only when there is no target, index 1 is the destination; the
         // reached test below relies on these indices.
         if (target == null) nodes.Add(destination);
         // Corner points are computed for body centres, so this shift by half of own depth along
         // own facing turns them into front positions.
         var forward = Scale(own.Facing, own.Depth / 2f);
         for (int f = 0; f < friends.Count; ++f)
         {
            var fb = friends[f];
            if (fb.Men <= 0) continue;
            var fi = Unit(fb.Facing); var fl = new Spot(fi.Y, -fi.X);
            // Centre of the friendly body, half its depth behind its front.
            var r = Add(fb.Front, Scale(fb.Facing, -fb.Depth / 2f));
            // Padding adds own half extent projected onto each friendly axis plus 3 units; for
            // example, own width 10 and depth 4, facing the same way as a friend of width 20 and
            // depth 6, gives hw = 10 + 5 + 3 = 18 and hd = 3 + 2 + 3 = 8.
            float hw = fb.Width / 2f + Half(own, fl) + 3f;
            float hd = fb.Depth / 2f + Half(own, fi) + 3f;
            for (int lat = -1; lat <= 1; lat += 2)
            for (int back = -1; back <= 1; back += 2)
            {
               var p = Add(Add(Add(r, Scale(fl, lat * hw)), Scale(fi, back * hd)),
                  forward);
               // Candidates that are non-finite, equal to an existing node or not standable are
               // skipped, so the graph holds only distinct standable poses.
               if (!Finite(p) || nodes.Contains(p) || !Standing(own, p, friends))
                  continue;
               nodes.Add(p);
            }
         }

         int count = nodes.Count;
         var dist = new double[count];
         var prev = new int[count];
         var done = new bool[count];
         for (int i = 0; i < count; ++i) { dist[i] = double.PositiveInfinity; prev[i] = -1; }
         dist[0] = 0;
         // O(n²) Dijkstra: each round picks the cheapest unfinished node, and the search stops
         // once the remaining nodes are unreachable.
         for (int round = 0; round < count; ++round)
         {
            int current = -1;
            for (int index = 0; index < count; ++index)
               if (!done[index] && (current < 0 || dist[index] < dist[current])) current = index;
            if (current < 0 || double.IsInfinity(dist[current])) break;
            bool approached = false;
            // In approach mode the start never counts as reached; a node counts when the formed
            // goal from it lies more than one unit away and is nearer the target's front than the
            // node itself.
            if (target != null && current > 0)
            {
               var goal = target.GetValueOrDefault();
               var at = own with { Front = nodes[current] };
               var formed = InfantryApproach.FormedGoal(at, goal, at.Front,
                  at.Facing, lookAhead, friends);
               approached = Distance(at.Front, formed) > 1f
                  && Distance(formed, goal.Front) < Distance(at.Front, goal.Front);
            }
            bool reached = target == null ? current == 1 : approached;
            if (reached)
            {
               var reversed = new List<Spot>();
               int at = current;
               // Walks predecessors back to the start, which is left out of the path; a broken
               // chain or a walk longer than the node count returns null instead of looping.
               while (at != 0)
               {
                  if (at < 0 || reversed.Count >= count) return null;
                  reversed.Add(nodes[at]);
                  at = prev[at];
               }
               reversed.Reverse();
               return reversed.AsReadOnly();
            }
            done[current] = true;
   // Edges are tested from the body posed at the current node.
   AdvanceBody state = own with { Front = nodes[current] };
            for (int other = 0; other < count; ++other)
            {
               if (done[other] || other == current) continue;
               double cost = Distance(nodes[current], nodes[other]);
               if (double.IsInfinity(cost) || double.IsNaN(cost)) continue;
               double next = dist[current] + cost;
               // ClearRoute is consulted only when the edge would improve the distance, so no
               // route checks are spent on edges that cannot help.
               if (next >= dist[other]) continue;
               if (LocalFootAssault.ClearRoute(state, nodes[other], friends))
               { dist[other] = next; prev[other] = current; }
            }
         }
         // Reached when the destination, or every approach node, was unreachable.
         return null;
      }

      /// <summary>
      /// A front is standable when InfantryFrontage.ClearCohortEnvelope accepts the body moved
      /// there, passed as both of its poses.
      /// </summary>
      private static bool Standing(AdvanceBody body, Spot front,
         IReadOnlyList<AdvanceBody> friends)
      {
         var at = body with { Front = front };
         return InfantryFrontage.ClearCohortEnvelope(at, at, friends);
      }

      /// <summary>
      /// Requiring a facing length above 0.5 keeps Unit from dividing by zero or a near-zero
      /// length.
      /// </summary>
      private static bool Body(AdvanceBody b)
      {
         return Finite(b.Front) && Finite(b.Facing) && Finite(b.Width) && b.Width > 0f
            && Finite(b.Depth) && b.Depth >= 0f && Finite(Length(b.Facing))
            && Length(b.Facing) > 0.5f;
      }
      /// <summary>
      /// Half extent of the body's rectangle projected onto axis: along its facing this is Depth/2,
      /// across it Width/2, and diagonal axes mix both.
      /// </summary>
      private static float Half(AdvanceBody b, Spot axis)
      {
         var front = Unit(b.Facing);
         var side = new Spot(front.Y, -front.X);
         return Math.Abs(Dot(front, axis)) * b.Depth / 2f
            + Math.Abs(Dot(side, axis)) * b.Width / 2f;
      }
      private static bool Finite(float n)
      {
         return !float.IsNaN(n) && !float.IsInfinity(n);
      }
      private static bool Finite(Spot p) { return Finite(p.X) && Finite(p.Y); }
      /// <summary>
      /// Expects a non-zero vector; a zero one gives non-finite components.
      /// </summary>
      private static Spot Unit(Spot p) { return Scale(p, 1f / Length(p)); }
      private static float Length(Spot p)
      {
         return (float)Math.Sqrt(Dot(p, p));
      }
      /// <summary>
      /// Computed in double to match the Dijkstra cost arrays.
      /// </summary>
      private static double Distance(Spot a, Spot b)
      {
         double dx = a.X - b.X, dy = a.Y - b.Y;
         return Math.Sqrt(dx * dx + dy * dy);
      }
      private static float Dot(Spot a, Spot b) { return a.X * b.X + a.Y * b.Y; }
      private static Spot Add(Spot a, Spot b) { return new Spot(a.X + b.X, a.Y + b.Y); }
      private static Spot Scale(Spot a, float n)
      {
         return new Spot(a.X * n, a.Y * n);
      }
   }

   public readonly record struct InfantryFrontPose(Spot Front, Spot Facing);
}
