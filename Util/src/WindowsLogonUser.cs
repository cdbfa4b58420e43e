using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Util
{
    /// <summary>
    /// The user logged on to this machine. SharedSecret, the password of that user's vault, comes
    /// from the account's identity: the same user gets the same value each time, another user
    /// another one. It is short (12 characters), as the vault's rescue trailer holds it, encrypted,
    /// in at most 255 bytes beside the e-mail, question and answer.
    /// </summary>
    public class WindowsLogonUser
    {
        public string SharedSecret
        {
            get
            {
                var account = WindowsIdentity.GetCurrent().Name + "@" + Environment.MachineName;
                using (var sha = SHA256.Create())
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(account)), 0, 9);
            }
        }
    }
}
