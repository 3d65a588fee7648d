/*
 * Record with value equality holding two timestamps, StartUtc and OutputUtc.
 */
using ClumsyCore.ActionDataSystem;

namespace MultiWheelC;
internal sealed record AvoidDecisionStamp(DateTime StartUtc, DateTime OutputUtc);
