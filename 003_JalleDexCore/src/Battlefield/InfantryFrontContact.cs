/*
 * Locates where two facing infantry lines actually meet. Each side's file positions are projected
 * into a frame anchored at the own native front, with one axis along the contact direction and one
 * across it. Measure gives up unless the facings agree with that direction, both sides have enough
 * files and their trimmed lateral spans share a real part of the frontage. The median depth of the
 * files inside the shared span then places each front.
 */
using System;using System.Collections.Generic;
namespace JalleDex.Core.Battlefield;
/// <summary>
/// Fronts and Gap lie along the contact direction from the own native front; the sample counts are
/// files inside the shared span, and Overlap is that span's width.
/// </summary>
public readonly record struct InfantryOccupiedFront(Spot OwnFront,Spot EnemyFront,float Gap,int OwnSamples,int EnemySamples,float Overlap);
/// <summary>Advance frontline measurement from projected occupied footprints.</summary>
public static class InfantryFrontContact{public const float MinimumFacingDot=0.9659258f,MinimumFrontageShare=0.20f;public const int MinimumSamples=3;
 public static InfantryOccupiedFront? Measure(Spot ownNativeFront,Spot contactFacing,Spot ownFacing,Spot enemyFacing,IReadOnlyList<Spot> ownFiles,IReadOnlyList<Spot> enemyFiles,float enemyHalfDiameter){
  var c=Unit(contactFacing);var own=Unit(ownFacing);var enemy=Unit(enemyFacing);
  // Own facing must lie close to the contact direction and enemy facing close to its reverse; a
  // facing of length 0.001 or less yields null.
  if(!Valid(ownNativeFront)||c==null||own==null||enemy==null||!Finite(enemyHalfDiameter)||enemyHalfDiameter<0||Dot(own.Value,c.Value)<MinimumFacingDot||Dot(enemy.Value,c.Value)>-MinimumFacingDot)return null;
  // across is the contact direction turned a right angle clockwise, so each projected point
  // carries lateral offset in X and forward depth in Y; non-finite files are dropped before the
  // three-file check.
  var across=new Spot(c.Value.Y,-c.Value.X);var a=Project(ownFiles,ownNativeFront,c.Value,across);var b=Project(enemyFiles,ownNativeFront,c.Value,across);if(a.Count<3||b.Count<3)return null;
  // width is the narrower span; for spans of 20 and 10 the overlap must reach
  // max(min(1.5,10),10*0.2)=2.
  var (aL,aR)=Bounds(a);var (bL,bR)=Bounds(b);float left=Math.Max(aL,bL),right=Math.Min(aR,bR),overlap=right-left,width=Math.Min(aR-aL,bR-bL);if(width<=0||overlap<Math.Max(Math.Min(1.5f,width),width*MinimumFrontageShare))return null;
  // With 12 own and 30 enemy files, count is max(3,ceil(12*0.2))=3 files needed inside the overlap
  // on each side.
  var ownSamples=Within(a,left,right);var enemySamples=Within(b,left,right);int count=Math.Max(MinimumSamples,(int)Math.Ceiling(Math.Min(a.Count,b.Count)*MinimumFrontageShare));if(ownSamples.Count<count||enemySamples.Count<count)return null;
  float ownProjection=Median(ownSamples),enemyProjection=Median(enemySamples);Spot ownFront=Add(ownNativeFront,Scale(c.Value,ownProjection)),enemyFront=Add(ownNativeFront,Scale(c.Value,enemyProjection));
  return new InfantryOccupiedFront(ownFront,enemyFront,enemyProjection-ownProjection-enemyHalfDiameter,ownSamples.Count,enemySamples.Count,overlap);
 }
 static List<Spot> Project(IReadOnlyList<Spot> positions,Spot origin,Spot forward,Spot across){var result=new List<Spot>(positions.Count);foreach(var p in positions){if(!Valid(p))continue;Spot d=new(p.X-origin.X,p.Y-origin.Y);result.Add(new(Dot(d,across),Dot(d,forward)));}return result;}
 /// <summary>
 /// Drops a tenth of the points from each lateral end once there are ten or more, so a few
 /// stragglers do not widen the span.
 /// </summary>
 static (float,float) Bounds(List<Spot> points){float[] xs=new float[points.Count];for(int i=0;i<points.Count;i++)xs[i]=points[i].X;Array.Sort(xs);int cut=points.Count>=10?points.Count/10:0;return(xs[cut],xs[xs.Length-1-cut]);}
 static List<float> Within(List<Spot> points,float left,float right){var ys=new List<float>();foreach(var p in points)if(p.X>=left&&p.X<=right)ys.Add(p.Y);return ys;}
 /// <summary>
 /// Sorts the list in place; callers reach here only with at least three values.
 /// </summary>
 static float Median(List<float> values){values.Sort();int m=values.Count/2;return values.Count%2==1?values[m]:(values[m-1]+values[m])/2;}
 static Spot? Unit(Spot value){float length=(float)Math.Sqrt(Dot(value,value));return length<=0.001f||!Finite(length)?null:Scale(value,1/length);}
 static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);static bool Valid(Spot value)=>Finite(value.X)&&Finite(value.Y);static float Dot(Spot a,Spot b)=>a.X*b.X+a.Y*b.Y;
 static Spot Add(Spot a,Spot b)=>new(a.X+b.X,a.Y+b.Y);static Spot Scale(Spot value,float scale)=>new(value.X*scale,value.Y*scale);
}
public readonly record struct InfantryNativeContactMemory(bool Active,float? LowContactSince=null);
