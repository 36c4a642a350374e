using System.Runtime.InteropServices;

namespace LorvaRen
{
    /// <summary>
    /// The shell's FileOpenDialog coclass; LibraryHelper casts it to its IFileOpenDialog.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    internal class FileOpenDialogRCW
    {
    }
}
