/*
 * Three languages with explicit values: Japanese 0, English 1, Chinese 2.
 */
namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public enum Language
    {
        Japanese = 0,
        English = 1,
        Chinese = 2
    };
}
