// Stand-in for Google sign-in (a sign-in service, not rebuilt): gives the user key an access
// token at once, without a browser or an account.
using System;

namespace Google.Apis.Auth
{
    public static class GoogleSignIn
    {
        public static string SignIn(string userKey)
        {
            return "stand-in-" + userKey + "-" + Guid.NewGuid().ToString("N");
        }
    }
}
