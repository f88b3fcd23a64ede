/*
 * Nine user shell folders numbered 0 to 8, Downloads first and Documents last.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public enum UserShellFolder
    {
        Downloads = 0,
        SavedGames,
        Contacts,
        Desktop,
        Favorites,
        Music,
        Pictures,
        Videos,
        Documents
    }
}
