// The "s" authentication of CommunicationIOAuthenticator and the password hashing of MUtilities.
// Both ends prove knowledge of the salted password without sending it:
//   client -> {authType "s", user, cnonce}
//   server -> {salt, i, snonce}                (the salt and iteration count stored for that user)
//   client -> {proof = HMAC(key, "client"+cnonce+snonce)}   key = PBKDF2(pre-hashed password, salt, i)
//   server -> {verifier = HMAC(key, "server"+cnonce+snonce)} when the proof matched
// The server's ioParameters hold what MUtilities.HashLocalUserParameters makes (localUsername, salt, saltedPw, i,
// localEnabled); the client's hold "user" and either "password" or the pre-hashed "saltedPw".
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// A state machine driven by step. The client goes 0→1 on its first Pack, 1→2 on Unpack of the
    /// salt message and 2→3 on Pack of the proof. The server goes 0→1 on Unpack of the hello, 1→2
    /// on Pack of the salt and 2→3 on Unpack of the proof. Pack and Unpack must alternate in that
    /// order; calls out of turn return null or change nothing.
    /// </summary>
    internal sealed class SecureHandshake : IHandshakeHandler, IDisposable
    {
        private readonly PasswordHasher hasher = new PasswordHasher();
        private bool isClient;
        private ArgMap parameters;
        private int step;
        private string clientNonce;
        private string serverNonce;
        /// <summary>
        /// The derived 32-byte key on the client, or the stored saltedPw bytes on the server; the
        /// two must be equal for the proofs to match. Dispose clears it.
        /// </summary>
        private byte[] key;
        private bool complete;
        private bool authentic;

        void IHandshakeHandler.InitLocalContext(bool isClient, ArgMap ioParameters)
        {
            this.isClient = isClient;
            parameters = ioParameters ?? new ArgMap();
        }

        ArgMap IHandshakeHandler.Pack()
        {
            if (complete)
            {
                return null;
            }

            if (isClient)
            {
                if (step == 0)
                {
                    step = 1;
                    clientNonce = PasswordHasher.NewNonce();
                    return new ArgMap { { "authType", "s" }, { "user", parameters.GetString("user") }, { "cnonce", clientNonce } };
                }

                if (step == 2)
                {
                    step = 3;
                    return new ArgMap { { "proof", Prove("client") } };
                }

                return null;
            }

            if (step == 1)
            {
                step = 2;
                serverNonce = PasswordHasher.NewNonce();
                // A missing salt goes out as empty and a missing i as 16, the same defaults the
                // client applies when reading them.
                return new ArgMap { { "salt", parameters.GetString("salt", string.Empty) }, { "i", parameters.GetInt("i", 16) }, { "snonce", serverNonce } };
            }

            if (step == 3)
            {
                complete = true;
                // complete is set either way, so the server's IsAuthentic reflects the proof check
                // made in Unpack.
                return authentic ? new ArgMap { { "verifier", Prove("server") } } : new ArgMap { { "error", "Authentication failed" } };
            }

            return null;
        }

        void IHandshakeHandler.Unpack(ArgMap message)
        {
            if (isClient)
            {
                if (step == 1)
                {
                    serverNonce = message.GetString("snonce");
                    string password = parameters.GetString("password");
                    // A plain password is pre-hashed here the same way PreHashPassword does it, so
                    // the client may hold either the password or its pre-hash and derive the same
                    // key.
                    string preHashed = password != null ? hasher.PreHashPassword(password) : parameters.GetString("saltedPw", string.Empty);
                    key = PasswordHasher.Derive(Encoding.UTF8.GetBytes(preHashed), message.GetString("salt", string.Empty), message.GetInt("i", 16));
                    // A reply without snonce ends the handshake at step 4 with authentic still
                    // false.
                    step = serverNonce == null ? 4 : 2;
                    complete = serverNonce == null;
                }
                else if (step == 3)
                {
                    // Compares the server's verifier with the one this side computes from the same
                    // key and nonces; a missing verifier, as in an error reply, never matches.
                    authentic = string.Equals(message.GetString("verifier"), Prove("server"), StringComparison.Ordinal);
                    complete = true;
                }

                return;
            }

            if (step == 0)
            {
                clientNonce = message.GetString("cnonce");
                // The user must match localUsername exactly, local login must not be disabled, and
                // a cnonce must be present; otherwise key stays null and the proof check fails.
                bool known = parameters.GetBool("localEnabled", true) && clientNonce != null
                    && string.Equals(parameters.GetString("localUsername"), message.GetString("user"), StringComparison.Ordinal);
                // saltedPw is taken only when it is stored as a byte[]; any other type gives a
                // null key and so a failed proof.
                key = known ? parameters.Get("saltedPw") as byte[] : null;
                step = 1;
            }
            else if (step == 2)
            {
                // The key != null test keeps an unknown user from passing with the empty string
                // that Prove returns for a null key.
                authentic = key != null && string.Equals(message.GetString("proof"), Prove("client"), StringComparison.Ordinal);
                step = 3;
            }
        }

        bool IHandshakeHandler.IsComplete()
        {
            return complete;
        }

        bool IHandshakeHandler.IsAuthentic()
        {
            return authentic;
        }

        public void Dispose()
        {
            if (key != null)
            {
                Array.Clear(key, 0, key.Length);
                key = null;
            }
        }

        private string Prove(string side)
        {
            if (key == null)
            {
                return string.Empty;
            }

            using (var hmac = new HMACSHA256(key))
            {
                // The side label makes the client's and server's values differ, so a proof cannot
                // be echoed back as a verifier.
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(side + clientNonce + serverNonce)));
            }
        }
    }

    /// <summary>Salts and stretches passwords for the "s" authentication.</summary>
    internal sealed class PasswordHasher
    {
        /// <summary>A new random salt on every read.</summary>
        public string Salt
        {
            get { return NewNonce(); }
        }

        /// <summary>The stretched key for a password: PBKDF2 over the password (pre-hashed first when asked).</summary>
        public byte[] PasswordToBytes(SecureString password, string salt, int iterations, bool preHash)
        {
            // The password is copied to unmanaged memory, which the finally block zeroes and frees
            // even if derivation throws.
            IntPtr plain = Marshal.SecureStringToGlobalAllocUnicode(password);
            try
            {
                string text = Marshal.PtrToStringUni(plain);
                return Derive(Encoding.UTF8.GetBytes(preHash ? PreHashPassword(text) : text), salt, iterations);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(plain);
            }
        }

        /// <summary>The password as a client may keep it: base64 of its SHA-256.</summary>
        public string PreHashPassword(string password)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
            }
        }

        internal static byte[] Derive(byte[] secret, string salt, int iterations)
        {
            // The salt is padded with '=' to at least 8 characters because Rfc2898DeriveBytes
            // rejects shorter salts, so "" becomes "========". Iterations below 1 are raised to 1.
            using (var pbkdf2 = new Rfc2898DeriveBytes(secret, Encoding.UTF8.GetBytes(salt.PadRight(8, '=')), Math.Max(1, iterations)))
            {
                return pbkdf2.GetBytes(32);
            }
        }

        internal static string NewNonce()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            // 16 random bytes give a 24-character base64 string.
            return Convert.ToBase64String(bytes);
        }
    }
}
