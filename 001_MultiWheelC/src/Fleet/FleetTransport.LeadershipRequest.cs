namespace MultiWheelC.Fleet;

public sealed partial class FleetTransport
{
 internal async Task<FleetLeadershipReply>RequestLeadershipAsync()
 {
  FleetLeadershipRequest request;long started;CancellationTokenSource cancellation;FleetLeadershipReply?accepted=null;
  lock(_sync){EnsureRunning();request=_localLeadershipRequest??throw new InvalidOperationException("本车尚未发起建队请求。");
   // This timestamp starts the 3-second budget for the whole request.
   started=_clock.GetTimestamp();cancellation=_leadershipCancellation=new();}
  try
  {
   while(true)
   {
    // Every attempt, including the first, waits 250 ms, so roughly a dozen attempts fit in the
    // budget.
    await Task.Delay(250,cancellation.Token).ConfigureAwait(false);
    EnsureRequestCurrent();
    try{var reply=await ExchangeAsync(FleetBinaryCodec.Encode(request),cancellation.Token).ConfigureAwait(false);
     // A reply the peer has not accepted yet (its loop decides on the next cycle) is asked again.
     if(reply is FleetLeadershipReply leadership){if(leadership.Accepted)return accepted=leadership;continue;}throw new IOException("建队请求回复类型或车号不匹配。");}
    catch(Exception error)
    {
     lock(_sync)
     {
      EnsureRunning();
      if(_localLeadershipRequest!=request)throw new OperationCanceledException("本次建队请求已取消。");
      if(cancellation.IsCancellationRequested)throw new OperationCanceledException("本次建队请求已取消。");
      // Cancellation by shutdown is rethrown as is; other errors are retried until 3 seconds pass.
      if(error is OperationCanceledException&&_shutdown.IsCancellationRequested)throw;
      if(_clock.GetElapsedTime(started).TotalSeconds>=3)throw new TimeoutException("等待对端确认建队角色超过3秒；本次建队未完成，请检查通信后重新建队。");
      _lastError=error.Message;
     }
    }
   }
  }
  finally
  {
   cancellation.Dispose();
   // Clear only this call's own request and token, so a newer request is left intact. A replied
   // request stays until ApplyLocalLeadership has matched the reply against it.
   lock(_sync){if(_localLeadershipRequest==request&&accepted is null)_localLeadershipRequest=null;if(ReferenceEquals(_leadershipCancellation,cancellation))_leadershipCancellation=null;}
  }

  void EnsureRequestCurrent(){
   lock(_sync){EnsureRunning();if(_localLeadershipRequest!=request)throw new OperationCanceledException("本次建队请求已取消。");
    if(cancellation.IsCancellationRequested||_clock.GetElapsedTime(started).TotalSeconds>=3)throw new TimeoutException("等待对端确认建队角色超过3秒；本次建队未完成，请检查通信后重新建队。");}
  }
 }
}
