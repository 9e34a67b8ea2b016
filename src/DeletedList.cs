using System.Collections.Generic;

namespace AlraTec
{
    internal static class DeletedList
    {
        /// <summary>Paths of the optional deleted-files list; null (missing or failed fetch) gives none.</summary>
        public static List<string> Parse(string text)
        {
            return text == null ? new List<string>() : Json.Parse<List<string>>(text);
        }
    }
}
