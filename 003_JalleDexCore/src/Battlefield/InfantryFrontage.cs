/*
 * Wheels infantry lines about a pivot and checks that a moved body stays clear of friendly bodies.
 * Align turns a front pose toward the reverse of the opposing facing only when the permission
 * allows it. The turn is capped by elapsed time, by the remaining angle and by how far the
 * furthest file may travel. ClearEnvelope and ClearCohortEnvelope share one separating-axis test
 * over before and after corners. They differ only in whether a larger turn, with an extra lateral
 * margin, is allowed.
 */
using System; using System.Collections.Generic;
namespace JalleDex.Core.Battlefield{
// All-ranks pivot; wheel two degrees per second; mutual fresh Regular contact.
public readonly record struct InfantryFrontagePermission(bool Ours,bool Held,bool OwnRegularFoot,bool EnemyRegularFoot,bool Mutual,bool Fresh,bool Supported);
/// <summary>
/// DeadbandDegrees is both Align's no-turn band and the turn limit for incidental moves.
/// </summary>
public static class InfantryFrontage{public const float DegreesPerSecond=2f,DeadbandDegrees=2f;
static Spot Add(Spot a,Spot b)=>new(a.X+b.X,a.Y+b.Y);static Spot Subtract(Spot a,Spot b)=>new(a.X-b.X,a.Y-b.Y);static Spot Scale(Spot p,float s)=>new(p.X*s,p.Y*s);static float Dot(Spot a,Spot b)=>a.X*b.X+a.Y*b.Y;static float Length(Spot p)=>(float)Math.Sqrt(Dot(p,p));
static Spot Rotate(Spot p,float r)=>new(p.X*(float)Math.Cos(r)-p.Y*(float)Math.Sin(r),p.X*(float)Math.Sin(r)+p.Y*(float)Math.Cos(r));
static Spot Right(Spot p)=>new(p.Y,-p.X);
static bool Finite(float p)=>!float.IsNaN(p)&&!float.IsInfinity(p);static bool Finite(Spot p)=>Finite(p.X)&&Finite(p.Y);static Spot? Unit(Spot p){float l=Length(p);return Finite(p)&&Finite(l)&&l>.5f?Scale(p,1/l):null;}
/// <summary>
/// The target must lie within 4.5 metres of own (20.25 is its square) and no more than half a metre
/// behind along the facing.
/// </summary>
public static bool SupportsPivot(Spot own,Spot target,Spot facing){Spot? h=Unit(facing);return Finite(own)&&Finite(target)&&h.HasValue&&Dot(Subtract(target,own),Subtract(target,own))<=20.25f&&Dot(Subtract(target,own),h.Value)>=-.5f;}
public static float Radius(AdvanceBody body,Spot pivot){if(!Body(body)||!Finite(pivot))return float.NaN;var cs=Corners(body);float r=0;foreach(var c in cs)r=Math.Max(r,Length(Subtract(c,pivot)));return r;}
public static InfantryFrontPose? Align(InfantryFrontPose own,Spot opposingFacing,Spot supportedPivot,float seconds,float furthestFileMetres,InfantryFrontagePermission permission){
 // A Held line does not wheel.
 if(!permission.Ours||permission.Held||!permission.OwnRegularFoot||!permission.EnemyRegularFoot||!permission.Mutual||!permission.Fresh||!permission.Supported||!Finite(own.Front)||!Finite(own.Facing)||!Finite(opposingFacing)||!Finite(supportedPivot)||!Finite(seconds)||seconds<=0||!Finite(furthestFileMetres)||furthestFileMetres<=0)return default;
 // Own front must lie within the furthest file distance of the pivot, allowing 0.01 tolerance.
 var a=Unit(own.Facing);var b=Unit(opposingFacing);if(!a.HasValue||!b.HasValue||Length(Subtract(own.Front,supportedPivot))>furthestFileMetres+.01f)return default;
 // r is the signed angle from own facing to the reversed opposing facing, in the same sense as
 // Rotate; lines a right angle or more apart do not wheel.
 var want=Scale(b.Value,-1);float dot=Dot(a.Value,want);if(dot<=0)return default;float r=(float)Math.Atan2(a.Value.X*want.Y-a.Value.Y*want.X,dot);if(Math.Abs(r)<=DeadbandDegrees*Math.PI/180)return default;
 // extreme is the angle whose chord at radius furthestFileMetres is one metre: at 10 metres it is
 // 2*asin(0.05), about 5.7 degrees, while half a second allows only 1 degree, so turn is 1 degree
 // unless r is smaller.
 float turn=Math.Min(Math.Abs(r),DegreesPerSecond*Math.Min(seconds,1)*(float)Math.PI/180);float extreme=2*(float)Math.Asin(Math.Min(1,1/(2*furthestFileMetres)));turn=Math.Min(turn,extreme)*Math.Sign(r);return new InfantryFrontPose(Add(supportedPivot,Rotate(Subtract(own.Front,supportedPivot),turn)),Rotate(a.Value,turn));}
/// <summary>
/// Corners come out as front right, front left, rear right, rear left; the forced Value relies on
/// callers having passed Body.
/// </summary>
static Spot[] Corners(AdvanceBody body){var f=Unit(body.Facing)!.Value;var outward=Scale(Right(f),body.Width*.5f);var rear=Subtract(body.Front,Scale(f,body.Depth));return new[]{Add(body.Front,outward),Subtract(body.Front,outward),Add(rear,outward),Subtract(rear,outward)};}
static bool Body(AdvanceBody body){return Finite(body.Front)&&Unit(body.Facing).HasValue&&Finite(body.Width)&&body.Width>0&&Finite(body.Depth)&&body.Depth>=0;}
public static bool ClearCohortEnvelope(AdvanceBody before,AdvanceBody after,IReadOnlyList<AdvanceBody> friendly)=>AdmitsEnvelope(before,after,friendly,false);
public static bool ClearEnvelope(AdvanceBody before,AdvanceBody after,IReadOnlyList<AdvanceBody> friendly)=>AdmitsEnvelope(before,after,friendly,true);
static bool AdmitsEnvelope(AdvanceBody before,AdvanceBody after,IReadOnlyList<AdvanceBody> friendly,bool incidental){
 if(!Body(before)||!Body(after))return false;var old=Corners(before);var next=Corners(after);foreach(var p in old)if(!Finite(p))return false;foreach(var p in next)if(!Finite(p))return false;
 var ob=Unit(before.Facing)!.Value;var nb=Unit(after.Facing)!.Value;
 // An incidental move may not turn beyond the deadband; width and depth must not change.
 if((incidental&&Dot(ob,nb)<Math.Cos(DeadbandDegrees*Math.PI/180+0.00001))||Math.Abs(before.Width-after.Width)>.001f||Math.Abs(before.Depth-after.Depth)>.001f)return false;
 // No corner may move further than a metre.
 for(int k=0;k<old.Length;k++)if(Length(Subtract(old[k],next[k]))>1.001f)return false;
 // Separation plus, for a cohort swing, the subtended lateral radius.
 float gap=0.03f;
 // lateral is r(1-cos(θ/2)), the sagitta of an arc of radius r; at r=10 and cos θ=0.995 it adds
 // about 0.0125 metres.
 if(!incidental){float r=Radius(before,before.Front);float cos=Math.Max(-1,Math.Min(1,Dot(ob,nb)));float lateral=r*(1-(float)Math.Sqrt((1+cos)*.5f));if(!Finite(r)||!Finite(lateral))return false;gap+=lateral;}
 // Every friendly body must be separated from the swept path on some axis.
 foreach(var f in friendly){if(!Body(f))return false;var fo=Corners(f);foreach(var p in fo)if(!Finite(p))return false;
 Spot[] axes={before.Facing,Right(before.Facing),after.Facing,Right(after.Facing),f.Facing,Right(f.Facing)};bool separated=false;
 foreach(var axis in axes){var u=Unit(axis)!.Value;float a0=float.MaxValue,a1=float.MinValue,b0=float.MaxValue,b1=float.MinValue;
 // The moving body's interval covers both old and new corners, so the whole path between them is
 // tested.
 foreach(var p in old){var x=Dot(p,u);a0=Math.Min(a0,x);a1=Math.Max(a1,x);}foreach(var p in next){var x=Dot(p,u);a0=Math.Min(a0,x);a1=Math.Max(a1,x);}foreach(var p in fo){var x=Dot(p,u);b0=Math.Min(b0,x);b1=Math.Max(b1,x);}
 // A friendly body is clear only when some axis leaves more than gap between the intervals; an
 // empty friendly list admits the move.
 if(a1+gap<b0||b1+gap<a0){separated=true;break;}}if(!separated)return false;}
 return true;}
}}
