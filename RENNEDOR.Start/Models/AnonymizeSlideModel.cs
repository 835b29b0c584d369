/*
 * Request model with a required path and a flag for keeping an original copy, which is true unless
 * set.
 */
using System.ComponentModel.DataAnnotations;

namespace RENNEDOR.Start.Models
{
    public class AnonymizeSlideModel
    {
        [Required]
        public string Path { get; set; }
        public bool KeepCopyOriginal { get; set; } = true;
    }
}
