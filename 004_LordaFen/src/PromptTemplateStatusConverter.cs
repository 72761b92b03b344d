/*
 * Maps PromptTemplateStatus to and from lowercase JSON strings, reading leniently so that unknown
 * input becomes Published instead of failing deserialization. Reading accepts the three names in
 * any case, other enum names or numeric strings through Enum.TryParse, and integers that match a
 * defined member. Writing emits null or one of the three names.
 */
using LordaFen.Services;
using Newtonsoft.Json;
using System;

internal sealed class PromptTemplateStatusConverter : JsonConverter
{
    public override bool CanConvert(Type objectType)
        => objectType == typeof(PromptTemplateStatus) || objectType == typeof(PromptTemplateStatus?);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        // Only a nullable target keeps null; a plain status field gets Published.
        if (reader.TokenType == JsonToken.Null)
            return objectType == typeof(PromptTemplateStatus?) ? (PromptTemplateStatus?)null : PromptTemplateStatus.Published;

        if (reader.TokenType == JsonToken.String)
        {
            string raw = reader.Value as string ?? string.Empty;
            if (string.Equals(raw, "published", StringComparison.OrdinalIgnoreCase))
                return PromptTemplateStatus.Published;
            if (string.Equals(raw, "unlisted", StringComparison.OrdinalIgnoreCase))
                return PromptTemplateStatus.Unlisted;
            if (string.Equals(raw, "disabled", StringComparison.OrdinalIgnoreCase))
                return PromptTemplateStatus.Disabled;
            // Fallback: try enum parse
            PromptTemplateStatus parsed;
            // Enum.TryParse also accepts numeric strings and does not check them against defined
            // members, so a string such as "7" parses even when no member has that value.
            if (Enum.TryParse(raw, true, out parsed))
                return parsed;
            return PromptTemplateStatus.Published;
        }

        if (reader.TokenType == JsonToken.Integer)
        {
            int intValue = Convert.ToInt32(reader.Value);
            // Undefined integers, and tokens such as floats or booleans, fall through to
            // Published.
            if (Enum.IsDefined(typeof(PromptTemplateStatus), intValue))
                return (PromptTemplateStatus)intValue;
        }

        return PromptTemplateStatus.Published;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        switch ((PromptTemplateStatus)value)
        {
            case PromptTemplateStatus.Published: writer.WriteValue("published"); break;
            case PromptTemplateStatus.Unlisted:  writer.WriteValue("unlisted"); break;
            case PromptTemplateStatus.Disabled:  writer.WriteValue("disabled"); break;
            // Values outside the three named members are written as published, matching the read
            // default.
            default: writer.WriteValue("published"); break;
        }
    }
}
