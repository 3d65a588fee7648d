/*
 * Supplies one CSV header line and a matching row of cells for fleet communication diagnostics,
 * drawn from serial-channel counters, command timing, trace identity and runtime status.
 */
namespace MultiWheelC.Fleet;

internal static class FleetCommunicationDiagnostics
{
 /// <summary>
 /// Thirty-six columns whose order must match the cells built by CsvCells; adding a column means
 /// adding a cell at the same position.
 /// </summary>
 internal const string CsvHeader="FleetSerialSentFrames,FleetSerialReceivedFrames,FleetSerialSentBytes,FleetSerialReceivedBytes,"+
  "FleetSerialReplacedFrames,FleetSerialReplyTimeouts,FleetSerialLateReplies,FleetSerialDroppedReplies,FleetSerialRejectedFrames,"+
  "FleetSerialIoFailures,FleetSerialPendingReplies,FleetSerialQueuedWrites,FleetSerialQueueMs,FleetSerialWriteMs,FleetSerialReplyMs,"+
  "FleetSerialLastSentUtc,FleetSerialLastReceivedUtc,FleetSerialMaxQueueMs,FleetSerialMaxWriteMs,FleetSerialMaxReplyMs,"+
  "FleetReceivedCommandSequence,FleetCommandReceivedUtc,FleetCommandAgeSeconds,FleetCommandIntervalSeconds,"+
  "FleetMaxCommandIntervalSeconds,FleetExpiredCommands,FleetIgnoredCommands,FleetCommunicationRunId,FleetCommunicationChannel,"+
  "FleetPeerVehicleId,FleetDisplayStatus,FleetCommunicationStatus,FleetLocalStationary,FleetStopWaitReason,FleetReleaseWaitReason,"+
  "FleetCommunicationHold";
 /// <summary>
 /// Each source is optional; an absent source gives null for all of its cells while the row keeps
 /// all 36 positions. Timestamps use the round-trip "O" format.
 /// </summary>
 internal static object?[] CsvCells(FleetSerialChannel.Diagnostics? serial,FleetTransport.CommandDiagnostics? command,
  FleetCommunicationTrace? trace=null,FleetRuntime.StatusSnapshot? status=null)=>new object?[]
 {
  serial?.SentFrames,serial?.ReceivedFrames,serial?.SentBytes,serial?.ReceivedBytes,
  serial?.ReplacedFrames,serial?.ReplyTimeouts,serial?.LateReplies,serial?.DroppedReplies,
  serial?.RejectedFrames,serial?.IoFailures,serial?.PendingReplies,serial?.QueuedWrites,
  serial?.QueueMilliseconds,serial?.WriteMilliseconds,serial?.ReplyMilliseconds,
  serial?.LastSentUtc?.ToString("O"),serial?.LastReceivedUtc?.ToString("O"),
  serial?.MaximumQueueMilliseconds,serial?.MaximumWriteMilliseconds,serial?.MaximumReplyMilliseconds,
  command?.Sequence,command?.ReceivedAtUtc?.ToString("O"),command?.AgeSeconds,
  command?.IntervalSeconds,command?.MaximumIntervalSeconds,command?.ExpiredCommands,command?.IgnoredCommands,
  trace?.RunId,trace?.Channel,trace?.PeerId,
  status?.DisplayText,status?.Communication,status?.LocalStationary,
  status?.StopWaitReason,status?.ReleaseWaitReason,status?.CommunicationHold
 };
}
