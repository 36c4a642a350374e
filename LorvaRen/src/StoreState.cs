using System.Collections.Generic;

namespace LorvaRen
{
    /// <summary>
    /// Option label lists of the settings dialog, kept per key. Each row holds one label in the
    /// order az, en, tr, ru, es, the order Loc.L takes.
    /// </summary>
    public static class StoreState
    {
        private static readonly Dictionary<string, string[][]> Labels = new Dictionary<string, string[][]>
        {
            // Backdrop ambience, indexed by the option picked: off, balanced, rich.
            { "WP_BG_LABELS", new[] {
                new[] { "Sönülü", "Off", "Kapalı", "Выкл", "No" },
                new[] { "Yumşaq", "Balanced", "Dengeli", "Мягкий", "Suave" },
                new[] { "Güclü", "Rich", "Güçlü", "Яркий", "Intenso" } } }
        };

        /// <summary>
        /// The labels of a list in the current language; an unknown key gives an empty array.
        /// </summary>
        public static string[] L4(string key)
        {
            string[][] rows;
            if (!Labels.TryGetValue(key, out rows)) return new string[0];
            string[] res = new string[rows.Length];
            for (int i = 0; i < rows.Length; i++) res[i] = Loc.L(rows[i][0], rows[i][1], rows[i][2], rows[i][3], rows[i][4]);
            return res;
        }
    }
}
