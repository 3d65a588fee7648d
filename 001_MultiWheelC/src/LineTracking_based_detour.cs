/*
 * Drives straight from the cart's current pose along its heading by LineDistance, using the detour
 * localisation and a line track instead of wheel odometry. It draws the planned segment, hands a
 * LineTrack to a chassis tracker and blocks until the DriveTask finishes, so the whole drive
 * happens inside the first MoveNext.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Drawing;

using MDCSToolBox.Clumsy.Tracks;
using MDCSToolBox.Clumsy.MotionControllers;

using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.DTools;
using FundamentalLib;

namespace MultiWheelC {
    public class LineTracking_based_detour : ClumsyCore.Pilot.MovementDefinition {

        /// <summary>
        /// Signed length; a negative value puts dst behind the cart.
        /// </summary>
        public float LineDistance = 1_000;
        public int SrcId=-1, DstId=-1;
        public Action<int> LeaveSrcFunction = null;

        public ClumsyCore.DTools.Painter painter= ClumsyCore.UI.GetPainter("Line");

        public override IEnumerable<bool> Get() {
            ClumsyCore.Interfaces.Location curpose=DetourInterface.getCartLocation();

            Console.WriteLine($"curpose.th:{curpose.th}");

            Vector2 src=new Vector2((float)curpose.x,(float)curpose.y);
            // The pose heading is in degrees and cos/sin need radians; for example, th 90 and
            // LineDistance 1000 from (0,0) give dst (0,1000), up to float rounding.
            double headingRadians=GallaZa.Shared.AngleMath.DegreesToRadians(curpose.th);
            Vector2 dst=new Vector2(
                (float)(curpose.x+LineDistance*Math.Cos(headingRadians)),
                (float)(curpose.y+LineDistance*Math.Sin(headingRadians))
            );

            Console.WriteLine($"src:{src.X} {src.Y}");
            Console.WriteLine($"dst:{dst.X} {dst.Y}");

            painter.DrawLine(Color.Green, src.X, src.Y, dst.X, dst.Y, false, false, 3);

            var tracker=new ChassisController().Get();

            var linePath=new LineTrack(src,dst){
                CarDirectionBias=LineDistance>0 ? 0 : 180
            };
            tracker.AddTrack(linePath);

            var _dt=new DriveTask(tracker.Track());
            // Wait blocks the caller until the track completes; no true is yielded in between.
            _dt.Wait();

            // The source is released only after the drive has finished.
            if (SrcId!=-1 && LeaveSrcFunction!=null) { LeaveSrcFunction(SrcId); DLog.Log($"释放放车点{SrcId}", "straight_line"); }

            yield return false;
        }
    }
}
