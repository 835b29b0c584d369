/*
 * Request body holding an array of path-or-uid strings.
 */
using System.ComponentModel.DataAnnotations;

namespace RENNEDOR.Start.Models
{
    public class ImagesInfoParameters
    {
        public string[] PathOrUids { get; set; }
    }
}
