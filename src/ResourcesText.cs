/*
 * Returns the resource string for keyWord from the Japanese set when lang is Japanese, otherwise
 * from the default set; ResourceManager yields null for an unknown key.
 */
using System.Text;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    public static class ResourcesText
    {
        public static string GetResourcesText(Language lang, string keyWord)
        {
            string status = string.Empty;

            if (lang == Language.Japanese)
                status = ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources_ja_JP.ResourceManager.GetString(keyWord);
            else
                status = ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources.ResourceManager.GetString(keyWord);

            return status;
        }
    }
}
