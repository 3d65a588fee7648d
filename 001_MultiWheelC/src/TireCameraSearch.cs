using ClumsyCore.Sensors.Lidar;using ClumsyCore.Utilities;
namespace MultiWheelC;
internal static class TireCameraSearch
{
 internal sealed class Result
 {
  public LineSegment? Line;public TireCameraLCornerDetector.Corner? Left,Right;
  public TireCameraLCornerDetector.Diagnostics? Diagnostics,LocalDiagnostics;
  public List<LidarPoint2D>? Points;
  public int BeforeRoiPoints,LocalPoints;
  public string Mode; // local, reacquire
  internal TireCameraAxleTracker.Decision? Association;
  internal TireCameraPoseResult? Pose;
 }
 internal static Result Detect(IReadOnlyList<LidarPoint2D> fullScan,IReadOnlyList<LidarPoint2D> localScan,
  float guessX,float innerWidth,float widthError,float halfLength,float halfWidth,float pairMargin,bool allowReacquisition)
 {
  var result=new Result(){BeforeRoiPoints=fullScan.Count,LocalPoints=localScan.Count,Mode="local",Points=localScan.ToList()};
  // Run a normal local detection first, so local-detection diagnostics are
  // retained for reacquisition failures.
  result.Line=TireCameraLCornerDetector.Detect(result.Points,guessX,innerWidth,widthError,true,out result.Left,out result.Right,out result.Diagnostics,pairMargin,15,true,halfLength);
  // Kept separately because reacquisition overwrites Diagnostics.
  result.LocalDiagnostics=result.Diagnostics;
  if(result.Line!=null||!allowReacquisition) return result;
  // Reuse the normal detector with the full ROI on the same X side; no second
  // tire contour is inferred or aligned to the first one here.
  result.Points=fullScan.Where(p=>(guessX>=0?p.x>0:p.x<0)&&Math.Abs(p.y)<=halfWidth).ToList();
  result.Mode="reacquire";
  // Infinity takes the place of halfLength, so length does not restrict this pass.
  result.Line=TireCameraLCornerDetector.Detect(result.Points,guessX,innerWidth,widthError,true,out result.Left,out result.Right,
   out result.Diagnostics,pairMargin,15,true,float.PositiveInfinity);
  return result;
 }
}
