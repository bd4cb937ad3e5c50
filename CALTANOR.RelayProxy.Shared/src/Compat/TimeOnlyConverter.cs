using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CALTANOR.RelayProxy.Shared.Compat;

/// <summary>
/// Writes a <see cref="TimeOnly"/> as "HH:mm:ss" and reads any time of day that TimeOnly parses.
/// </summary>
public class TimeOnlyConverter : JsonConverter<TimeOnly>
{
	public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
		TimeOnly.Parse(reader.GetString() ?? throw new JsonException("A time of day is required"), CultureInfo.InvariantCulture);

	public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options) =>
		writer.WriteStringValue(value.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
}
