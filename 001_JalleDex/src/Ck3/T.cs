/*
 * Decides whether a pending CK3 tournament archery event belongs to the local player, and reads
 * the qualified entrants and their contest variables from game memory. Read runs in order:
 * FindEvent checks the event's scopes, OnScreen confirms the activity view, the activity and its
 * current phase are resolved, Subsets decodes the phase's guest-subset map, and each entrant's
 * variable store is read. The pending-events lock value, the activity id, the phase record and the
 * subset map are all read again at the end; if any differ, the result is rejected. Decide then
 * turns a reading into the button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuelButtonState=JalleDex.Core.Ck3.DuelButtonState;
namespace JalleDex.Ck3;
/// <summary>
/// Archery is null whenever Why holds a reason; Event and OnScreen are still filled in if the
/// failure came after the event was found.
/// </summary>
public sealed record Ck3TournamentArcheryReading(Ck3TournamentArchery Archery,string Why,Ck3PendingEvent Event=null,bool OnScreen=false);
/// <summary>
/// MostEntrants is also the byte stride of one subset-map bucket in Subsets.
/// </summary>
public static class Ck3TournamentArcheries{public const string PivotalEvent="contest_events.0710",Phase="tournament_phase_archery";public const int MostEntrants=64,MostPhases=32,MostSubsetBuckets=4096;
/// <summary>
/// Succeeds only when the events reading is idle and exactly one pivotal event is addressed to you.
/// It then also requires one contestant scope and one activity scope, both of the right scope type,
/// with the contestant and root resolving to your handle; otherwise it returns null with a reason.
/// </summary>
public static Ck3PendingEvent FindEvent(Ck3PendingEventsReading reading,out string why){if(reading==null)throw new ArgumentNullException(nameof(reading));why="CK3 has no archery pivotal event for you";if(reading.Status!=Ck3PendingEventsStatus.Idle)
{why=reading.Why;return null;}var found=reading.Events.Where(e=>e.ForYou&&e.Key==PivotalEvent).ToArray();
// Zero matches keep the default reason; two or more get their own.
if(found.Length!=1){if(found.Length>1)why="more than one archery pivotal event is pending for you";return null;}var e=found[0];
if(!string.IsNullOrWhiteSpace(e.Problem)){why="the archery event was not read completely: "+e.Problem;return null;}
var contestants=e.Scopes?.Where(s=>s.Name=="pivotal_contestant").ToArray();
var activities=e.Scopes?.Where(s=>s.Name=="activity").ToArray();
// LocalPlayer -1 means no player, so it can never match.
if(reading.LocalPlayer is{}you&&you!=-1&&e.Recipient==you&&e.Type==2&&e.RootType==e.ScopeTypes.Character
 &&e.RootData is{}save&&Packed(save)&&(int)save==you&&e.Root?.Handle==you
 &&e.WindowName=="widget_activity_locale_fullscreen_event"
 &&contestants?.Length==1&&contestants[0].Type==e.ScopeTypes.Character&&Packed(contestants[0].Data)&&(int)contestants[0].Data==you
 &&contestants[0].Character?.Handle==you
 &&activities?.Length==1&&activities[0].Type==e.ScopeTypes.Activity&&Packed(activities[0].Data)&&(int)activities[0].Data!=-1)
{why=string.Empty;return e;}
why="the archery event does not identify you as its competing character and one valid activity";return null;}
/// <summary>
/// True when the value fits in 32 bits as either signed or unsigned, so the int cast below is
/// lossless modulo 2^32; for example 0xFFFFFFFF casts to -1.
/// </summary>
static bool Packed(long value)=>value>=int.MinValue&&value<=uint.MaxValue;
/// <summary>
/// Repeats FindEvent's structural checks against the event's own Recipient instead of LocalPlayer,
/// and adds that the activity view must be showing that activity for this event instance.
/// </summary>
public static bool OnScreen(Ck3PendingEvent pending,Ck3ActivityViewReading view)
{if(pending==null)throw new ArgumentNullException(nameof(pending));if(view==null)throw new ArgumentNullException(nameof(view));
var activities=pending.Scopes?.Where(s=>s.Name=="activity").ToArray();
var contestants=pending.Scopes?.Where(s=>s.Name=="pivotal_contestant").ToArray();
return pending.Key==PivotalEvent&&pending.ForYou&&pending.Type==2&&string.IsNullOrWhiteSpace(pending.Problem)
 &&pending.WindowName=="widget_activity_locale_fullscreen_event"
 &&pending.RootType==pending.ScopeTypes.Character&&pending.Root?.Handle==pending.Recipient&&pending.RootData is{}save&&Packed(save)&&(int)save==pending.Recipient
 &&contestants?.Length==1&&contestants[0].Type==pending.ScopeTypes.Character&&Packed(contestants[0].Data)&&(int)contestants[0].Data==pending.Recipient
 &&activities?.Length==1&&activities[0].Type==pending.ScopeTypes.Activity&&Packed(activities[0].Data)&&(int)activities[0].Data!=-1
 &&Ck3ActivityView.WhyNotShowing(view,(int)activities[0].Data,pending.Instance)==null;
 }
public static Ck3TournamentArcheryReading Read(ICk3Memory memory,Ck3Layout layout,Ck3DuelRoute duel,Ck3PendingEventsReading events,Ck3ActivityViewReading view,Func<int,long?>character,Func<int,string>nameOf=null)
{if(memory==null)throw new ArgumentNullException(nameof(memory));if(layout==null)throw new ArgumentNullException(nameof(layout));if(duel==null)throw new ArgumentNullException(nameof(duel));
 if(character==null)throw new ArgumentNullException(nameof(character));
// Single cannot throw here because FindEvent already required exactly one activity scope.
var pending=FindEvent(events,out var why);if(pending==null)return new(null,why);var spot=(int)pending.Scopes.Single(s=>s.Name=="activity").Data;
var onScreen=OnScreen(pending,view);
Ck3TournamentArcheryReading Fail(string reason)=>new(null,reason,pending,onScreen);
if(!onScreen)return Fail(Ck3ActivityView.WhyNotShowing(view,spot,pending.Instance)??"the archery is not on the tournament grounds");
// Memory offsets are taken only when the layout's build matches its table set and a native route
// exists for those tables.
if(layout.Build!=layout.Tables||Ck3MeleeNativeRoute.For(layout.Tables)is not{}native)return Fail("no independently attested archery roster route is known for CK3 "+layout.Build);var b=memory.ModuleBase.ToInt64();
// An odd lock value is treated as a write in progress; the same value is compared again after all
// reads so a change in between is detected.
int? first=memory.ReadInt32(b+duel.PendingLock);if(first is not{}before||(before&1)!=0)return Fail("CK3 was changing its pending events");
var names=Ck3Duel.NameTable.Read(memory,duel,b,out why,out _);if(names==null)return Fail(why);
// The low 24 bits of the activity reference index the database array, and the entry's id must
// equal the full reference; for example 0x0100002A selects slot 42, and that slot must hold id
// 0x0100002A.
int activityIndex=spot&0xffffff;if(memory.ReadInt64(b+native.ActivityDatabase) is not{}baseA||!Ck3Duel.Plausible(baseA)||
    memory.ReadInt32(baseA+44) is not{}counted||counted<0||counted>0x1000000||activityIndex>=counted
    ||memory.ReadInt64(baseA+32) is not{}displayed||!Ck3Duel.Plausible(displayed)
    ||memory.ReadInt64(displayed+activityIndex*16L+8) is not{}activity||!Ck3Duel.Plausible(activity)
    ||memory.ReadInt64(activity)!=b+native.ActivityVtable
    ||memory.ReadInt32(activity+8) is not{}activityId||activityId!=spot||!native.Tagged(memory,activity))
return Fail("the event's activity reference would not resolve to that exact live CActivity");
// The 28 bytes are kept so they can be compared byte for byte after the entrants are read. From
// them the code takes a list pointer, a capacity, a count and a current phase index.
if(memory.Read(activity+968,28) is not{}original)return Fail("the activity's planned phases would not read");long foundation=BitConverter.ToInt64(original,0);int capacity=BitConverter.ToInt32(original,8),count=BitConverter.ToInt32(original,12),phase=BitConverter.ToInt32(original,24);
if(!Ck3Duel.Plausible(foundation)||count<1||count>MostPhases||capacity<count||capacity>MostPhases||phase<0||phase>=count)return Fail("the activity's current phase is outside its bounded planned-phase list");
// Each planned phase takes 56 bytes. The phase's name must resolve through the name table to the
// archery phase key.
long state=foundation+phase*56L;if(memory.ReadInt64(state) is not{}stateAddress||!Ck3Duel.Plausible(stateAddress)||
    memory.ReadInt64(stateAddress)!=b+native.PhaseVtable||memory.ReadInt32(stateAddress+8) is not{}state_||names.Of(state_)!=Phase)return Fail("the activity's current phase is not CK3's archery phase");
var subsets=Subsets(memory,state,out why);if(subsets==null)return Fail(why);
// The local player must be among at least three and at most MostEntrants qualified guests.
if(!subsets.TryGetValue("qualified",out var qu)||qu.Length<3||qu.Length>MostEntrants||!qu.Contains(events.LocalPlayer ?? -1))return Fail("the archery phase does not identify its complete qualified field including you");
// Any non-empty podium subset means the contest is already decided.
foreach(var key in new[]{"winner","second_place","third_place"})if(subsets.TryGetValue(key,out var awarded)&&awarded.Length>0)return Fail("CK3 already has a podium result for this archery contest");
if(!Ck3DatabaseGlobals.For(layout.Tables,out why).TryGetValue("CCoatOfArmsScriptDatabase",out var google)||memory.ReadInt64(b+google) is not{}def||!Ck3Duel.Plausible(def)||memory.ReadInt64(def+layout.CoatOfArmsGameState) is not{}campaign||!Ck3Duel.Plausible(campaign))return Fail("the campaign's character variable holder would not read");
// Each entrant's character pointer must report the same id back and have a non-zero variable
// store; the first entrant that fails ends the whole read.
var people=new Dictionary<int,Ck3EventCharacter>();foreach(var person in qu)
{if(person==-1||character(person) is not{}p||!Ck3Duel.Plausible(p)||memory.ReadInt32(p+layout.CharacterId) is not{}id2||id2!=person||Ck3Duel.Store(memory,layout,duel,campaign,p,person) is not{}s||s==0||Ck3Duel.Variables(memory,duel,s,names) is not{}vars)
    return Fail($"archery entrant {person} is not a readable live character with a variable store");
    // Both contest variables must carry the value type, and either exclusion flag disqualifies the
    // entrant.
    if(!vars.TryGetValue("contest_aptitude",out var a)||a.Item2!=duel.TypeValue||!vars.TryGetValue("progress_to_victory",out var p0)||p0.Item2!=duel.TypeValue||vars.ContainsKey("resigned_contest_flag")||vars.ContainsKey("disqualified_contest_flag"))return Fail($"archery entrant {person} is no longer an eligible contestant");
    // Flag-typed variables get their value resolved to a name; other types leave that name null.
    var day=vars.Select(v=>new Ck3EventVariable(v.Key,v.Value.Item1,v.Value.Item2,v.Value.Item3,v.Value.Item2==duel.TypeFlag?names.Of((int)v.Value.Item3):null)).ToArray();people.Add(person,new Ck3EventCharacter(person,nameOf!=null?nameOf(person):null,true,day));
}
if(memory.ReadInt32(activity+8) is not{}verify||verify!=spot||memory.Read(activity+968,original.Length) is not{}live||!original.SequenceEqual(live))return Fail("CK3's archery changed while its entrants were being read");
// The subset maps must match key for key and member order for member order, not just in size.
if(memory.ReadInt32(b+duel.PendingLock) is not{}after||after!=before||Subsets(memory,state,out why) is not{}allAfter||subsets.Count!=allAfter.Count||subsets.Any(p=>!allAfter.TryGetValue(p.Key,out var q)||!p.Value.SequenceEqual(q)))return Fail("CK3's archery changed while its entrants were being read");
// Progress is set only when there is exactly one province scope of the province type and its data
// is a non-negative int; otherwise it is null.
var progressScopes=pending.Scopes.Where(s=>s.Name=="province"&&s.Type==duel.TypeProvince).ToArray();int? progress=progressScopes.Length==1&&progressScopes[0].Data>=0&&progressScopes[0].Data<=int.MaxValue?(int)progressScopes[0].Data:null;
// The lookup for LocalPlayer cannot miss because the qualified list was required to contain it and
// every qualified handle was added to people.
return new(new(pending,spot,phase,people[events.LocalPlayer!.Value],qu.Select(h=>people[h]).ToArray(),progress),string.Empty,pending,true);}
static Dictionary<string,int[]> Subsets(ICk3Memory memory,long phase,out string why)
{why="the current phase's guest-subset map would not read";if(memory.Read(phase+16,MostPhases) is not{}header||!(BitConverter.ToInt64(header,8) is var values)||!(BitConverter.ToInt32(header,20) is var mask)||mask<0||(mask&(mask+1L))!=0||!(header[24] is var s)||!(mask+1L+s is var buckets)||buckets<1||buckets>MostSubsetBuckets||!Ck3Duel.Plausible(values)||memory.Read(values,checked((int)buckets*MostEntrants)) is not{}bytes)return null;
// A zero status byte marks an empty bucket.
var result=new Dictionary<string,int[]>(StringComparer.Ordinal);for(int i=0;i<buckets;i++){int at=i*MostEntrants;if(bytes[at+4]==0)continue;long address=values+at;
 // A status of 255, an unreadable, empty or over-long key, or a repeated key invalidates the whole
 // map.
 if(bytes[at+4]==255||Ck3String.Read(memory,address+8) is not{}key||key.Length==0||key.Length>128||result.ContainsKey(key))return null;
 // Only the qualified and podium subsets are decoded; other keys are validated but left out of the
 // result.
 if(key!="qualified"&&key!="winner"&&key!="second_place"&&key!="third_place")continue;
 long people=BitConverter.ToInt64(bytes,at+40);int members=BitConverter.ToInt32(bytes,at+48),count=BitConverter.ToInt32(bytes,at+52);if(count<0||count>MostEntrants||members<count||members>MostEntrants||(count!=0&&!Ck3Duel.Plausible(people)))return null;
 // Members must be distinct and none may be -1.
 var m=new int[count];if(count!=0){if(memory.Read(people,count*4) is not{}v)return null;for(int j=0;j<count;j++)m[j]=BitConverter.ToInt32(v,j*4);if(m.Contains(-1)||m.Distinct().Count()!=count)return null;}result.Add(key,m);}
// The header and all bucket bytes are read again and must match exactly.
if(memory.Read(phase+16,header.Length) is not{}verify||!header.SequenceEqual(verify)||memory.Read(values,bytes.Length) is not{}again||!bytes.SequenceEqual(again)){why="CK3 changed its guest-subset map while it was read";return null;}
why=string.Empty;return result;}
/// <summary>
/// Entrants are compared as sorted handle sequences, so two readings that list the same guests in a
/// different order still count as the same contest.
/// </summary>
public static bool SameArchery(Ck3TournamentArchery one,Ck3TournamentArchery other)=>one.Event.Key==PivotalEvent&&other.Event.Key==PivotalEvent&&one.Activity==other.Activity&&one.PhaseIndex==other.PhaseIndex&&one.Venue==other.Venue&&one.Event.Record==other.Event.Record&&one.Event.Instance==other.Event.Instance&&one.You.Handle==other.You.Handle&&one.Entrants.Select(m=>m.Handle).OrderBy(h=>h).SequenceEqual(other.Entrants.Select(m=>m.Handle).OrderBy(h=>h));
/// <summary>
/// Returns Hidden without a reason when there is nothing to show or the event is off screen, and
/// Enabled when posting is possible. Only the Unavailable state sets a reason.
/// </summary>
public static DuelButtonState Decide(Ck3TournamentArchery archery,Ck3ActivityViewReading view,bool canPost,out string why)
{why=null;if(archery==null||view==null||!OnScreen(archery.Event,view))return DuelButtonState.Hidden;if(canPost)return DuelButtonState.Enabled;why="The exact archery's native podium-result return is unavailable";return DuelButtonState.Unavailable;}
}
