/*
 * Signals invalid dimensions as a WsiException, with or without a message.
 */
namespace Obsarix.Lib.Wsi
{
    public class InvalidDimensionsException : WsiException
    {
        public InvalidDimensionsException(): base()
        {
        }

        public InvalidDimensionsException(string message): base(message)
        {
        }


    }
}
