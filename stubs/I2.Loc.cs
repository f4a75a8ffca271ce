// A small working replacement of I2 Localization: the terms come from the project's terms file,
// src/Resources/I2Languages.csv (embedded), a Key column then one column a language.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        static Dictionary<string, string> _terms;

        /// <summary>The term's text in the current language, the first of the file, as nothing here changes it.</summary>
        public static string GetTranslation(string Term)
        {
            if (_terms == null)
            {
                using (var reader = new StreamReader(typeof(LocalizationManager).Assembly.GetManifestResourceStream("I2Languages.csv")))
                {
                    _terms = reader.ReadToEnd().Split('\n').Skip(1).Select(line => line.Trim().Split(','))
                        .Where(cells => cells.Length > 1).ToDictionary(cells => cells[0], cells => cells[1]);
                }
            }
            return _terms.TryGetValue(Term, out var text) ? text : null;
        }
    }
}
