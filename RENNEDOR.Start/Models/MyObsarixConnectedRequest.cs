namespace RENNEDOR.Start.Models
{
    public class MyObsarixConnectedRequest
    {
        /// <summary>
        /// Null unless supplied, because no attribute marks it required.
        /// </summary>
        public string AccessToken { get; set; }
    }
}
