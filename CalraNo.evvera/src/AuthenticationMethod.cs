/*
 * Names the client's sign-in methods; None has the value zero.
 */
namespace CalraNo.evvera
{
    public enum AuthenticationMethod
    {
        None,
        B2C = 1,
        APIUser = 2,
    }
}
