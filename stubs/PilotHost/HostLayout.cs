// Stand-in for the upper host's layout loading and sensor drivers: reads the layout JSON shipped beside
// the program (chassis geometry and wheel modules, simulation settings, layout components such as
// cameras, lidars and avoidance regions), builds Configuration.conf.layout from it, plays the camera
// drivers (frames read from the files the layout names) and runs the lidars' capture loops.
using System.Globalization;
using System.Numerics;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Lidar;
using ClumsyDance.Sensors;
using CommonUsage.Chassis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PilotHost;

public sealed class HostLayout
{
    public sealed class ChassisSettings
    {
        public float Length = 2000, Width = 1200;
        public float MaxSpeed = 1.0f, AccPerSecond = 0.5f, DeAccPerSecond = 0.8f, ControlPointRadius = 600;
        public List<WheelSettings> Wheels = new();
    }

    public sealed class WheelSettings
    {
        /// <summary>Module position in the body frame, mm (X forward, Y left).</summary>
        public float X, Y;
        public float WheelDistance = 100;
        public float AngleLowerLimit = -100, AngleUpperLimit = 100, AngleLimitMarginDeg = 5;
    }

    sealed class CameraDriver
    {
        public Camera3D Camera;
        public string FrameFile;
        public int IntervalMs = 100;
        /// <summary>World scene (boxes) seen from the simulated pose instead of fixed frames.</summary>
        public List<float[]> SceneBoxes;
        public float FovDeg = 90;
    }

    public Layout Layout { get; } = new();
    public ChassisSettings Chassis { get; private set; } = new();
    public SimulationSettings Simulation { get; private set; } = new();
    readonly List<CameraDriver> _cameras = new();
    readonly List<Thread> _threads = new();
    volatile bool _stop;

    /// <summary>Reads the layout; a missing file gives an empty layout and the default chassis.</summary>
    public static HostLayout Load(string path)
    {
        var result = new HostLayout();
        if (!File.Exists(path))
        {
            Console.WriteLine($"[host] no layout file {path}; default chassis, no components");
            result.Chassis.Wheels = DefaultWheels();
            result.ApplyChassisOutline();
            return result;
        }
        string baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
        var root = JObject.Parse(File.ReadAllText(path));
        result.Chassis = root["chassis"]?.ToObject<ChassisSettings>() ?? new ChassisSettings();
        if (result.Chassis.Wheels.Count == 0) result.Chassis.Wheels = DefaultWheels();
        result.Simulation = root["simulation"]?.ToObject<SimulationSettings>() ?? new SimulationSettings();
        result.ApplyChassisOutline();
        foreach (JObject item in root["components"] as JArray ?? new JArray())
        {
            string typeName = (string)item["type"];
            Type type = ResolveComponentType(typeName)
                ?? throw new InvalidDataException($"layout {path}: unknown component type \"{typeName}\"");
            var component = (Component)Activator.CreateInstance(type);
            var values = (JObject)item.DeepClone();
            values.Remove("type");
            JsonConvert.PopulateObject(values.ToString(), component);
            if (component is Camera3D camera)
            {
                result._cameras.Add(new CameraDriver
                {
                    Camera = camera,
                    FrameFile = (string)item["frameFile"] is { Length: > 0 } f ? Path.Combine(baseDir, f) : null,
                    IntervalMs = (int?)item["frameIntervalMs"] ?? 100,
                    SceneBoxes = (string)item["sceneFile"] is { Length: > 0 } scene ? ReadScene(Path.Combine(baseDir, scene)) : null,
                    FovDeg = (float?)item["fovDeg"] ?? 90,
                });
            }
            if (component is ScanFileLidar2D lidar && !string.IsNullOrEmpty(lidar.scanFile))
                lidar.scanFile = Path.Combine(baseDir, lidar.scanFile);
            result.Layout.components.Add(component);
        }
        return result;
    }

    static List<WheelSettings> DefaultWheels() => new()
    {
        new WheelSettings { X = 700, Y = 450 }, new WheelSettings { X = 700, Y = -450 },
        new WheelSettings { X = -700, Y = 450 }, new WheelSettings { X = -700, Y = -450 },
    };

    void ApplyChassisOutline()
    {
        Layout.chassis.length = Chassis.Length;
        Layout.chassis.width = Chassis.Width;
    }

    /// <summary>A host type or a plug-in type derived from Component; a plain "Lidar2D" reads scans from a file.</summary>
    static Type ResolveComponentType(string name)
    {
        if (name == nameof(Lidar2D)) return typeof(ScanFileLidar2D);
        foreach (var assembly in new[] { typeof(Component).Assembly, HostRuntime.PluginAssembly, typeof(HostLayout).Assembly })
        {
            var type = assembly.GetTypes().FirstOrDefault(t =>
                t.Name == name && !t.IsAbstract && typeof(Component).IsAssignableFrom(t));
            if (type != null) return type;
        }
        return null;
    }

    /// <summary>The host chassis with four diff-steer modules as the layout gives them.</summary>
    public MultiWheelChassis CreateChassis()
    {
        var wheels = Chassis.Wheels.Select(w => (SteerWheel)new DiffSteerWheel
        {
            Position = new Vector2(w.X, w.Y),
            PhysicalPosition = new Vector2(w.X, w.Y),
            ZeroDirection = 0,
            WheelDistance = w.WheelDistance,
            AngleLowerLimit = w.AngleLowerLimit,
            AngleUpperLimit = w.AngleUpperLimit,
            AngleLimitMarginDeg = w.AngleLimitMarginDeg,
        });
        return new MultiWheelChassis(wheels)
        {
            MaxSpeed = Chassis.MaxSpeed,
            AccPerSecond = Chassis.AccPerSecond,
            DeAccPerSecond = Chassis.DeAccPerSecond,
            ControlPointRadius = Chassis.ControlPointRadius,
        };
    }

    /// <summary>Starts the camera drivers (those with a frame file) and every lidar's capture loop.</summary>
    public void StartSensors()
    {
        _stop = false;
        foreach (var driver in _cameras.Where(d => d.SceneBoxes != null))
        {
            var thread = new Thread(() => RunSceneCamera(driver)) { IsBackground = true, Name = "Camera3D " + driver.Camera.name };
            _threads.Add(thread);
            thread.Start();
        }
        foreach (var driver in _cameras.Where(d => d.FrameFile != null && d.SceneBoxes == null))
        {
            if (!File.Exists(driver.FrameFile))
            {
                Console.WriteLine($"[host] camera {driver.Camera.name}: no frame file {driver.FrameFile}; no frames");
                continue;
            }
            var frames = ReadFrames(driver.FrameFile);
            var thread = new Thread(() => RunCamera(driver, frames)) { IsBackground = true, Name = "Camera3D " + driver.Camera.name };
            _threads.Add(thread);
            thread.Start();
        }
        foreach (var lidar in Layout.components.OfType<Lidar2D>()) lidar.StartCapture();
    }

    public void StopSensors()
    {
        _stop = true;
        foreach (var lidar in Layout.components.OfType<Lidar2D>()) lidar.StopCapture();
    }

    void RunCamera(CameraDriver driver, List<Camera3D.Camera3DFrame> frames)
    {
        if (frames.Count == 0) return;
        var stat = driver.Camera.stat;
        long counter = 0;
        while (!_stop)
        {
            var source = frames[(int)(counter % frames.Count)];
            var frame = new Camera3D.Camera3DFrame
            {
                XYZs = source.XYZs,
                depths = source.depths,
                colors = source.colors,
                width = source.width,
                height = source.height,
                counter = ++counter,
                st_time = ClumsyCore.G.watch.ElapsedMilliseconds,
            };
            lock (stat.notify)
            {
                stat.width = frame.width;
                stat.height = frame.height;
                stat.lastCapture = frame;
                Monitor.PulseAll(stat.notify);
            }
            Thread.Sleep(driver.IntervalMs);
        }
    }

    /// <summary>
    /// Scene file: one box per line "box X0 Y0 X1 Y1 HEIGHT" (world frame, mm, standing on the ground
    /// z = 0); lines starting with # are comments.
    /// </summary>
    public static List<float[]> ReadScene(string path) => File.ReadLines(path)
        .Select(l => l.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        .Where(p => p.Length == 6 && p[0] == "box")
        .Select(p => p.Skip(1).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();

    /// <summary>
    /// A camera over a world scene: every interval it samples the flat ground around the camera
    /// (100 mm grid) and the vertical faces of the scene's boxes (20 mm wide, 50 mm high), moves
    /// them into the camera frame by the simulated pose (DetourInterface.lastLocation) and the
    /// camera mount, keeps those within the horizontal field of view and publishes them as one
    /// frame of N x 1 points.
    /// </summary>
    void RunSceneCamera(CameraDriver driver)
    {
        var camera = driver.Camera;
        var stat = camera.stat;
        long counter = 0;
        double rad = Math.PI / 180;
        float cr = (float)Math.Cos(camera.roll * rad), sr = (float)Math.Sin(camera.roll * rad);
        float cp = (float)Math.Cos(camera.pitch * rad), sp = (float)Math.Sin(camera.pitch * rad);
        float cy = (float)Math.Cos(camera.th * rad), sy = (float)Math.Sin(camera.th * rad);
        while (!_stop)
        {
            var pose = ClumsyCore.Interfaces.DetourInterface.lastLocation;
            if (pose != null)
            {
                float pc = (float)Math.Cos(pose.th * rad), ps = (float)Math.Sin(pose.th * rad);
                var points = new List<Vector3>();
                void Add(float wx, float wy, float wz)
                {
                    // world -> car -> camera (the inverse of the mount transform the readers use)
                    float dx = wx - (float)pose.x, dy = wy - (float)pose.y;
                    float bx = dx * pc + dy * ps - camera.x, by = -dx * ps + dy * pc - camera.y, bz = wz - camera.z;
                    float x2 = bx * cy + by * sy, y1 = -bx * sy + by * cy;
                    float X = x2 * cp - bz * sp, z1 = x2 * sp + bz * cp;
                    var p = new Vector3(X, y1 * cr + z1 * sr, -y1 * sr + z1 * cr);
                    if (p.X > 0 && Math.Abs(Math.Atan2(p.Y, p.X)) <= driver.FovDeg * rad / 2) points.Add(p);
                }
                // ground ahead of the camera, in the car frame
                for (float gx = 0; gx <= 3000; gx += 100)
                for (float gy = -1200; gy <= 1200; gy += 100)
                {
                    float cx = camera.x + gx * cy - gy * sy, cyy = camera.y + gx * sy + gy * cy;
                    Add((float)pose.x + cx * pc - cyy * ps, (float)pose.y + cx * ps + cyy * pc, 0);
                }
                foreach (var b in driver.SceneBoxes)
                    for (float h = 0; h <= b[4]; h += 50)
                    {
                        for (float x = b[0]; x <= b[2]; x += 20) { Add(x, b[1], h); Add(x, b[3], h); }
                        for (float y = b[1]; y <= b[3]; y += 20) { Add(b[0], y, h); Add(b[2], y, h); }
                    }
                var xyz = points.ToArray();
                var frame = new Camera3D.Camera3DFrame
                {
                    XYZs = xyz, depths = xyz.Select(p => p.X).ToArray(), colors = new (int, int, int)[xyz.Length],
                    width = xyz.Length, height = 1, counter = ++counter, st_time = ClumsyCore.G.watch.ElapsedMilliseconds,
                };
                lock (stat.notify)
                {
                    stat.width = frame.width;
                    stat.height = frame.height;
                    stat.lastCapture = frame;
                    Monitor.PulseAll(stat.notify);
                }
            }
            Thread.Sleep(driver.IntervalMs);
        }
    }

    /// <summary>
    /// Camera frame file: a line "frame WIDTH HEIGHT" starts a frame, then WIDTH*HEIGHT lines "X Y Z"
    /// (camera frame, mm; X forward, Y left, Z up; "nan nan nan" = no return), optionally followed by
    /// "R G B". Lines starting with # are comments. The driver plays the frames in a loop.
    /// </summary>
    public static List<Camera3D.Camera3DFrame> ReadFrames(string path)
    {
        var frames = new List<Camera3D.Camera3DFrame>();
        Camera3D.Camera3DFrame current = null;
        int index = 0;
        foreach (var raw in File.ReadLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts[0] == "frame")
            {
                int w = int.Parse(parts[1], CultureInfo.InvariantCulture), h = int.Parse(parts[2], CultureInfo.InvariantCulture);
                current = new Camera3D.Camera3DFrame
                {
                    width = w, height = h, XYZs = new Vector3[w * h], depths = new float[w * h], colors = new (int, int, int)[w * h],
                };
                frames.Add(current);
                index = 0;
                continue;
            }
            if (current == null || index >= current.XYZs.Length)
                throw new InvalidDataException($"{path}: point outside a frame: \"{line}\"");
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            var p = new Vector3(F(0), F(1), F(2));
            current.XYZs[index] = p;
            current.depths[index] = float.IsFinite(p.X) ? p.X : 0;
            if (parts.Length >= 6) current.colors[index] = ((int)F(3), (int)F(4), (int)F(5));
            index++;
        }
        return frames;
    }
}

/// <summary>
/// A plain layout lidar whose scans come from a file: one scan per line, pairs "TH D" (degrees, mm)
/// separated by spaces; lines starting with # are comments. The scans are played in a loop every
/// scanIntervalMs; without a file the lidar gives no scans.
/// </summary>
public sealed class ScanFileLidar2D : Lidar2D
{
    public string scanFile;
    public int scanIntervalMs = 100;
    List<RawLidar[]> _scans;
    int _tick;

    public override void InitReadLidar()
    {
        _scans = scanFile != null && File.Exists(scanFile)
            ? File.ReadLines(scanFile).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').Select(ParseScan).ToList()
            : new List<RawLidar[]>();
        stat.status = _scans.Count == 0 ? "no scan file" : $"{_scans.Count} scans from {scanFile}";
    }

    static RawLidar[] ParseScan(string line)
    {
        var v = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return Enumerable.Range(0, v.Length / 2).Select(i => new RawLidar { th = v[2 * i], d = v[2 * i + 1] }).ToArray();
    }

    public override LidarOutput ReadLidar()
    {
        if (_scans == null) InitReadLidar();
        Thread.Sleep(scanIntervalMs);
        if (_scans.Count == 0) return null;
        var scan = _scans[_tick % _scans.Count];
        return new LidarOutput { points = scan, tick = ++_tick };
    }
}
