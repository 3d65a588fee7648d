/*
 * Links a fixed pair of vehicles over one channel, either HTTP or serial, so that the current
 * leader sends fleet commands and the follower sends back status reports. All mutable state is
 * guarded by _sync, except the roles record and the error fields, which are read lock-free. Start
 * must run before any exchange, because EnsureRunning guards nearly every path. Incoming bytes
 * enter through ReceivePayload, which decodes them and hands them to the command, report,
 * leadership or health handlers, then returns the encoded reply. A session comes to a follower as
 * a pending Configure or PrepareLayout message; the caller takes it with TryTakeConfiguration and
 * then ActivateSession applies it. A role change is a handshake: reserve a request, exchange it
 * until the peer accepts, then apply the reply, and the peer's proposal expires after 3 seconds.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;

namespace MultiWheelC.Fleet;
public sealed partial class FleetTransport : IDisposable{
 /// <summary>
 /// Leader and follower are swapped as one immutable record through Volatile, so lock-free readers
 /// never see a mixed pair.
 /// </summary>
 private sealed record Roles(int Leader,int Follower);
 private Roles _roles;
 private readonly int _peerVehicleId;
 private readonly int _timeoutMilliseconds;
 private readonly TimeProvider _clock;
 private readonly IFleetChannel _channel;
 private readonly CancellationTokenSource _shutdown=new();
 private readonly SemaphoreSlim _sendGate=new(1,1);
 private readonly object _sync=new();
 private bool _running,_disposed;
 private string _lastError="";
 private CommunicationFailure? _lastFailure;
 /// <summary>
 /// On a follower, _pendingConfiguration holds a received Configure or PrepareLayout until it is
 /// taken. _activeConfiguration is the accepted session, and _latestCommand is the newest
 /// in-session command.
 /// </summary>
 private FleetCommand?_pendingConfiguration,_activeConfiguration,_latestCommand;
 private FleetReport?_latestReport,_commandReplyReport;
 /// <summary>
 /// _commandReceivedAt and _reportReceivedAt are TimeProvider timestamps used to compute ages. The
 /// two sequences are the highest command and report sequences accepted in the current session.
 /// </summary>
 private long _commandSequence,_reportSequence,_commandReceivedAt;
 private DateTime? _lastCommandReceivedUtc;
 private double? _commandIntervalSeconds;
 private double _maximumCommandIntervalSeconds;
 private long _expiredCommands,_ignoredCommands;
 private long _reportReceivedAt;
 /// <summary>
 /// Send times of recent commands, capped at 256 entries, used to match a report's
 /// LastAppliedCommandSequence back to when that command left.
 /// </summary>
 private readonly Queue<(Guid Session,long Sequence,long SentAt)>_sentCommands=new();
 /// <summary>
 /// The follower only accepts a PrepareLayout whose SessionId equals _layoutRecoveryToken. The
 /// token is replaced after activation, a role change, expiry or invalidation, so each token works
 /// for one layout attempt.
 /// </summary>
 private Guid _roundTripSession,_layoutRecoveryToken=Guid.NewGuid();
 private long _roundTripAppliedSequence;
 private double? _commandRoundTripSeconds;
 private bool _motionStopped,_layoutEstablished;
 private readonly HashSet<Guid>_retiredSessions=new();
 private FleetLeadershipRequest?_localLeadershipRequest;
 private CancellationTokenSource?_leadershipCancellation;
 private LeadershipProposal?_peerLeadership;
 /// <summary>
 /// Request ids of finished peer proposals, so a delayed retry of an ended handshake is refused
 /// instead of starting a new one.
 /// </summary>
 private readonly HashSet<Guid>_retiredLeadershipRequests=new();

 /// <summary>
 /// Vehicle A starts as leader and B as follower. Without an injected channel, an HTTP channel is
 /// built with the local and peer addresses picked according to which of A or B this vehicle is.
 /// </summary>
 public FleetTransport(int localVehicleId,int vehicleAId,int vehicleBId,string vehicleAAddress="http://192.168.100.191:18080/",string vehicleBAddress="http://192.168.100.192:18080/",int timeoutMilliseconds=400,TimeProvider?clock=null,IFleetChannel?channel=null){
  // Example: with ids 1 and 2, a local id of 3 throws, and so does the pair 2 and 2.
  if(!(vehicleAId>0&&vehicleBId>0&&vehicleAId!=vehicleBId)||(localVehicleId!=vehicleAId&&localVehicleId!=vehicleBId))throw new ArgumentException("本车必须属于配置中的车辆A/B，两个车号须为不同的正整数。");
  if(timeoutMilliseconds<=0)throw new ArgumentOutOfRangeException(nameof(timeoutMilliseconds));
  LocalVehicleId=localVehicleId;
  _roles=new(vehicleAId,vehicleBId);
  _peerVehicleId=localVehicleId==vehicleAId?vehicleBId:vehicleAId;
  _timeoutMilliseconds=timeoutMilliseconds;
  _clock=clock??TimeProvider.System;
  _channel=channel??new FleetHttpChannel(localVehicleId==vehicleAId?vehicleAAddress:vehicleBAddress,localVehicleId==vehicleAId?vehicleBAddress:vehicleAAddress,timeoutMilliseconds);
  // A serial channel also shares the trace and delivers replies to periodic commands through
  // ReceivePeriodicReply.
  Trace=new(LocalVehicleId,_peerVehicleId,_channel.Description,_clock);_channel.Faulted+=OnChannelFaulted;
  if(_channel is FleetSerialChannel serialTransport){serialTransport.Trace=Trace;serialTransport.PeriodicReplyReceived+=ReceivePeriodicReply;}
 }
 public int LocalVehicleId{get;}
 public int LeaderVehicleId=>Volatile.Read(ref _roles).Leader;
 public int FollowerVehicleId=>Volatile.Read(ref _roles).Follower;
 public int PeerVehicleId=>_peerVehicleId;
 public bool IsLeader=>LocalVehicleId==LeaderVehicleId;
 public Uri?LocalAddress=>(_channel as FleetHttpChannel)?.LocalAddress;
 public Uri?PeerAddress=>(_channel as FleetHttpChannel)?.PeerAddress;
 public string ChannelDescription=>_channel.Description;
 internal FleetCommunicationTrace Trace{get;}
 internal bool CommandReplyCarriesReport=>_channel is FleetSerialChannel;
 internal FleetSerialChannel.Diagnostics?ReadSerialDiagnostics()=>(_channel as FleetSerialChannel)?.ReadDiagnostics();
 internal CommandDiagnostics ReadCommandDiagnostics()=>ReadCommandDiagnostics(out _);

 internal CommandDiagnostics ReadCommandDiagnostics(out bool isFresh)
 {
  lock(_sync){
   // Age is measured only once a command has arrived in this session; ActivateSession and
   // ChangeRolesLocked reset _lastCommandReceivedUtc to null.
   TimeSpan?age=_lastCommandReceivedUtc is null?null:_clock.GetElapsedTime(_commandReceivedAt);
   // Example: with a 400 ms timeout, a command 0.39 s old is fresh and one 0.40 s old is not.
   isFresh=_running&&_latestCommand is not null&&age is{}current&&current.TotalMilliseconds<_timeoutMilliseconds;
   return new(_lastCommandReceivedUtc is null?null:_commandSequence,_lastCommandReceivedUtc,age?.TotalSeconds,
    _commandIntervalSeconds,_maximumCommandIntervalSeconds,_expiredCommands,_ignoredCommands);
  }
 }
 /// <summary>
 /// Unlike TryGetFreshCommand, this goes through ExpireMotion, which can discard an expired
 /// Velocity or Pause command and count it.
 /// </summary>
 public bool TryGetCommand(out FleetCommand command){lock(_sync){ExpireMotion();command=_running?_latestCommand:null;return command is not null;}}
 /// <summary>Non-mutating read: an expired command is reported as absent
 /// but not consumed.</summary>
 internal bool TryGetFreshCommand(out FleetCommand command){
  lock(_sync){command=_running&&_latestCommand is not null&&!Expired(_commandReceivedAt)?_latestCommand:null;return command is not null;}
 }
 public bool TryGetReport(out FleetReport report)=>TryGetReport(out report,out _);

 internal bool TryGetReport(out FleetReport report,out ReportDiagnostics diagnostics){
  lock(_sync){diagnostics=ReadReportDiagnosticsLocked();report=diagnostics.IsFresh?_latestReport:null;return report is not null;}
 }

 internal ReportDiagnostics ReadReportDiagnostics(){lock(_sync)return ReadReportDiagnosticsLocked();}

 internal ReportDiagnostics ReadReportDiagnostics(out FleetReport?report){
  lock(_sync){report=_latestReport;return ReadReportDiagnosticsLocked();}
 }

 /// <summary>
 /// The caller must hold _sync.
 /// </summary>
 private ReportDiagnostics ReadReportDiagnosticsLocked(){
  TimeSpan?age=_latestReport is null?null:_clock.GetElapsedTime(_reportReceivedAt);
  // Serial links get twice the freshness window; for example, 400 ms becomes 800 ms.
  int timeout=_channel is FleetSerialChannel?_timeoutMilliseconds*2:_timeoutMilliseconds;
  return new(_running,IsLeader,_latestReport?.Sequence,_latestReport?.SessionId,age?.TotalSeconds,_running&&age is{}current&&current.TotalMilliseconds<timeout,
   Volatile.Read(ref _lastFailure),_commandRoundTripSeconds);
 }

 internal sealed record CommunicationFailure(DateTime OccurredAtUtc,string Message);
 internal readonly record struct ReportDiagnostics(bool IsRunning,bool IsLeader,long?Sequence,Guid?SessionId,double?AgeSeconds,
  bool IsFresh,CommunicationFailure?LastFailure,double?CommandRoundTripSeconds);
 internal sealed record CommandDiagnostics(long?Sequence,DateTime?ReceivedAtUtc,double?AgeSeconds,
  double?IntervalSeconds,double MaximumIntervalSeconds,long ExpiredCommands,long IgnoredCommands);
 /// <summary>
 /// A leadership proposal received from the peer. Accepted is set by CompleteLeadershipRequest,
 /// HealthStarted by the peer's later health request, and a non-null Rejection marks it as finished
 /// without success. ReceivedAt drives the 3-second expiry.
 /// </summary>
 private sealed class LeadershipProposal
 {
  internal readonly FleetLeadershipRequest Request;
  internal readonly long ReceivedAt;
  internal bool Accepted;
  internal bool HealthStarted;
  internal string?Rejection;
  public LeadershipProposal(FleetLeadershipRequest request,long receivedAt){Request=request;ReceivedAt=receivedAt;}
 }
 public string LastError=>Volatile.Read(ref _lastError);
 /// <summary>
 /// Reports true only while the transport is started and the channel itself still runs.
 /// </summary>
 public bool IsRunning{get{lock(_sync)return _running&&_channel.IsRunning;}}
 /// <summary>Whether this vehicle has recorded ownership of the physical
 /// fleet layout.  The flag is deliberately separate from
 /// <see cref="IsRunning"/>.</summary>
 internal bool HasEstablishedLayout{get{lock(_sync)return _layoutEstablished;}}
 /// <summary>Marks this vehicle as owner of the current physical layout.</summary>
 internal void MarkLayoutEstablished(){lock(_sync)_layoutEstablished=true;}
 internal void MarkLayoutReleased(){lock(_sync)_layoutEstablished=false;}
 public void Start()
 {
  lock(_sync)
  {
   ObjectDisposedException.ThrowIf(_disposed,this);
   if(_running)return;
   _running=true;
   // _running is rolled back if the channel fails to start, so Start can be retried. Because _sync
   // is held, any receive callback that takes the lock waits until Start returns.
   try{_channel.Start(ReceivePayload);}catch{_running=false;throw;}
  }
 }

 public void ActivateSession(FleetCommand configuration)
 {
  FleetProtocol.Validate(configuration);
  if(configuration.Kind is not (FleetCommandKind.Configure or FleetCommandKind.PrepareLayout))
   throw new ArgumentException("接纳会话需要Configure或PrepareLayout消息。",nameof(configuration));
  lock(_sync)
  {
   // Expiring a stale peer proposal here may also renew the recovery token before the token check
   // below.
   EnsureRunning();CheckVehicleIds(configuration);ExpireLeadershipLocked();
   if(_retiredSessions.Contains(configuration.SessionId))throw new InvalidOperationException("该车队会话已解除或被新会话替代。");
   // Activating the active session again is a no-op, but only while motion is live and the
   // configuration is equal.
   if(_activeConfiguration?.SessionId==configuration.SessionId)
   {
    ExpireMotion();
    if(_motionStopped||_activeConfiguration!=configuration)throw new InvalidOperationException("本会话已停止或配置发生变化，请创建新会话。");
    return;
   }
   // Configure must chain to the active session. Example: with no active session,
   // PreviousSessionId must be Guid.Empty.
   if(configuration.Kind==FleetCommandKind.Configure&&configuration.PreviousSessionId!=(_activeConfiguration?.SessionId??Guid.Empty))
    throw new InvalidOperationException("配置的前序会话不匹配，请重新建立编队。");
   // A follower's PrepareLayout must use the token it last handed out through a health reply.
   if(!IsLeader&&configuration.Kind==FleetCommandKind.PrepareLayout&&configuration.SessionId!=_layoutRecoveryToken)
    throw new InvalidOperationException("重新建队票据已失效，请重新发起建队。");
   if(_activeConfiguration is not null)_retiredSessions.Add(_activeConfiguration.SessionId);
   if(_channel is FleetSerialChannel periodicTransport)periodicTransport.ClearPeriodic();
   _lastCommandReceivedUtc=null;
   _commandIntervalSeconds=null;
   // A new token is issued, so the token just used cannot start a second layout.
   _layoutRecoveryToken=Guid.NewGuid();
   if(configuration.Kind==FleetCommandKind.PrepareLayout)RetirePeerLeadershipLocked();
   _pendingConfiguration=null;
   _activeConfiguration=configuration;Trace.Record("SessionActivated",configuration);
   if(configuration.Kind==FleetCommandKind.Configure)_layoutEstablished=true;
   _latestCommand=null;_latestReport=null;_commandReplyReport=null;
   // Later commands must carry a sequence above the configuration's own, or ReceiveCommand ignores
   // them.
   _commandSequence=configuration.Sequence;_reportSequence=0;
   // A PrepareLayout session starts with motion stopped, so Velocity and Pause are refused until a
   // Configure session replaces it.
   _motionStopped=configuration.Kind==FleetCommandKind.PrepareLayout;
  }
 }

 internal void InvalidateLayoutRecovery(){lock(_sync){_layoutRecoveryToken=Guid.NewGuid();RetirePeerLeadershipLocked();if(_pendingConfiguration?.Kind==FleetCommandKind.PrepareLayout)_pendingConfiguration=null;}}
 /// <summary>Register, without yet applying, a local layout-role
 /// proposal; it may be cancelled before it is confirmed.</summary>
 internal void ReserveLeadershipRequest()
 {
  // Refuses while a peer proposal is open (not rejected) or while a local one exists. The new
  // request names this vehicle as leader, and RequestLeadershipAsync then sends it.
  lock(_sync)
  {
   EnsureRunning();ExpireLeadershipLocked();
   if(_peerLeadership is{Rejection:null})throw new InvalidOperationException("对端正在建立编队，请等待其完成或取消。");
   if(_localLeadershipRequest is not null)throw new InvalidOperationException("本车已有未完成的建队请求。");
   _localLeadershipRequest=new(LocalVehicleId,_peerVehicleId,Guid.NewGuid());
  }
 }
 internal void CancelLeadershipRequest()
 {
  CancellationTokenSource?cancellation;
  // The token is taken under the lock but cancelled outside it. ObjectDisposedException is ignored
  // because RequestLeadershipAsync disposes the source in its finally block.
  lock(_sync){_localLeadershipRequest=null;cancellation=_leadershipCancellation;_leadershipCancellation=null;}
  try{cancellation?.Cancel();}catch(ObjectDisposedException){}
 }
 internal bool TryGetLeadershipRequest(out FleetLeadershipRequest request)
 {
  // Only an open proposal is returned, that is, one not yet accepted or rejected.
  lock(_sync){ExpireLeadershipLocked();request=_peerLeadership is{Accepted:false,Rejection:null}pending?pending.Request:null;return request is not null;}
 }
 /// <summary>
 /// Stays true after acceptance until the new leader's health request arrives, so the handshake
 /// counts as busy until then.
 /// </summary>
 internal bool HasPendingLeadership{get{lock(_sync){ExpireLeadershipLocked();return _peerLeadership is{Rejection:null,HealthStarted:false};}}}
 internal bool CompleteLeadershipRequest(FleetLeadershipRequest request,string?rejection)
 {
  lock(_sync)
  {
   ExpireLeadershipLocked();if(_peerLeadership?.Request!=request)return false;
   // A local request of our own forces rejection, because both vehicles cannot lead.
   if(_localLeadershipRequest is not null)rejection="本车也在发起建队，请取消冲突后重试。";
   // The rejection is kept on the proposal, so the peer's next retry in ReceiveLeadershipRequest
   // fails with this reason.
   _peerLeadership.Rejection=rejection;
   if(rejection is not null)return false;
   ChangeRolesLocked(request.LeaderVehicleId,request.FollowerVehicleId);_peerLeadership.Accepted=true;return true;
  }
 }
 internal void ApplyLocalLeadership(FleetLeadershipReply reply)
 {
  lock(_sync)
  {
   EnsureRunning();FleetLeadershipRequest?request=_localLeadershipRequest;
   // The reply must accept this call's exact request id and name this vehicle as leader and the
   // peer as follower.
   if(request is null||!reply.Accepted||reply.RequestId!=request.RequestId||reply.LeaderVehicleId!=LocalVehicleId||reply.FollowerVehicleId!=_peerVehicleId)
    throw new InvalidOperationException("建队角色请求已取消或不匹配。");
   ChangeRolesLocked(reply.LeaderVehicleId,reply.FollowerVehicleId);_localLeadershipRequest=null;
  }
 }

 /// <summary>Assign the leader/follower roles and discard all session
 /// state that belonged to the previous roles.</summary>
 private void ChangeRolesLocked(int leader,int follower)
 {
  // When the roles are unchanged, session state is kept; otherwise everything belonging to the old
  // roles is discarded below.
  if(_roles.Leader==leader&&_roles.Follower==follower)return;
  if(_channel is FleetSerialChannel periodicTransport)periodicTransport.ClearPeriodic();
  _lastCommandReceivedUtc=null;_commandIntervalSeconds=null;
  // The old session is retired, so its late Configure or commands cannot revive it.
  if(_activeConfiguration is not null)_retiredSessions.Add(_activeConfiguration.SessionId);
  _activeConfiguration=_pendingConfiguration=null;_latestCommand=null;_latestReport=_commandReplyReport=null;
  _commandSequence=_reportSequence=_reportReceivedAt=_commandReceivedAt=0;_sentCommands.Clear();
  _roundTripSession=Guid.Empty;_roundTripAppliedSequence=0;_commandRoundTripSeconds=null;
  _layoutRecoveryToken=Guid.NewGuid();_motionStopped=true;_layoutEstablished=false;
  // The roles are published last, after the state reset, through Volatile so lock-free readers see
  // them.
  Volatile.Write(ref _roles,new(leader,follower));
 }

 private object ReceiveLeadershipRequest(FleetLeadershipRequest request)
 {
  lock(_sync)
  {
   EnsureRunning();ExpireLeadershipLocked();
   // The peer may only propose itself as leader of this fixed pair.
   if(request.LeaderVehicleId!=_peerVehicleId||request.FollowerVehicleId!=LocalVehicleId)
    throw new ArgumentException("建队角色请求不是本通道的固定车辆配对。");
   if(_retiredLeadershipRequests.Contains(request.RequestId))throw new InvalidOperationException("建队角色请求已过期或撤销，请重新发起。");
   if(_localLeadershipRequest is not null)
    throw new InvalidOperationException("双方同时发起建队，请取消冲突后重试。");
   // A repeat of the same request only reports its current state, so the requester's 250 ms
   // polling sees Accepted once it is set. A different request replaces the stored one only if
   // that one has ended.
   if(_peerLeadership?.Request!=request)
   {
    if(_peerLeadership is{Rejection:null})throw new InvalidOperationException("已有其他建队请求尚未完成。");
    RetirePeerLeadershipLocked();_peerLeadership=new(request,_clock.GetTimestamp());
   }
   if(_peerLeadership.Rejection is not null)throw new InvalidOperationException(_peerLeadership.Rejection);
   return new FleetLeadershipReply(request.LeaderVehicleId,request.FollowerVehicleId,request.RequestId,_peerLeadership.Accepted);
  }
 }

 private void ExpireLeadershipLocked()
 {
  // Three seconds matches the requester's own give-up time. An expired proposal also renews the
  // recovery token and drops a pending PrepareLayout.
  if(_peerLeadership is not{}peer||_clock.GetElapsedTime(peer.ReceivedAt).TotalSeconds<3)return;
  RetirePeerLeadershipLocked();_layoutRecoveryToken=Guid.NewGuid();
  if(_pendingConfiguration?.Kind==FleetCommandKind.PrepareLayout)_pendingConfiguration=null;
 }
 /// <summary>Only one pending proposal may be retained per
 /// vehicle; retire its request identifier so a delayed duplicate
 /// cannot reopen the leadership transaction after it ends.</summary>
 private void RetirePeerLeadershipLocked()
 {
  if(_peerLeadership!=null)_retiredLeadershipRequests.Add(_peerLeadership.Request.RequestId);
  _peerLeadership=null;
 }

 /// <summary>
 /// The pending configuration is consumed even when the transport is stopped; in that case it is
 /// discarded and false is returned.
 /// </summary>
 public bool TryTakeConfiguration(out FleetCommand configuration){lock(_sync){configuration=_running?_pendingConfiguration:null;_pendingConfiguration=null;return configuration!=null;}}

 public Task SendCommandAsync(FleetCommand command,CancellationToken cancellationToken=default)
 {
  if(!IsLeader)return Task.FromException(new InvalidOperationException("仅主车可以发送车队命令。"));
  ArgumentNullException.ThrowIfNull(command);
  byte[]payload=FleetProtocol.SerializeCommand(command);
  CheckVehicleIds(command);
  // The send time is recorded before sending, so the round-trip time covers the whole exchange.
  lock(_sync){_sentCommands.Enqueue((command.SessionId,command.Sequence,_clock.GetTimestamp()));while(_sentCommands.Count>256)_sentCommands.Dequeue();}
  // Every command except Velocity and Pause clears the serial channel's periodic state before the
  // exchange.
  return SendAsync(payload,command.SessionId,false,cancellationToken,command.Kind is not(FleetCommandKind.Velocity or FleetCommandKind.Pause));
 }

 internal void PublishPeriodicCommand(FleetCommand command)
 {
  // Periodic publishing is limited to a serial leader. The payload is handed to the channel
  // instead of being exchanged here, and its replies come back through ReceivePeriodicReply.
  if(_channel is not FleetSerialChannel serialChannel||!IsLeader)throw new InvalidOperationException("仅串口主车可以发布周期命令。");
  if(command.Kind is not(FleetCommandKind.Velocity or FleetCommandKind.Pause))throw new ArgumentException("可靠控制命令必须等待回执。",nameof(command));
  var payload=FleetProtocol.SerializeCommand(command);
  CheckVehicleIds(command);
  lock(_sync)
  {
   EnsureRunning();RequireSession(command.SessionId);
   _sentCommands.Enqueue((command.SessionId,command.Sequence,_clock.GetTimestamp()));
   while(_sentCommands.Count>256)_sentCommands.Dequeue();
   Trace.Record("CommandSubmitted",command);serialChannel.PublishLatest(payload);
  }
 }

 /// <summary>
 /// This runs as a channel callback, so failures are recorded rather than thrown; a report reply is
 /// accepted like any other report.
 /// </summary>
 private void ReceivePeriodicReply(byte[]payload)
 {
  try
  {
   var decoded=FleetBinaryCodec.Decode(payload);
   if(decoded is FleetReport report)ReceiveReport(report);
   else if(decoded is FleetRejection rejection)throw new InvalidOperationException(rejection.Reason);
   else if(decoded is not FleetAcknowledgement)throw new InvalidDataException("周期消息回执类型无效。");
   Volatile.Write(ref _lastError,"");
  }
  catch(Exception error){RecordError(error.Message,_channel.Description);}
 }

 public Task SendReportAsync(FleetReport report,CancellationToken cancellationToken=default)
 {
  if(IsLeader)return Task.FromException(new InvalidOperationException("仅从车回传车队状态。"));
  ArgumentNullException.ThrowIfNull(report);
  byte[]payload=FleetProtocol.SerializeReport(report);
  if(report.VehicleId!=LocalVehicleId)throw new ArgumentException("不能回传其他车辆的状态。");
  // Passing true lets a report with SessionId Guid.Empty through before any session is active.
  return SendAsync(payload,report.SessionId,true,cancellationToken);
 }

 internal void PublishCommandReply(FleetReport report)
 {
  // Only serial links carry reports in command replies. The cached report is returned to the
  // leader with the next command received.
  if(!CommandReplyCarriesReport)return;
  ArgumentNullException.ThrowIfNull(report);
  FleetProtocol.Validate(report);
  if(report.VehicleId!=LocalVehicleId)throw new ArgumentException("不能回传其他车辆的状态。");
  lock(_sync){_commandReplyReport=report;}
  Trace.Record("ReportCached",report);
 }

 private async Task SendAsync(byte[]payload,Guid sessionId,bool report,CancellationToken cancellationToken,bool clearPeriodic=false)
 {
  // A zero wait means a second concurrent send fails at once instead of queueing stale commands
  // behind the first.
  if(!await _sendGate.WaitAsync(0,cancellationToken).ConfigureAwait(false))
   throw new InvalidOperationException("上一条车队发送尚未完成，拒绝累积旧命令。");
  try
  {
   lock(_sync)
   {
    EnsureRunning();RequireSession(sessionId,report);
    if(clearPeriodic&&_channel is FleetSerialChannel periodicTransport)periodicTransport.ClearPeriodic();
   }
   // The linked token lets Dispose cancel an exchange that is still in flight.
   using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,_shutdown.Token);
   var reply=await ExchangeAsync(payload,cancellation.Token).ConfigureAwait(false);
   if(reply is FleetReport commandReport)
   {
    if(_channel is not FleetSerialChannel)throw new InvalidDataException("对端没有返回车队收件确认。");
    ReceiveReport(commandReport);
   }
   else if(reply is not FleetAcknowledgement)throw new InvalidDataException("对端没有返回车队收件确认。");
   Volatile.Write(ref _lastError,"");
  }
  catch(Exception error)
  {
   RecordError(error.Message,_channel.Description);
   // On a running serial channel, a timeout is recorded but not thrown, so the caller's sending
   // loop carries on; every other failure is rethrown.
   if(error is TimeoutException&&_channel is FleetSerialChannel&&_channel.IsRunning)return;
   throw;
  }
  finally{_sendGate.Release();}
 }

 private async Task<object>ExchangeAsync(byte[]payload,CancellationToken cancellationToken)
 {
  long started=_clock.GetTimestamp();Trace.RecordPayload("ExchangeStarted",payload);
  try
  {
   var bytes=await _channel.ExchangeAsync(payload,cancellationToken).ConfigureAwait(false);
   var reply=FleetBinaryCodec.Decode(bytes);Trace.Record("ExchangeReply",reply);
   // A rejection from the peer becomes an exception carrying the peer's reason.
   if(reply is FleetRejection rejection)throw new InvalidOperationException(rejection.Reason);
   Trace.RecordPayload("ExchangeCompleted",payload,durationMs:_clock.GetElapsedTime(started).TotalMilliseconds);
   return reply;
  }catch(Exception error){Trace.RecordPayload("ExchangeFailed",payload,durationMs:_clock.GetElapsedTime(started).TotalMilliseconds,detail:$"{error.GetType().Name}: {error.Message}");throw;}
 }
 /// <summary>
 /// This is the receive callback passed to the channel, and its return value is the reply sent
 /// back. Only argument, invalid-operation and invalid-data errors become a rejection reply; any
 /// other exception propagates to the channel.
 /// </summary>
 private byte[]ReceivePayload(byte[]bytes)
 {
  Trace.RecordPayload("PayloadReceived",bytes);
  try
  {
   var decoded=FleetBinaryCodec.Decode(bytes);
   if(decoded is FleetCommand command)
   {
    ReceiveCommand(command);
    return CommandReplyBytes();
   }
   else if(decoded is FleetReport report)ReceiveReport(report);
   else if(decoded is FleetLeadershipRequest leadership)return FleetBinaryCodec.Encode(ReceiveLeadershipRequest(leadership));
   else if(decoded is FleetHealthRequest health)
   {
    // A health request from the leader of an accepted proposal marks it as health-started. The
    // reply carries the current recovery token, which the leader then uses as the PrepareLayout
    // SessionId.
    lock(_sync)
    {EnsureRunning();ExpireLeadershipLocked();if(health.TargetVehicleId!=LocalVehicleId||health.SenderVehicleId!=_peerVehicleId)throw new ArgumentException("建队查询的车号与本通道配置不匹配。");if(_peerLeadership is{Accepted:true}p&&p.Request.LeaderVehicleId==health.SenderVehicleId)p.HealthStarted=true;return FleetBinaryCodec.Encode(new FleetHealthReply(LocalVehicleId,_layoutRecoveryToken));}
   }
   else throw new InvalidDataException("收到的消息不能作为车队请求。");
   return FleetBinaryCodec.Encode(new FleetAcknowledgement());
  }catch(Exception error)when(error is ArgumentException or InvalidOperationException or InvalidDataException)
  {
   Trace.RecordPayload("PayloadRejected",bytes,detail:error.Message);
   RecordError(error.Message,_channel.Description);
   // Example: a 1030-character message is cut to 1024 characters, and to 1023 if the last kept
   // character is a high surrogate with its pair cut off.
   string reason=error.Message.Length>1024?error.Message[..1024]:error.Message;
   if(reason.Length>0&&char.IsHighSurrogate(reason[^1]))reason=reason[..^1];
   return FleetBinaryCodec.Encode(new FleetRejection(reason));
  }
 }
 private byte[]CommandReplyBytes()
 {
  // HTTP links always answer a command with a plain acknowledgement.
  if(_channel is not FleetSerialChannel)return FleetBinaryCodec.Encode(new FleetAcknowledgement());
  FleetReport?report;
  lock(_sync){report=_commandReplyReport;}
  return report is null?FleetBinaryCodec.Encode(new FleetAcknowledgement()):FleetBinaryCodec.Encode(report);
 }

 private void OnChannelFaulted(Exception error)
 {
  // A fault stops the transport and drops the local leadership request, so RequestLeadershipAsync
  // fails on its next EnsureRunning check.
  lock(_sync){_running=false;_pendingConfiguration=null;_latestCommand=null;_latestReport=null;_motionStopped=true;_localLeadershipRequest=null;RetirePeerLeadershipLocked();}
  RecordError(error.Message,_channel.Description);
 }

 private void ReceiveCommand(FleetCommand command)
 {
  lock(_sync)
  {
   EnsureRunning();
   // Only the follower takes commands; the leader endpoint rejects them.
   if(IsLeader)throw new ArgumentException("主车端点不接收远程控制命令。");
   CheckVehicleIds(command);
   ExpireLeadershipLocked();
   // PrepareLayout and Configure are only held as pending here; they are
   // not activated as a session.
   if(command.Kind==FleetCommandKind.PrepareLayout)
   {
    // A repeat of the active PrepareLayout is accepted silently.
    if(_activeConfiguration?.SessionId==command.SessionId&&_activeConfiguration.Kind==FleetCommandKind.PrepareLayout)return;
    if(command.SessionId!=_layoutRecoveryToken)throw new InvalidOperationException("重新建队票据已失效。");
    _pendingConfiguration=command;Trace.Record("ConfigurationPending",command);return;
   }
   if(command.Kind==FleetCommandKind.Configure)
   {
    if(_retiredSessions.Contains(command.SessionId))throw new InvalidOperationException("拒绝已退役车队会话的配置。");
    // A resend of the active Configure is allowed; a new one must chain to the active session, or
    // to Guid.Empty when there is none.
    if(_activeConfiguration?.SessionId!=command.SessionId&&command.PreviousSessionId!=(_activeConfiguration?.SessionId??Guid.Empty))
     throw new InvalidOperationException("配置的前序会话不匹配。");
    _pendingConfiguration=command;Trace.Record("ConfigurationPending",command);return;
   }
   // Everything from here on is an in-session command and must belong to the active session.
   RequireSession(command.SessionId);
   ExpireMotion();
   // Example: after sequence 10 is accepted, sequence 10 or 9 is counted as ignored and dropped
   // without an error.
   if(command.Sequence<=_commandSequence){_ignoredCommands++;Trace.Record("CommandIgnored",command,detail:"DuplicateOrOutOfOrder");return;}
   // Once motion is stopped, Velocity and Pause are refused, while Stop, Release and other kinds
   // still pass.
   if(_motionStopped&&command.Kind is FleetCommandKind.Velocity or FleetCommandKind.Pause)
    throw new InvalidOperationException("会话已停止或速度已过期，需要重新建队/启动新会话。");
   _commandSequence=command.Sequence;
   if(command.LayoutEstablished)_layoutEstablished=true;
   _latestCommand=command;
   if(_lastCommandReceivedUtc is not null)
   {
    // Example: a command 0.1 s after the previous one records an interval of 0.1, and the maximum
    // keeps the largest such gap.
    _commandIntervalSeconds=_clock.GetElapsedTime(_commandReceivedAt).TotalSeconds;
    _maximumCommandIntervalSeconds=Math.Max(_maximumCommandIntervalSeconds,_commandIntervalSeconds.Value);
   }
   _commandReceivedAt=_clock.GetTimestamp();_lastCommandReceivedUtc=_clock.GetUtcNow().UtcDateTime;
   Trace.Record("CommandAccepted",command);
   // Stop and Release both stop motion; Release also retires the session for good.
   if(command.Kind is FleetCommandKind.Stop or FleetCommandKind.Release)_motionStopped=true;
   if(command.Kind==FleetCommandKind.Release)
   {
    _retiredSessions.Add(command.SessionId);
    if(_pendingConfiguration?.SessionId==command.SessionId)_pendingConfiguration=null;
   }
  }
 }

 private void ReceiveReport(FleetReport report)
 {
  // Only the leader accepts reports, and only from the current follower.
  if(!IsLeader||report.VehicleId!=FollowerVehicleId)throw new ArgumentException("仅主车接收指定从车的状态报告。");
  lock(_sync)
  {
   EnsureRunning();RequireSession(report.SessionId,true);
   if(report.Sequence<_reportSequence){Trace.Record("ReportIgnored",report,detail:"OutOfOrder");return;}
   // On serial, a repeated report refreshes its age, because periodic replies can carry the same
   // report again; on HTTP a repeat is only traced.
   if(report.Sequence==_reportSequence)
   {
    if(_channel is FleetSerialChannel)_reportReceivedAt=_clock.GetTimestamp();
    Trace.Record("ReportRepeated",report);return;
   }
   _reportSequence=report.Sequence;_latestReport=report;_reportReceivedAt=_clock.GetTimestamp();
   MeasureCommandRoundTrip(report);
   Trace.Record("ReportAccepted",report);
  }
 }
 /// <summary>
 /// Example: command 7 is sent at T and the first report applying 7 arrives at T+0.12, giving a
 /// round trip of 0.12 s. Later reports for the same or lower applied sequence are skipped, and a
 /// command already dropped from the 256-entry queue leaves the value unchanged.
 /// </summary>
 private void MeasureCommandRoundTrip(FleetReport report)
 {
  if(report.SessionId!=_roundTripSession)
  {
   _roundTripSession=report.SessionId;_roundTripAppliedSequence=0;
  }
  long applied=report.LastAppliedCommandSequence;
  if(applied<=_roundTripAppliedSequence)return;
  _roundTripAppliedSequence=applied;
  foreach(var item in _sentCommands)
   if(item.Session==report.SessionId&&item.Sequence==applied)
   {
    _commandRoundTripSeconds=_clock.GetElapsedTime(item.SentAt,_reportReceivedAt).TotalSeconds;return;
   }
 }

 /// <summary>
 /// Only Velocity and Pause commands expire. On HTTP expiry stops motion, so a new session is
 /// needed, while on serial later motion commands are still accepted.
 /// </summary>
 private void ExpireMotion(){if(_latestCommand is{Kind:FleetCommandKind.Velocity or FleetCommandKind.Pause}&&Expired(_commandReceivedAt)){Trace.Record("CommandExpired",_latestCommand,durationMs:_clock.GetElapsedTime(_commandReceivedAt).TotalMilliseconds);_latestCommand=null;_expiredCommands++;if(_channel is not FleetSerialChannel)_motionStopped=true;}}
 /// <summary>
 /// Expired at or beyond the timeout; example: 400 ms or more after receipt with the default
 /// timeout.
 /// </summary>
 private bool Expired(long receivedAt)=>_clock.GetElapsedTime(receivedAt).TotalMilliseconds>=_timeoutMilliseconds;
 /// <summary>
 /// Allows the one pre-session case of a report with Guid.Empty when no session is active; anything
 /// else must match the active session id.
 /// </summary>
 private void RequireSession(Guid sessionId,bool allowUnconfiguredReport=false)
 {if(allowUnconfiguredReport&&_activeConfiguration is null&&sessionId==Guid.Empty)return;if(_activeConfiguration?.SessionId!=sessionId)throw new InvalidOperationException("消息不属于本车已接纳的车队会话。");}
 /// <summary>
 /// Checked against the current roles, so messages built before a role change fail.
 /// </summary>
 private void CheckVehicleIds(FleetCommand command){var roles=Volatile.Read(ref _roles);if(command.LeaderVehicleId!=roles.Leader||command.FollowerVehicleId!=roles.Follower)throw new ArgumentException("消息中的主从车号与本机配置不符。");}
 private void EnsureRunning(){ObjectDisposedException.ThrowIf(_disposed,this);if(!_running||!_channel.IsRunning)throw new InvalidOperationException("车队通信尚未启动或通道已停止。");}
 /// <summary>
 /// State is cleared under the lock first, then in-flight exchanges are cancelled, the channel is
 /// disposed and the event handlers are removed.
 /// </summary>
 public void Dispose(){lock(_sync){if(_disposed)return;_disposed=true;_running=false;_pendingConfiguration=null;_latestCommand=null;_latestReport=null;}_shutdown.Cancel();_channel.Dispose();_channel.Faulted-=OnChannelFaulted;if(_channel is FleetSerialChannel serialTransport)serialTransport.PeriodicReplyReceived-=ReceivePeriodicReply;}

 private void RecordError(string message,string context)
 {
  Trace.Record("CommunicationError",detail:$"{context}: {message}");
  Volatile.Write(ref _lastError,message);
  // Freshness diagnostics report the timestamped failure, while LastError keeps only the text
  // until a later success clears it.
  Volatile.Write(ref _lastFailure,new(_clock.GetUtcNow().UtcDateTime,$"{context}："+message));
 }

 /// <summary>
 /// The leader fetches the follower's current recovery token. On the follower, the health request
 /// also marks an accepted leadership proposal as health-started.
 /// </summary>
 internal async Task<Guid>RequestLayoutRecoveryTokenAsync()
 {
  if(!IsLeader)throw new InvalidOperationException("仅主车可发起重新建队。");
  try
  {
   lock(_sync)EnsureRunning();
   var response=await ExchangeAsync(FleetBinaryCodec.Encode(new FleetHealthRequest(LocalVehicleId,FollowerVehicleId)),_shutdown.Token).ConfigureAwait(false);
   if(response is not FleetHealthReply health||health.VehicleId!=FollowerVehicleId)throw new InvalidDataException("建队查询回复类型或车号不匹配。");
   Volatile.Write(ref _lastError,"");return health.LayoutRecoveryToken;
  }catch(Exception error){RecordError(error.Message,_channel.Description);throw;}
 }
}
