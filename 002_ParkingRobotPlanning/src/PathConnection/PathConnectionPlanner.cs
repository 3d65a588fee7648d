/*
 * Plans a path from a stationary vehicle to the first point of a trusted task path and gets one
 * speed plan for that path from EmPlanningService. Plan checks the inputs, then sets the shared
 * locals (actual state, start p, target a, chord heading, distance, curvature limit maxK) that its
 * local functions read and overwrite. For a forward, continuous-compatible task it tries a
 * continuous connection under a 500 ms budget. It tries a straight line, then candidate start
 * headings, then a coarse forward search, and joins the chosen prefix to the prepared task path
 * (suffix). It falls back to a stop-backed straight approach when the detour is too long or the
 * continuous plan fails with a status that CanStopAtConnection accepts. BuildReference shifts the
 * task stations by the prefix length to build the combined reference path, and exceptions are
 * mapped to planning statuses at the end of Plan.
 */
using System.Linq;
using ParkingRobot.Planning.CoarsePath;
using ParkingRobot.Planning.CoarsePath.Facade;
using ParkingRobot.Planning.CoarsePath.Vehicle;
using ParkingRobot.Planning.EMPlanner;
using ParkingRobot.Planning.Mapping;
using ParkingRobot.Planning.Preparation;

namespace ParkingRobot.Planning.PathConnection;

/// <summary>
/// Plans a connection from a stationary vehicle to the start of a trusted path.
/// A continuous connection is attempted before falling back to a stop at the
/// connection point; the connection and the task path are then planned together.
/// </summary>
public sealed class PathConnectionPlanner
{
    /// <summary>
    /// A single planning service serves both geometry preparation and final planning for every
    /// request this planner handles.
    /// </summary>
    private readonly EmPlanningService em;
    public PathConnectionPlanner(IQpSolver solver,IEmPlannerDebugSink? debugSink=null) { em=new EmPlanningService(solver,debugSink); }

    public PathConnectionResult Plan(PathConnectionRequest request,CancellationToken cancellationToken=default)
    {
        // These locals are captured by the local functions below; Plan assigns actual, a, p,
        // chord, distance and maxK before any of those functions runs.
        string strategy="";
        string continuousFailure="";
        var task=request?.TaskRequest;
        LateralPath? suffix=null,prefix=null;
        double maxK=0.0;
        double distance=0;
        VehicleMotionState actual=null!;
        Pose2D a=null!,p=null!;
        double chord=0;

        // Every early failure reports StopAtConnection mode with zero stations and yaw, but keeps
        // the strategy and continuous-failure text reached so far.
        PathConnectionResult Fail(EmPlanningStatus status,string reason)=>new(PathConnectionMode.StopAtConnection,new EmPlanningResult(status,null,reason),0,0,0,strategy,continuousFailure);
        // Check throws OperationCanceledException for either token and TimeoutException for the
        // cycle deadline; Plan's handlers turn these into Cancelled or CycleDeadlineExpired.
        void Check()
        {
            cancellationToken.ThrowIfCancellationRequested();
            request?.TaskRequest?.CallerCancellationToken.ThrowIfCancellationRequested();
            if(task!=null && (task.IsCycleDeadlineExpired() || task.CycleDeadlineToken.IsCancellationRequested))
                throw new TimeoutException("The shared connection planning deadline expired.");
        }

        // Returns null with a stopReason only when the detour policy rejects the prefix; otherwise
        // it returns a planning result, which may be a failure. As side effects it sets suffix,
        // prefix, a and strategy.
        EmPlanningResult? ContinuousAttempt(out string? stopReason)
        {
            stopReason=null;
            using var attempt=new PlanningDeadline(ContinuousAttemptBudget,cancellationToken);
            void CheckAttempt()
            {
                Check();
                if(attempt.IsExpired)
                    throw new TimeoutException("The shared 500 ms continuous-attempt budget expired.");
            }
            // Work inside the scoped request stops at whichever comes first, the task's cycle
            // deadline or the attempt deadline.
            using var attemptTokens=CancellationTokenSource.CreateLinkedTokenSource(task!.CycleDeadlineToken,attempt.DeadlineToken);
            TimeSpan? finite=FiniteBudget(task);
            // The budget is the smaller of the remaining cycle budget and the attempt's remaining
            // time, e.g. 300 ms of cycle left against 480 ms of attempt gives 300 ms; an unbounded
            // cycle budget leaves only the attempt limit.
            TimeSpan budget=finite.HasValue && finite.Value<attempt.Remaining?finite.Value:attempt.Remaining;
            var scoped=EmPlanningRequest.ForTrustedPath(task.TrustedPath,task.Vehicle,task.VehicleState,task.Configuration,
                task.PreviousTrajectory,task.RequestedAtUtc,task.EffectiveAtUtc,task.OutputTrajectoryId,task.ReferencePathId,
                task.PreviousTrajectoryId,task.PlanningScope,budget,task.CallerCancellationToken,attemptTokens.Token);
            try
            {
                CheckAttempt();
                var geometry=em.PrepareGeometry(scoped,cancellationToken,out EmPlanningResult? geometryFailure);
                // A geometry failure is returned as the attempt's result, so Plan decides from its
                // status whether to fall back to a stop.
                if(geometry==null)return geometryFailure;
                suffix=geometry.Path;
                var first=suffix.Points[0];
                // The target becomes the prepared path's first point with its vehicle yaw,
                // replacing the raw reference point set in Plan.
                a=new Pose2D(first.X,first.Y,first.VehicleYaw);
                // A line is tried only when the prepared start is already aligned with the chord
                // and straight (both within 1e-9); then both ends have zero curvature.
                if(Math.Abs(Normalize(a.Heading-chord))<1e-9 && Math.Abs(first.GeometricCurvature)<1e-9)
                    prefix=ConnectionGeometry.TryConnect(new Pose2D(p.X,p.Y,chord),0,a,0,maxK,CheckAttempt);
                if(prefix!=null)strategy="line";
                // Candidate start headings in order are the chord, the target heading and the
                // optional preferred heading; a heading equal to one already tried within 1e-9
                // after normalization is skipped.
                var headings=new List<double>{chord,a.Heading};
                if(request!.PreferredStartTravelHeadingRadians.HasValue)
                    headings.Add(request.PreferredStartTravelHeadingRadians.Value);
                var tried=new List<double>();
                foreach(double heading in headings)
                {
                    if(prefix!=null)break;
                    if(tried.Any(h=>Math.Abs(Normalize(h-heading))<1e-9))continue;
                    tried.Add(heading);
                    // The start curvature is 0 and the end curvature matches the prepared path's
                    // first point, so the joint keeps the path's curvature.
                    prefix=ConnectionGeometry.TryConnect(new Pose2D(p.X,p.Y,heading),0,a,first.GeometricCurvature,maxK,CheckAttempt);
                    if(prefix!=null)strategy="quintic";
                }
                if(prefix==null)
                {
                    prefix=TryCoarseConnection(scoped,p,a,first.GeometricCurvature,maxK,cancellationToken,CheckAttempt,out EmPlanningResult? coarseFailure);
                    if(prefix==null)return coarseFailure;
                    strategy="coarse";
                }
                double length=prefix.Points.Last().PathS;
                // For example, at a distance of 5 m a prefix of up to 7.5 m is accepted. Distance
                // is above 1e-9 here, so the ratio in the message is finite.
                if(!AllowsContinuousDetour(distance,length))
                {
                    stopReason=FormattableString.Invariant(
                        $"Detour policy: {strategy} PA length={length:F6}m, distance={distance:F6}m, ratio={length/distance:F6} exceeds the distance-tier limit.");
                    return null;
                }
                // Planning uses the scoped request, so its cycle token and finite budget include
                // the attempt deadline.
                var planned=PlanSuffix(scoped,CheckAttempt);
                CheckAttempt();
                return planned;
            }
            catch(TimeoutException error)
            {
                // A timeout inside the attempt becomes SolverTimedOut, which CanStopAtConnection
                // accepts, so Plan can still fall back to a stop.
                return new EmPlanningResult(EmPlanningStatus.SolverTimedOut,null,error.Message);
            }
            catch(OperationCanceledException) when(attempt.IsExpired)
            {
                // Only cancellation caused by the attempt's own expiry is caught; Check runs first
                // so a caller cancellation or cycle expiry still reaches Plan's handlers.
                Check();
                return new EmPlanningResult(EmPlanningStatus.SolverTimedOut,null,
                    "The shared 500 ms continuous-attempt budget expired.");
            }
        }

        // The stop-backed prefix runs from p along the chord heading to a's position with chord
        // heading and zero curvature at both ends; a may already be the prepared path start if a
        // continuous attempt ran.
        LateralPath? StopBacked()
        {
            Check();
            strategy="stop";
            return ConnectionGeometry.TryConnect(new Pose2D(p.X,p.Y,chord),0,new Pose2D(a.X,a.Y,chord),0,maxK,Check);
        }

        // With a suffix, prefix and suffix are joined and checked against the knot limit before
        // planning. Without one, only the prefix is planned, with a single capped speed section.
        EmPlanningResult PlanSuffix(EmPlanningRequest scopedTask,Action check)
        {
            check();
            var combined=suffix==null?prefix!:ConnectionGeometry.Join(prefix!,suffix);
            IReadOnlyList<TrustedRouteSection>? prefixSections=null;
            if(suffix!=null)
            {
                var status=new PathSpeedLimitBuilder().Build(combined,TravelDirection.Forward,0,EmTerminalType.Goal,
                    task!.Configuration,out PathSpeedLimit limits,out string reason);
                // Any non-default status from the speed-limit builder is returned with the
                // builder's reason.
                if(status!=default)
                    return new EmPlanningResult(status,null,reason);
                double lowerBound=0;
                double excess=task.Configuration.LongitudinalFeasibility.MaximumStrictReferenceSpeedEnvelopeExcessMetersPerSecond;
                // Lower bound on travel time: each interval length divided by the larger of its
                // two hard caps plus the allowed excess. Two 1 m intervals with caps 1, 2, 2 m/s
                // and no excess give 0.5 + 0.5 = 1 s.
                for(int i=1;i<limits.PathS.Count;i++)
                    lowerBound+=(limits.PathS[i]-limits.PathS[i-1])/
                        (Math.Max(limits.HardMaximumSpeedMetersPerSecond[i-1],limits.HardMaximumSpeedMetersPerSecond[i])+excess);
                // Knots are ceil(bound / maximum step) + 1, e.g. 1 s with a 0.1 s step needs 11;
                // exceeding the configured maximum yields FullSegmentResourceLimitExceeded, a
                // stoppable status.
                double knots=Math.Ceiling(lowerBound/task.Configuration.Scheduling.MaximumOptimizationTimeStepSeconds)+1;
                if(knots>task.Configuration.Scheduling.MaximumOptimizationKnotCount)
                    return new EmPlanningResult(EmPlanningStatus.FullSegmentResourceLimitExceeded,null,
                        $"Continuous time lower bound {lowerBound:F3}s requires at least {knots} knots; configured maximum={task.Configuration.Scheduling.MaximumOptimizationKnotCount}.");
                // Prefix speed sections run up to the prefix end station and are capped by the
                // task's first section limit.
                prefixSections=BuildApproachSpeedSections(limits,prefix!.Points.Last().PathS,task.TrustedPath.Sections[0].SpeedLimit);
            }
            var reference=BuildReference(task!,prefix!,suffix,prefixSections);
            check();
            // The planned start is p with the prefix's first vehicle yaw, zero speed and
            // acceleration, and the actual state's capture time and sequence id.
            var start=new VehicleMotionState(new Pose2D(p.X,p.Y,prefix!.Points[0].VehicleYaw),0,0,
                actual.CapturedAtUtc,actual.SequenceId);
            // No previous trajectory is passed. The cycle token comes from scopedTask: the
            // attempt-linked one in the continuous case, the task's own in the stop case.
            var planningTask=EmPlanningRequest.ForTrustedPath(reference,task!.Vehicle,start,task.Configuration,null,
                task.RequestedAtUtc,task.EffectiveAtUtc,task.OutputTrajectoryId,task.ReferencePathId,task.PreviousTrajectoryId,
                EmPlanningScope.FullDirectionSegment,FiniteBudget(scopedTask),task.CallerCancellationToken,scopedTask.CycleDeadlineToken);
            // The combined geometry is passed directly, so the service does not prepare geometry
            // again for the connection.
            return em.PlanPreparedGeometry(planningTask,combined,cancellationToken);
        }

        try
        {
            Check();
            // Connection planning needs a trusted path, full-direction-segment scope and an actual
            // start pose.
            if (task?.TrustedPath==null ||
                task.PlanningScope!=EmPlanningScope.FullDirectionSegment ||
                request.ActualStart?.Pose==null)
                return Fail(EmPlanningStatus.InvalidInput,"Connection requires a trusted full task and an actual start state.");
            var requestValidation=EmPlanningRequestValidator.Validate(task);
            if(!requestValidation.IsValid)
                return Fail(requestValidation.Status,requestValidation.FailureReason!);
            actual=request.ActualStart;
            if(!double.IsFinite(actual.Pose.X) || !double.IsFinite(actual.Pose.Y) ||
                !double.IsFinite(actual.Pose.Heading) || !double.IsFinite(actual.SignedLongitudinalSpeedMetersPerSecond) ||
                !double.IsFinite(actual.LongitudinalAccelerationMetersPerSecondSquared??0) || actual.SequenceId<0 ||
                request.PreferredStartTravelHeadingRadians.HasValue &&
                !double.IsFinite(request.PreferredStartTravelHeadingRadians.Value))
                return Fail(EmPlanningStatus.InvalidInput,"Actual start and preferred heading must be finite.");
            // Only a start whose speed and acceleration canonicalize to exactly zero is accepted.
            EmPlanningService.CanonicalizeInitialLongitudinalState(
                task.PlanningScope,Math.Abs(actual.SignedLongitudinalSpeedMetersPerSecond),
                actual.LongitudinalAccelerationMetersPerSecondSquared??0,
                task.Configuration,out double quiescentSpeed,out double quiescentAcceleration);
            if(quiescentSpeed!=0 || quiescentAcceleration!=0)
                return Fail(EmPlanningStatus.InvalidInput,
                    "Connection planning requires a stationary start boundary.");
            // Age is the request time minus the state capture time, compared against the
            // configured maximum in seconds.
            if((task.RequestedAtUtc-actual.CapturedAtUtc).TotalSeconds>
                task.Configuration.Scheduling.MaximumVehicleStateAgeSeconds)
                return Fail(EmPlanningStatus.StaleVehicleState,"Actual connection start state is stale.");
            if(task.AdditionalSpeedLimits!=null)
                return Fail(EmPlanningStatus.InvalidInput,
                    "Connection planning does not support additional path speed limits.");
            // maxK is the curvature limit used for every connection geometry built below.
            VehicleKinematics.TryGetMaximumCurvaturePerMeter(task.Vehicle,out maxK);
            // The initial target is the task's first reference point with its travel yaw.
            var fp=task.TrustedPath.Segment.ReferencePoints[0];
            a=new Pose2D(fp.X,fp.Y,fp.TravelYaw);
            p=actual.Pose;
            // The chord heading and straight distance from the vehicle to the target drive the
            // heading candidates, the stop-backed approach and the detour policy.
            chord=Math.Atan2(a.Y-p.Y,a.X-p.X);
            distance=Math.Sqrt(Math.Pow(a.X-p.X,2)+Math.Pow(a.Y-p.Y,2));
            if(distance<=1e-9)
                return Fail(EmPlanningStatus.InvalidInput,"No nonzero connection is needed at the task origin.");
            suffix=null;prefix=null;
            // A continuous connection is attempted only for forward tasks flagged as
            // continuous-compatible.
            bool useContinuous=request.ContinuousCompatible &&
                task.TrustedPath.Segment.Direction==TravelDirection.Forward;
            if(!useContinuous)continuousFailure="The task heading policy or direction requires a stop at the connection.";
            EmPlanningResult? result=null;
            if(useContinuous)
            {
                result=ContinuousAttempt(out string? stopReason);
                // Checking after the attempt turns a cycle expiry or cancellation during the
                // attempt into Plan's own failure statuses.
                Check();
                if (stopReason!=null)
                {
                    continuousFailure=stopReason;
                    useContinuous=false;
                }
                else
                {
                    // A continuous trajectory must still be moving at the junction station;
                    // otherwise it is treated as LongitudinalInfeasible, which allows the stop
                    // fallback.
                    if(result!.Trajectory!=null &&
                        !HasPositiveSpeedAt(result.Trajectory,prefix!.Points.Last().PathS))
                        result=new EmPlanningResult(
                            EmPlanningStatus.LongitudinalInfeasible,null,
                            "The connection point is not a positive-speed interior point.");
                    if(result.Trajectory==null)
                    {
                        // A failure that cannot be recovered by stopping, such as InvalidInput or
                        // Cancelled, is returned in Continuous mode without fallback.
                        if(!CanStopAtConnection(result.Status)) return new PathConnectionResult(
                            PathConnectionMode.Continuous,result,0.0,0.0,0.0,strategy,"");
                        continuousFailure=result.Status+": "+result.FailureReason;
                        useContinuous=false;
                    }
                }
            }
            if(!useContinuous)
            {
                // Clearing the suffix makes PlanSuffix plan the approach alone with a single speed
                // section.
                suffix=null;
                prefix=StopBacked();
                if(prefix==null)return Fail(EmPlanningStatus.LateralInfeasible,
                    "No forward connection geometry is available.");
                // The original task is used as the scoped request, so the budget and cycle token
                // are the task's own, not the attempt's.
                result=PlanSuffix(task,Check);
            }
            Check();
            // The result reports the prefix end's reference station and path station and the
            // prefix start yaw.
            return new PathConnectionResult(useContinuous?PathConnectionMode.Continuous:PathConnectionMode.StopAtConnection,
                result!,prefix!.Points.Last().ReferenceS,prefix.Points.Last().PathS,prefix.Points[0].VehicleYaw,
                strategy,continuousFailure);
        }
        catch(OperationCanceledException){return Fail(EmPlanningStatus.Cancelled,"Connection planning was cancelled.");}
        catch(TimeoutException error){return Fail(EmPlanningStatus.CycleDeadlineExpired,error.Message);}
        catch(ArgumentException error){return Fail(EmPlanningStatus.InvalidInput,error.Message);}
        catch(InvalidOperationException error){return Fail(EmPlanningStatus.Failed,error.Message);}
    }
    // Shared time budget of the continuous connection attempt.
    private static readonly TimeSpan ContinuousAttemptBudget=TimeSpan.FromMilliseconds(500);

    // Runs a forward-only coarse search towards a point before the task start,
    // joins the free-steering start to the smoothed result and appends the
    // latest certified tail to the task start. Returns null with a failure
    // result when no such connection exists.
    static LateralPath?TryCoarseConnection(EmPlanningRequest task,Pose2D p,Pose2D a,
        double endK,double maxK,CancellationToken token,Action check,out EmPlanningResult? failure)
    {
        failure=null;
        check();
        // The search radius is the minimum turning radius plus the smoothing tolerance, e.g. maxK
        // 0.2 gives 5 m plus tolerance.
        double radius=1.0/maxK+PlanningBootstrapper.CreateSmoothingConfiguration(0)
            .CurvatureLimitRadiusToleranceMeters;
        var vehicle=new VehicleParameters{
            LengthMeters=task.Vehicle.LengthMeters,WidthMeters=task.Vehicle.WidthMeters,
            SafetyMarginMeters=task.Vehicle.SafetyMarginMeters,
            FootprintOffsetXMeters=task.Vehicle.FootprintOffsetXMeters,
            FootprintOffsetYMeters=task.Vehicle.FootprintOffsetYMeters,
            MinimumTurningRadiusMeters=radius,MaximumCurvaturePerMeter=1.0/radius};
        // Reserve is two turning radii plus half the footprint diagonal plus the safety margin,
        // added on every side of the box around p, a and the goal; a 4 m by 2 m vehicle adds about
        // 2.24 m for the diagonal.
        double reserve=2*radius+Math.Sqrt(task.Vehicle.LengthMeters*task.Vehicle.LengthMeters+
            task.Vehicle.WidthMeters*task.Vehicle.WidthMeters)/2+task.Vehicle.SafetyMarginMeters;
        // The goal lies two minimum radii behind a along a's heading, leaving room for an exact
        // tail into a.
        var goal=new Pose2D(a.X-(2.0/maxK)*Math.Cos(a.Heading),a.Y-(2.0/maxK)*Math.Sin(a.Heading),a.Heading);
        // The search may neither reverse nor change direction.
        var search=new HybridAStarConfiguration{AllowReverse=false,AllowDirectionChanges=false};
        // Never let the coarse search outrun the remaining cycle deadline.
        TimeSpan siblingBudget=FiniteBudget(task)??search.SearchTimeout;
        // A remaining cycle budget of zero or less fails with SolverTimedOut before any search
        // starts.
        if(siblingBudget <= TimeSpan.Zero) {
            failure=new EmPlanningResult(EmPlanningStatus.SolverTimedOut,null,
                "No continuous-attempt budget remains for coarse search.");
            return null;
        }
        search.SearchTimeout=siblingBudget<search.SearchTimeout?siblingBudget:search.SearchTimeout;
        // The search starts on the chord heading over an explicitly empty map allowed at 50 mm
        // resolution, with the bounds converted from meters to millimeters.
        var job=new CoarsePathPlanningJob{Start=new Pose2D(p.X,p.Y,Math.Atan2(a.Y-p.Y,a.X-p.X)),Goal=goal,
            Vehicle=vehicle,Configuration=search,StartDirection=TravelDirection.Forward,
            GoalDirection=GoalDirectionConstraint.Forward,
            MapRequest=new PlanningMapRequest{AllowExplicitEmptyMap=true,ResolutionMm=50.0f,
                Bounds=new MapBoundsMm((float)((Math.Min(Math.Min(p.X,a.X),goal.X)-reserve)*1000.0),
                    (float)((Math.Max(Math.Max(p.X,a.X),goal.X)+reserve)*1000.0),
                    (float)((Math.Min(Math.Min(p.Y,a.Y),goal.Y)-reserve)*1000.0),
                    (float)((Math.Max(Math.Max(p.Y,a.Y),goal.Y)+reserve)*1000.0))}};
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(
            token,task.CallerCancellationToken,task.CycleDeadlineToken);
        using var deadline=new PlanningDeadline(search.SearchTimeout,linked.Token);
        PlanningBootstrapResult bootstrap;
        bootstrap=new PlanningBootstrapper().Bootstrap(job,deadline,linked.Token);
        check();
        if(!bootstrap.Succeeded) {
            // A deadline cancellation or search timeout maps to SolverTimedOut, a coarse
            // cancellation to Cancelled, and any other rejection to LateralInfeasible.
            if(deadline.DeadlineCancellationRequested||
                bootstrap.CoarseResult?.PlanningResult.Status==CoarsePath.PlanningStatus.SearchTimeout)
                failure=new EmPlanningResult(EmPlanningStatus.SolverTimedOut,null,
                    "Coarse connection preparation timed out: "+bootstrap.FailureReason);
            else if(bootstrap.CoarseResult?.PlanningResult.Status==
                CoarsePath.PlanningStatus.Cancelled)
                failure=new EmPlanningResult(EmPlanningStatus.Cancelled,null,
                    bootstrap.FailureReason);
            else
                failure=new EmPlanningResult(EmPlanningStatus.LateralInfeasible,null,
                    "Coarse connection preparation rejected: "+bootstrap.FailureReason);
            return null;
        }
        var path=bootstrap.SmoothedPath!.Path;
        // The coarse path's second point gives the start curvature for the join from the smoothed
        // start to the next smoothed point.
        var coarseSecond=bootstrap.CoarseResult!.PlanningResult.Path![1];
        var next=path[1];
        // This segment replaces the smoothed path's first interval with an exact connection.
        var www=ConnectionGeometry.TryConnect(new Pose2D(path[0].X,path[0].Y,path[0].Heading),
            coarseSecond.VehicleCurvature,new Pose2D(next.X,next.Y,next.Heading),
            next.GeometricCurvature,maxK,check);
        if(www==null) {
            failure=new EmPlanningResult(EmPlanningStatus.LateralInfeasible,null,
                "The free-steering start cannot be joined to the smoothed coarse path.");
            return null;
        }
        // The scan runs backward from the last smoothed point, so the first point that connects
        // exactly to a keeps the longest part of the smoothed path.
        for(int i=path.Count-1;i>=0;i--) {
            check();
            var v=path[i];
            var w=ConnectionGeometry.TryConnect(new Pose2D(v.X,v.Y,v.Heading),v.GeometricCurvature,a,endK,maxK,check);
            if(w!=null)
            {
                // If only the start point connects, that connection alone is the result; from
                // point 1 it follows the start segment directly.
                if(i==0)return w;
                if(i==1)return ConnectionGeometry.Join(www,w);
                // Points 1 through i are re-stationed so point 1 sits at zero, with both stations
                // equal to arc length minus point 1's arc length.
                var mid=new LateralPath(path.Skip(1).Take(i)
                    .Select(v=>new LateralPathPoint(v.ArcLength-next.ArcLength,v.ArcLength-next.ArcLength,
                        0,0,0,0,v.X,v.Y,v.Heading,v.GeometricCurvature,v.VehicleCurvature,v.VehicleCurvatureDerivative)).ToArray(),true);
                return ConnectionGeometry.Join(ConnectionGeometry.Join(www,mid),w);
            }
        }
        failure=new EmPlanningResult(EmPlanningStatus.LateralInfeasible,null,
            "The smoothed coarse path has no certified exact tail to the task boundary.");
        return null;
    }

    // Groups the capped hard speed limits up to endS into sections, closing a
    // section where the cap drops after having risen.
    static IReadOnlyList<TrustedRouteSection> BuildApproachSpeedSections(
        PathSpeedLimit limits,double endS,double roadCap)
    {
        var sections=new List<TrustedRouteSection>();
        int start=0;
        // The cap at each index is the smaller of the road cap and that index's hard limit.
        double cap(int i)=>Math.Min(roadCap,limits.HardMaximumSpeedMetersPerSecond[i]);
        // Close gives start..last the minimum cap over that range and merges it into the previous
        // section when the limits are equal; the next section starts at last.
        void Close(int last)
        {
            double limit=cap(start);
            for(int q=start+1;q<=last;q++)limit=Math.Min(limit,cap(q));
            double from=limits.PathS[start];
            double to=Math.Min(endS,limits.PathS[last]);
            if(sections.Count>0 && sections.Last().SpeedLimit==limit)
            {
                from=sections.Last().StartS;
                sections.RemoveAt(sections.Count-1);
            }
            sections.Add(new TrustedRouteSection(from,to,limit,false,0,0));
            start=last;
        }
        int endIndex=0;
        while(endIndex+1<limits.PathS.Count && limits.PathS[endIndex]<endS)endIndex++;
        bool open=false;
        // Caps 1, 2, 2, 1 open at i=1 and close [0..2] with limit 1; the tail [2..3] also gets
        // limit 1 and merges into a single section.
        for(int i=1;i<=endIndex;i++)
        {
            if(cap(i)>cap(i-1))open=true;
            else if(cap(i)<cap(i-1) && open){Close(i-1);open=false;}
        }
        // Any indices left after the last drop form a final section.
        if(start<endIndex)Close(endIndex);
        return sections;
    }

    static TrustedReferencePath BuildReference(EmPlanningRequest task,LateralPath prefix,LateralPath? suffix,IReadOnlyList<TrustedRouteSection>? prefixSections)
    {
        // Task stations are shifted by the prefix end station so they continue after the prefix.
        double offset=prefix.Points.Last().ReferenceS;
        // The vehicle yaw is unwrapped continuously across the connection and
        // the appended task points.
        double NormalizeAngle(double a)=>Math.Atan2(Math.Sin(a),Math.Cos(a));
        var points=new List<FrenetReferencePoint>();
        // The unwrapped yaw accumulates wrapped differences, while the heading field keeps its
        // normalized form.
        double yaw=prefix.Points[0].VehicleYaw;
        foreach(var p in prefix.Points)
        {
            if(points.Count>0)yaw+=NormalizeAngle(p.VehicleYaw-points.Last().VehicleYaw);
            points.Add(new FrenetReferencePoint(p.ReferenceS,p.X,p.Y,NormalizeAngle(yaw),yaw,TravelDirection.Forward,p.GeometricCurvature,
                p.VehicleCurvature,p.VehicleCurvatureDerivative,null));
        }
        // This cap is used only when no prefix sections were built, as in the stop-backed case.
        double prefixCap=Math.Min(task.TrustedPath.Sections[0].SpeedLimit,task.Configuration.Longitudinal.MaximumForwardSpeedMetersPerSecond);
        var sections=prefixSections!=null?new List<TrustedRouteSection>(prefixSections):
            new List<TrustedRouteSection>{new(0,offset,prefixCap,false,0,0)};
        var pathFixedS=new List<double>{offset};
        if(suffix!=null)
        {
            double end=suffix.Points.Last().ReferenceS;
            // The last prefix point is dropped, and the task points continue the path from that
            // station.
            points.RemoveAt(points.Count-1);
            // The tail is the task points before end plus a point interpolated at end, so the
            // reference stops exactly at the prepared path's end.
            var tail=task.TrustedPath.Segment.ReferencePoints.Where(p=>p.ReferenceS<end).ToList();
            tail.Add(ReferencePathInterpolator.Interpolate(task.TrustedPath.Segment,end));
            foreach(var p in tail)
            {
                // Each task yaw is unwrapped relative to the current wrapped yaw, so yaw does not
                // jump by a full turn.
                yaw+=NormalizeAngle(p.VehicleYaw-NormalizeAngle(yaw));
                points.Add(new FrenetReferencePoint(offset+p.ReferenceS,p.X,p.Y,NormalizeAngle(yaw),yaw,TravelDirection.Forward,p.GeometricCurvature,
                    p.VehicleCurvature,p.VehicleCurvatureDerivative,null));
            }
            // Task sections are shifted by offset and clipped to end; the first section starting
            // at or beyond end stops the loop.
            foreach(var section in task.TrustedPath.Sections)
            {
                if(section.StartS>=end)break;
                sections.Add(new TrustedRouteSection(offset+section.StartS,offset+Math.Min(end,section.EndS),section.SpeedLimit,
                    section.EnableLateralOptimization,section.MinimumL,section.MaximumL));
            }
            // The fixed stations always include the junction offset, plus task fixed stations up
            // to end, shifted.
            pathFixedS.AddRange(task.TrustedPath.FixedStationReferenceS.Where(s=>s<=end).Select(s=>offset+s));
        }
        return new TrustedReferencePath(task.TrustedPath.CoordinateFrameId,points,sections,pathFixedS);
    }

    // The permitted ratio of approach length to straight distance shrinks
    // as the distance grows.
    internal static bool AllowsContinuousDetour(double distance,double approachLength)=>
        approachLength<=distance*(distance<1.0?2.0:distance<=10.0?1.5:1.3);

    // Linearly interpolated trajectory speed at station s must be positive.
    static bool HasPositiveSpeedAt(EmTrajectory trajectory,double s)
    {
        // The first point at or past s bounds the interpolation. A zero span uses the earlier
        // speed, and an s beyond the last point, or a single-point trajectory, gives false.
        var p=trajectory.Points;
        for(int q=1;q<p.Count;q++)
            if(p[q].PathS>=s)
            {
                double span=p[q].PathS-p[q-1].PathS;
                double f=span<=0?0:(s-p[q-1].PathS)/span;
                return p[q-1].Speed+f*(p[q].Speed-p[q-1].Speed)>0;
            }
        return false;
    }

    /// <summary>
    /// Returns null when the remaining cycle budget is TimeSpan.MaxValue, which callers treat as no
    /// finite limit.
    /// </summary>
    static TimeSpan?FiniteBudget(EmPlanningRequest task)
    {
        TimeSpan? budget=task.GetRemainingCycleBudget();
        return budget==TimeSpan.MaxValue?null:budget;
    }

    /// <summary>
    /// Wraps an angle into the range -π to π by way of its sine and cosine.
    /// </summary>
    static double Normalize(double angle)=>Math.Atan2(Math.Sin(angle),Math.Cos(angle));

    /// <summary>
    /// These statuses let Plan retry with a stop at the connection; every other status is returned
    /// unchanged.
    /// </summary>
    static bool CanStopAtConnection(EmPlanningStatus status)=>status switch
    {
        EmPlanningStatus.LateralInfeasible or EmPlanningStatus.SolverTimedOut or
            EmPlanningStatus.CycleDeadlineExpired or
            EmPlanningStatus.LongitudinalInfeasible or
            EmPlanningStatus.LongitudinalOptimizationNotConverged or
            EmPlanningStatus.StoppingDistanceInsufficient or
            EmPlanningStatus.FullSegmentResourceLimitExceeded=>true,
        _=>false
    };
}
