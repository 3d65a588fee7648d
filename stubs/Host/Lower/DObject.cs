// Stand-in for the lower "cart" host's FundamentalLib.DObject (see README.md, "Stand-ins"): a named shared data feed
// of fixed size. Post keeps the latest record (and counts it) for readers in the same process.
namespace FundamentalLib;

public class DObject
{
    private static readonly Dictionary<string, DObject> Feeds = new();
    private readonly object _sync = new();
    private byte[] _latest = Array.Empty<byte>();

    public DObject(string name, int size)
    {
        Name = name;
        Size = size;
        lock (Feeds) Feeds[name] = this;
    }

    public string Name { get; }
    public int Size { get; }
    public long PostCount { get; private set; }

    /// <summary>Publishes one record; it must fit in Size bytes.</summary>
    public void Post(byte[] data, bool flush)
    {
        if (data.Length > Size) throw new ArgumentException($"{Name}: {data.Length} bytes exceed {Size}.");
        lock (_sync) { _latest = (byte[])data.Clone(); PostCount++; }
    }

    public byte[] Latest { get { lock (_sync) return (byte[])_latest.Clone(); } }

    /// <summary>The feed last created under name, or null.</summary>
    public static DObject Find(string name) { lock (Feeds) return Feeds.GetValueOrDefault(name); }
}
