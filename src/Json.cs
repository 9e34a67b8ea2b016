using System.Text.Json;

namespace AlraTec
{
    /// <summary>Reads the launcher's and the channels' JSON into classes with public fields.</summary>
    internal static class Json
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true,
        };

        public static T Parse<T>(string text)
        {
            return JsonSerializer.Deserialize<T>(text, Options);
        }
    }
}
