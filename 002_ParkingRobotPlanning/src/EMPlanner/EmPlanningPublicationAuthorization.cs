/*
 * Publication gate for a planning result. TryPublish receives both caller cancellation tokens and
 * a publish action, and reports whether the result was published, cancelled by a caller, or
 * blocked by an expired deadline.
 */
namespace ParkingRobot.Planning.EMPlanner;

internal enum EmPlanningPublicationDecision
{
    Published,
    CallerCancelled,
    DeadlineExpired
}

internal interface IEmPlanningPublicationAuthorization
{
    TimeSpan Remaining { get; }

    bool IsExpired { get; }

    EmPlanningPublicationDecision TryPublish(
        CancellationToken requestCallerCancellationToken,
        CancellationToken coordinatorCallerCancellationToken,
        Action publish);
}
