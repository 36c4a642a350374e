/*
 * A plain data record of eight string fields, each starting empty rather than null.
 */
namespace LorvaRen
{
    public class HdEngineSpec
    {
        public string Id = "";
        public string Name = "";
        public string Consoles = "";
        public string FolderName = "";
        public string ExeName = "";
        public string GitHubRepo = "";
        public string AssetRegex = "";
        public string OfficialUrl = "";
    }
}
