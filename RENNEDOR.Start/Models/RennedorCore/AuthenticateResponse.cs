/*
 * Plain data holder for an authentication result: whether it succeeded, why not, the session id,
 * and the user's identity and suspension state.
 */
namespace RENNEDOR.Start.Models.RennedorCore
{

    public class AuthenticateResponse
    {
        public string Username { set; get; }
        public bool Success { set; get; }
        public string SessionId { set; get; }
        public string Reason { set; get; }
        public string Email { set; get; }
        public string FirstName { set; get; }
        public string LastName { set; get; }
        public bool Suspended { set; get; }
    }
}
