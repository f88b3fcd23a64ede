//------------------------------------------------------------------------------
// Strongly typed access to Resources_ja_JP.resx, in the form the resource designer writes.
//------------------------------------------------------------------------------
namespace ZENTAVIK.SELNELIX.PassageDrive.Properties
{
    internal class Resources_ja_JP
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources_ja_JP", typeof(Resources_ja_JP).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
