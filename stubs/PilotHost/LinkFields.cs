// Stand-in for the field exchange by name between the upper and the lower host (see README.md, "Joined hosts"): the
// reading and setting of a definition's IO fields, shared by PilotHost's CartLink and CartHost's PilotLink (CartHost's
// project compiles this file too).
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HostLink;

public static class LinkFields
{
    /// <summary>The fields of an IO kind ("AsUpperIO"/"AsLowerIO"), found by the attribute's name as the hosts match them.</summary>
    public static IEnumerable<FieldInfo> IoFields(object definition, string kind) =>
        definition.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.GetCustomAttributes(true).Any(a => a.GetType().Name is var n && (n == kind || n == kind + "Attribute")));

    public static JObject Collect(object definition, string kind) =>
        new(IoFields(definition, kind).Select(f => new JProperty(f.Name, JToken.FromObject(f.GetValue(definition) ?? JValue.CreateNull()))));

    /// <summary>Sets the fields of that IO kind the values name; names the definition lacks or values that don't convert are skipped.</summary>
    public static void Apply(object definition, JObject values, string kind)
    {
        if (values == null) return;
        foreach (var field in IoFields(definition, kind))
        {
            if (values[field.Name] is not { } value) continue;
            try { field.SetValue(definition, value.ToObject(field.FieldType)); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException or OverflowException or JsonException) { }
        }
    }
}
