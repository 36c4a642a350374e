// NexusWindow.LibraryActions.cs names the language enum KairoBox.AppLang; every other file uses it bare.
global using AppLang = KairoBox.AppLang;
using System.Collections.Generic;

namespace KairoBox
{
    /// <summary>
    /// UI language. The order is the column order of Loc's tables (AZ, TR, EN, RU, ES), which are
    /// indexed by the integer value.
    /// </summary>
    public enum AppLang { AZ, TR, EN, RU, ES }
}

namespace LorvaRen
{
    /// <summary>
    /// Set by BiosValidator; the BIOS dialog counts OK and UnknownHash (a file found whose MD5 is
    /// not on the known list) as ready.
    /// </summary>
    public enum BiosStatus { OK, UnknownHash, MissingRequired, MissingOptional }

    /// <summary>
    /// The museum dialog's status combo lists these in this order and casts its index both ways.
    /// </summary>
    public enum MuseumStatus { None, Playing, Completed, Backlog }

    public sealed class MuseumEntry
    {
        public string GameKey = "";
        public string Title = "";
        public string ConsoleTag = "";
        public MuseumStatus Status = MuseumStatus.None;
        public int Rating = 0;
        public bool IsShowcase;
        public string Notes = "";
        public long UpdatedUtcTicks = 0;
    }

    public sealed class PlayBoxAchievement
    {
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public int XpReward;
        public bool Unlocked;
        public string ProgressText = "";
        public byte R, G, B;
    }

    public sealed class IdentitySummary
    {
        public int Xp;
        public int Level;
        public int XpInLevel;
        public string RankName = "";
        public int UnlockedCount;
        public int TotalAchievements;
        public List<PlayBoxAchievement> Achievements = new List<PlayBoxAchievement>();
    }

    /// <summary>
    /// The visual tuner's presets, in the order its menu lists them.
    /// </summary>
    public enum VisualPresetId { CrtRetro, PixelPerfect, SmoothImage, EnhancedRes, Performance, Quality }

    public sealed class RaConfig
    {
        public bool Enabled;
        public string Username = "";
        public string ApiKey = "";
    }

    public sealed class RaAchievementItem
    {
        public int Id;
        public string Title = "";
        public string Description = "";
        public int Points;
        public bool Unlocked;
    }

    public sealed class RaSessionInfo
    {
        public int GameId;
        public string GameTitle = "";
        public int TotalCount;
        public int UnlockedCount;
        public int TotalPoints;
        public int EarnedPoints;
        public string SummaryText = "";
        public List<RaAchievementItem> Achievements = new List<RaAchievementItem>();
    }

    /// <summary>
    /// What the program hands to an extension when it loads it.
    /// </summary>
    public interface IPlayBoxHostContext
    {
    }

    /// <summary>
    /// Implemented by the types of an extension DLL; ExtensionsEngine creates each one and calls
    /// OnLoad, and the window calls OnGameLaunch when a game starts.
    /// </summary>
    public interface IPlayBoxExtension
    {
        void OnLoad(IPlayBoxHostContext host);
        void OnGameLaunch(string title, string consoleTag);
    }
}
