/*
 * Builtin naming kinds, which Json.NET serializes by name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LordaFen.Utils.Naming;

[JsonConverter(typeof(StringEnumConverter))]
public enum NamingBuiltinKind
{
    None,
    Size,
    Sequence,
    Product,
    Material
}
