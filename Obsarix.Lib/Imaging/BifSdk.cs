/*
 * Declares an empty BifSdk class with only a parameterless constructor.
 */
namespace Obsarix.Lib.Imaging
{
    public class BifSdk
    {
        public BifSdk()
        {
        }
    }
}
