/*
 * Parameterless callback type with no result, held in AppSettings.SaveSettings for saving.
 */
namespace RalvoVo
{
    public delegate void SaveFunction();
}
