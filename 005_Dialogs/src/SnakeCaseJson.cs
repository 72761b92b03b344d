/*
 * Holds one shared Newtonsoft.Json serializer that maps property names to snake_case, so OwnerHwnd
 * becomes owner_hwnd.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

static class SnakeCaseJson
{
    public static readonly JsonSerializer SnakeCaseSerializer =
        JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        });
}
