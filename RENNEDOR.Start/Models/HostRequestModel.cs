/*
 * Request model that pairs a method string with a domain string.
 */
namespace RENNEDOR.Start.Models
{
    public class HostRequestModel
    {
        public string Method { get; set; }
        public string Domain { get; set; }

    }
}
