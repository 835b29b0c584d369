/*
 * Pairs a success flag with a message describing an operation's outcome.
 */
namespace RENNEDOR.Start.Models
{
    public class ResultViewModel
    {
        public string Message { get; set; }

        public bool Success { get; set; }
    }
}
