using System;

namespace Assemble.Desktop.Login.Models
{
    /// <summary>
    /// The site (URI) and the user to sign in with; equal params name the same sign-in
    /// </summary>
    public class LoginParams : IEquatable<LoginParams>
    {
        public string URI { get; set; }
        public string UserName { get; set; }

        public bool Equals(LoginParams other) => other != null && URI == other.URI && UserName == other.UserName;
        public override bool Equals(object obj) => Equals(obj as LoginParams);
        public override int GetHashCode() => (URI, UserName).GetHashCode();
    }
}
