/*
 * Keeps a validity window for the last published tire-camera observation and appends an event for
 * each publish, expiry and outage. Every entry point runs CheckExpiry first, so an overdue result
 * is retired before new input is judged. The deadline uses the caller's millisecond clock, and
 * ValidUntilUtc carries the same window in UTC.
 */
namespace MultiWheelC; internal sealed class TireCameraObservationValidity { internal readonly System.Collections.Generic.List<object> Events=new(); double _deadlineMs;
long _counter,_sourceTime; string _lastUnavailable; internal bool IsValid{get;private set;} internal DateTime? ValidUntilUtc{get;private set;}
/// <summary>
/// This fires at most once per publish because IsValid turns false. ValidUntilUtc is kept so the
/// event can report when validity ended.
/// </summary>
internal void CheckExpiry(double nowMs,DateTime nowUtc){ if(!IsValid||nowMs<_deadlineMs) return;IsValid=false;Events.Add(new{type="expired",frameCounter=_counter,frameTimeMs=_sourceTime,effectiveAtUtc=ValidUntilUtc?.ToString("O"),recordedAtUtc=nowUtc.ToString("O")}); }
/// <summary>
/// Consecutive calls with the same reason are logged once. A publish clears the remembered reason.
/// </summary>
internal void Unavailable(string reason,double nowMs,DateTime nowUtc,bool invalidate=true,long? observationCounter=null){ CheckExpiry(nowMs,nowUtc);if(reason==_lastUnavailable) return;
Events.Add(new{type=invalidate?"unavailable":"input_status",reason,invalidatedResult=invalidate&&IsValid,lastPublishedFrameCounter=_counter,observationFrameCounter=observationCounter,recordedAtUtc=nowUtc.ToString("O")});
if(invalidate){IsValid=false;ValidUntilUtc=null;}_lastUnavailable=reason; }
internal void Record(long counter,long sourceTime,bool detected,string reason,double observedMs,DateTime observedUtc,double nowMs,DateTime nowUtc,int maxAgeMs){ CheckExpiry(nowMs,nowUtc);if(!detected){Unavailable(reason,nowMs,nowUtc,true,counter);return;}
// An age equal to the limit already counts as stale, and a limit below 1 ms is raised to 1. For
// example, with observed 1000 and max 300, the observation is rejected at now 1300.
if(nowMs-observedMs>=Math.Max(1,maxAgeMs)){Unavailable("expired_before_publish",nowMs,nowUtc,true,counter);return;}
bool first=!IsValid;_counter=counter;_sourceTime=sourceTime;_deadlineMs=observedMs+Math.Max(1,maxAgeMs);ValidUntilUtc=observedUtc.AddMilliseconds(Math.Max(1,maxAgeMs));IsValid=true;_lastUnavailable=null;
Events.Add(new{type="published",frameCounter=counter,frameTimeMs=sourceTime,recovered=first,firstObservedAtUtc=observedUtc.ToString("O"),validUntilUtc=ValidUntilUtc?.ToString("O"),recordedAtUtc=nowUtc.ToString("O")}); }
}
