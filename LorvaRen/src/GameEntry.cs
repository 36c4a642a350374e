/*
 * Holds one game's display and tracking data as plain public fields, with a WPF colour and bitmap
 * for presentation and a disc count that starts at one.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorvaRen
{
    public class GameEntry
    {
        public string FilePath;
        public string Title;
        public string Genre;
        public string Description;
        public string ConsoleTag;
        public string ConsoleFullName;
        public string SizeText;
        public Color BrandColor;
        public BitmapSource CoverBitmap;
        public bool IsFavorite;
        public long PlaytimeSeconds;
        public long LastPlayedUtc;
        public int DiscCount = 1;
    }
}
