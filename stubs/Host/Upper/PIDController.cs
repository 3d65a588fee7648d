// Stand-in for the host's MDCSToolBox.Commons.Controllers.PIDController: PID on a feedback function, with dead zone,
// output limit and output ramp (a negative or zero limit means none).
namespace MDCSToolBox.Commons.Controllers
{
    public class PIDController
    {
        private readonly Func<float> _feedback;
        private float _kp, _ki, _kd, _maxI, _deadZone, _outputUpper, _outputLower;
        private float _integral, _lastError, _output;
        private bool _hasLast;
        private DateTime _lastTime;

        public PIDController(Func<float> feedback, float kp, float ki, float kd, float maxI, float deadZone, float outputUpper, float outputLower)
        {
            _feedback = feedback ?? throw new ArgumentNullException(nameof(feedback));
            _kp = kp; _ki = ki; _kd = kd; _maxI = maxI; _deadZone = deadZone;
            _outputUpper = outputUpper; _outputLower = outputLower;
        }

        public float SpeedAccPerSec;

        public void ChangeParameters(float kp, float ki, float kd, float maxI, float deadZone, float outputUpper, float speedAccPerSec)
        {
            _kp = kp; _ki = ki; _kd = kd; _maxI = maxI; _deadZone = deadZone; _outputUpper = outputUpper;
            SpeedAccPerSec = speedAccPerSec;
        }

        /// <summary>wrapAngle: the error is taken the shortest way round in degrees.</summary>
        public float GetResponse(float target, bool wrapAngle = false, bool b2 = false, bool b3 = false)
        {
            var now = DateTime.UtcNow;
            float dt = _hasLast ? (float)Math.Clamp((now - _lastTime).TotalSeconds, 1e-3, 0.5) : 0;
            _lastTime = now;
            float error = target - _feedback();
            if (wrapAngle)
            {
                error %= 360;
                if (error > 180) error -= 360;
                if (error <= -180) error += 360;
            }
            float wanted;
            if (Math.Abs(error) <= _deadZone)
            {
                wanted = 0;
                _integral = 0;
            }
            else
            {
                _integral += error * dt;
                if (_ki != 0 && _maxI > 0) _integral = Math.Clamp(_integral, -_maxI / Math.Abs(_ki), _maxI / Math.Abs(_ki));
                else if (_maxI <= 0) _integral = 0;
                float derivative = _hasLast && dt > 0 ? (error - _lastError) / dt : 0;
                wanted = _kp * error + _ki * _integral + _kd * derivative;
                if (_outputUpper > 0) wanted = Math.Clamp(wanted, -_outputUpper, _outputUpper);
                if (_outputLower > 0 && Math.Abs(wanted) < _outputLower) wanted = Math.Sign(error) * _outputLower;
            }
            if (SpeedAccPerSec > 0 && _hasLast)
            {
                float step = SpeedAccPerSec * dt;
                wanted = Math.Clamp(wanted, _output - step, _output + step);
            }
            _lastError = error;
            _hasLast = true;
            _output = wanted;
            return wanted;
        }

        /// <summary>Form the lower host's cart code calls; the tag only names the loop in the host's own trace.</summary>
        public float GetResponse(float target, bool ActPrism, bool Print, string tag) => GetResponse(target);

        /// <summary>Clears the integral, the derivative history and the output ramp.</summary>
        public void Reset()
        {
            _integral = 0;
            _output = 0;
            _hasLast = false;
        }

        public bool IsArrived(float tolerance = 0) => _hasLast && Math.Abs(_lastError) <= Math.Max(tolerance, _deadZone);
    }
}
