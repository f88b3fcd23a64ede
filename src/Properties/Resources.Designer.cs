//------------------------------------------------------------------------------
// Strongly typed access to Resources.resx, in the form the resource designer writes.
//------------------------------------------------------------------------------
namespace ZENTAVIK.SELNELIX.PassageDrive.Properties
{
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("ZENTAVIK.SELNELIX.PassageDrive.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
