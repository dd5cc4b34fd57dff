/*
 * Provides language text as nested string dictionaries, or as JSON for one locale.
 */
using System.Collections.Generic;

namespace Tiger.IBusiness
{
    public interface ILanguage
    {
        Dictionary<string, Dictionary<string, string>> GetDictionary();

        string GetJson(string locale);
    }
}
