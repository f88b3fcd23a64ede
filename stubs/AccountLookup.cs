// Stand-in for the Windows account lookup (LookupAccountName) behind Env.User.Sid and
// Env.Computer.Sid: Mono's WindowsIdentity has no SIDs. The system account (root) is S-1-5-18;
// the machine gets a stable S-1-5-21-a-b-c SID made from its name, and each other account that
// SID with its uid from /etc/passwd (or a number made from its name) as the relative id.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ZENTAVIK.SELNELIX.PassageDrive
{
    internal static class AccountLookup
    {
        public static string MachineSid()
        {
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
            }
            return string.Format("S-1-5-21-{0}-{1}-{2}", BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8));
        }

        public static string UserSid(WindowsIdentity identity)
        {
            if (identity.IsSystem) return "S-1-5-18";
            string name = Env.AccountName(identity.Name);
            long rid = -1;
            try
            {
                var entry = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(f => f.Length > 2 && f[0] == name);
                if (entry != null) rid = long.Parse(entry[2]);
            }
            catch (Exception)
            {
            }
            if (rid < 0)
            {
                rid = 1000 + (name.Aggregate(17L, (h, c) => (h * 31 + c) % 1000000));
            }
            return MachineSid() + "-" + rid;
        }
    }
}
