/*
 * Holds one store listing's display text, download details and link flags, with defaults for unset
 * fields.
 */
namespace LorvaRen
{
    public class StoreGameItem
    {
        public bool IsWebPageLink = false, IsCustomSource = false;
        public string Title = "", ConsoleTag = "GBA", Description = "", DownloadUrl = "", FileName = "", SourceLabel = "Homebrew", SizeHint = "", ScreenshotUrl = "";
    }
}
