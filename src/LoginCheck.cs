/*
 * Checks a login and password against the login server before the game starts, using a single TCP
 * connection that runs the handshake only as far as the authentication reply. Check connects with
 * a timeout and decrypts the init frame with the static Blowfish key. From that frame it takes the
 * session id, the RSA modulus and a session Blowfish key, then sends two frames encrypted with the
 * session key: a session echo and the RSA-encrypted credential block. Fail maps non-success
 * replies to a Result. LoginServer and Ini read a host and port from ini files in a system
 * directory, and a caller can pass them to Check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace NordeVan
{
    /// <summary>
    /// Pre-flight lobby authentication over the same login protocol the
    /// client speaks (RSA auth over a Blowfish-encrypted connection).
    ///
    /// Only this one TCP connection is made.
    /// </summary>
    internal static class LoginCheck
    {
        public enum Result
        {
            Ok,
            WrongPassword,
            Blocked,          // banned / suspended / security block
            RestrictedIp,
            ServerError,
            TooManyAttempts,  // connection dropped by the server
            Unreachable,
        }

        // Placeholder: set the protocol's 16-byte static Blowfish key.
        static readonly byte[] StaticKey = new byte[16];

        /// <summary>
        /// Returns one Result and fills detail with a short reason: host:port on timeout, an
        /// exception message, or a packet id plus reason code. The socket is closed in finally on
        /// every path, including the early returns.
        /// </summary>
        public static Result Check(string host, int port, string login,
                                   string password, out string detail)
        {
            detail = "";
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult r = c.BeginConnect(Dns.GetHostAddresses(host), port,
                                                null, null);
                // Waits at most 8 seconds for the connect; on timeout the pending connect is
                // abandoned and finally closes the client.
                if (!r.AsyncWaitHandle.WaitOne(8000))
                {
                    detail = host + ":" + port + " timeout";
                    return Result.Unreachable;
                }
                c.EndConnect(r);
                // Reads and writes that run past 10 seconds raise IOException, which the catch
                // below reports as Unreachable.
                c.SendTimeout = c.ReceiveTimeout = 10000;
                NetworkStream s = c.GetStream();

                var init = ReadFrame(s);
                // The XOR pass must run after the Blowfish pass and before any field is read,
                // since it rewrites the words the fields sit in.
                Blowfish.Apply(new Blowfish.Key(StaticKey), init, 0, init.Length,
                               false);
                DecXorPass(init);
                if (init[0] != 0x00)
                {
                    detail = "Init";
                    return Result.ServerError;
                }
                // Decrypted init layout as read here: session id at bytes 1..4, scrambled modulus
                // at 9..136, session Blowfish key at 153..168.
                int sessionId = BitConverter.ToInt32(init, 1);
                var modulus = new byte[128];
                Array.Copy(init, 9, modulus, 0, 128);
                Unscramble(modulus);
                var newKey = new byte[16];
                Array.Copy(init, 153, newKey, 0, 16);
                var key = new Blowfish.Key(newKey);

                // Packet id 0x07 with the session id in bytes 1..4 and the rest zero; Send adds
                // the padding and checksum.
                var gg = new byte[17];
                gg[0] = 0x07;
                BitConverter.GetBytes(sessionId).CopyTo(gg, 1);
                Send(s, key, gg);

                var resp = Recv(s, key);
                // Any reply other than 0x0B stops the check with Fail's mapping.
                if (resp[0] != 0x0B)
                    return Fail(resp, out detail);

                // RequestAuthLogin: the data sits on the right edge of a
                // 128-byte RSA block.
                var block = new byte[128];
                // Longer logins and passwords are cut to 14 and 16 bytes with no error; shorter
                // ones leave zero bytes after them.
                block[91] = 36;
                byte[] l = System.Text.Encoding.ASCII.GetBytes(login);
                byte[] p = System.Text.Encoding.ASCII.GetBytes(password);
                Array.Copy(l, 0, block, 94, Math.Min(14, l.Length));
                Array.Copy(p, 0, block, 108, Math.Min(16, p.Length));

                // Byte 0 (the packet id) stays zero, the RSA output fills bytes 1..128 and the
                // tail stays zero.
                var al = new byte[156];
                Rsa(modulus, block).CopyTo(al, 1);
                // Wipes the plaintext credentials once only the encrypted copy is needed.
                Array.Clear(block, 0, block.Length);
                Send(s, key, al);

                resp = Recv(s, key);
                if (resp[0] == 0x03 || resp[0] == 0x04)
                    return Result.Ok;
                return Fail(resp, out detail);
            }
            catch (EndOfStreamException)
            {
                // ReadFully throws this when the server closes the stream mid-read, which is
                // reported as the server dropping the connection.
                return Result.TooManyAttempts;
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                detail = ex.Message;
                return Result.Unreachable;
            }
            finally { c.Close(); }
        }

        static Result Fail(byte[] p, out string detail)
        {
            // Reason is the little-endian int after the id, or -1 if the packet is shorter than 5
            // bytes; for example 01 02 00 00 00 gives detail "0x01 2" and WrongPassword.
            int reason = p.Length >= 5 ? BitConverter.ToInt32(p, 1) : -1;
            detail = "0x" + p[0].ToString("x2") + " " + reason;
            if (p[0] == 0x02) return Result.Blocked;         // AccountKicked
            if (p[0] != 0x01) return Result.ServerError;     // LoginFail
            switch (reason)
            {
                case 0x02: case 0x03:
                    return Result.WrongPassword;
                case 0x04: case 0x06: case 0x15: case 0x28:
                    return Result.Blocked;
                case 0x16:
                    return Result.RestrictedIp;
                default:
                    return Result.ServerError;
            }
        }

        // ------------------------------------------------------------ frames

        /// <summary>Reads one length-prefixed packet and returns its body.</summary>
        static byte[] ReadFrame(Stream s)
        {
            var hdr = ReadFully(s, 2);
            // The little-endian length counts its own 2 bytes, so a header of 1A 00 means a
            // 24-byte body; lengths under 3 are rejected.
            int n = (hdr[0] | hdr[1] << 8) - 2;
            if (n <= 0 || n > 65536)
                throw new IOException("bad packet size " + n);
            return ReadFully(s, n);
        }

        static byte[] ReadFully(Stream s, int n)
        {
            var buf = new byte[n];
            int off = 0;
            while (off < n)
            {
                int r = s.Read(buf, off, n - off);
                // A zero-byte read means the peer closed the stream before the full count arrived.
                if (r <= 0) throw new EndOfStreamException();
                off += r;
            }
            return buf;
        }

        static byte[] Recv(Stream s, Blowfish.Key key)
        {
            var raw = ReadFrame(s);
            Blowfish.Apply(key, raw, 0, raw.Length, false);
            // Unlike the init frame, later frames get no XOR pass.
            return raw; // raw[0] is the packet id
        }

        static void Send(Stream s, Blowfish.Key key, byte[] data)
        {
            // Pad to a multiple of 8 with room for a XOR checksum, then
            // encrypt the body.
            int len = data.Length + 4;
            // Example: 17 data bytes plus 4 gives 21, padded to 24, so the frame is 26 bytes with
            // header 1A 00. The checksum XORs the five words before the last 4 bytes and is stored
            // in those last 4 bytes.
            len += (8 - len % 8) % 8;

            var buf = new byte[len + 2];
            buf[0] = (byte)(len + 2);
            buf[1] = (byte)((len + 2) >> 8);
            Array.Copy(data, 0, buf, 2, data.Length);

            uint checksum = 0;
            for (int i = 0; i < len - 4; i += 4)
                checksum ^= BitConverter.ToUInt32(buf, 2 + i);
            BitConverter.GetBytes(checksum).CopyTo(buf, 2 + len - 4);

            // Only the body is encrypted; the length header stays plain.
            Blowfish.Apply(key, buf, 2, len, true);
            s.Write(buf, 0, buf.Length);
        }

        // ------------------------------------------------------- GameCrypt

        /// <summary>XOR pass applied to the init packet after decryption.</summary>
        static void DecXorPass(byte[] raw)
        {
            int n = raw.Length;
            // The running key comes from the word 8 bytes before the end. Words are decoded
            // backward from n-12 down to offset 4, and the key drops by each decoded word. Bytes
            // 0..3 and the last 8 bytes are left as they are.
            uint runningKey = BitConverter.ToUInt32(raw, n - 8);
            for (int i = n - 12; i >= 4; i -= 4)
            {
                uint word = BitConverter.ToUInt32(raw, i) ^ runningKey;
                runningKey -= word;
                BitConverter.GetBytes(word).CopyTo(raw, i);
            }
        }

        /// <summary>Unscrambles the RSA modulus sent by the server.</summary>
        static void Unscramble(byte[] m)
        {
            // Works in place on the 128-byte array. It XORs the upper half with the lower half,
            // patches 4 bytes at 0x0D from 0x34, XORs the lower half with the upper half, then
            // swaps bytes 0..3 with 0x4D..0x50.
            for (int i = 0; i < 0x40; i++) m[0x40 + i] ^= m[i];
            for (int i = 0; i < 4; i++) m[0x0D + i] ^= m[0x34 + i];
            for (int i = 0; i < 0x40; i++) m[i] ^= m[0x40 + i];
            for (int i = 0; i < 4; i++)
            {
                byte t = m[i]; m[i] = m[0x4D + i]; m[0x4D + i] = t;
            }
        }

        /// <summary>Raw textbook RSA: block^e mod n with e = 65537,
        /// both sides big-endian on the wire.</summary>
        static byte[] Rsa(byte[] modulus, byte[] block)
        {
            var n = new BigInteger(BigEndian(modulus));
            var c = BigInteger.ModPow(new BigInteger(BigEndian(block)),
                                      65537, n).ToByteArray();
            var outb = new byte[128];
            // ToByteArray is little-endian and may carry an extra sign byte at index 128, which
            // this loop drops. Results shorter than 128 bytes are right-aligned behind leading
            // zeros.
            for (int i = 0; i < 128 && i < c.Length; i++)
                outb[127 - i] = c[i];
            return outb;
        }

        /// <summary>Big-endian wire bytes to the little-endian layout
        /// BigInteger expects, with a trailing 0x00 so the value is
        /// positive.</summary>
        static byte[] BigEndian(byte[] b)
        {
            var r = new byte[b.Length + 1];
            for (int i = 0; i < b.Length; i++) r[i] = b[b.Length - 1 - i];
            return r;
        }

        // ---------------------------------------------------------- server

        /// <summary>Host and new-login port from the game's own config.</summary>
        public static bool LoginServer(string systemDir, out string host,
                                       out int port)
        {
            // The host comes from RedirectHost in MistGuard.ini and falls back to ServerAddr in
            // belrorio.ini.
            host = Ini(Path.Combine(systemDir, "MistGuard.ini"), "RedirectHost");
            if (string.IsNullOrEmpty(host))
                host = Ini(Path.Combine(systemDir, "belrorio.ini"), "ServerAddr");
            int p;
            string v = Ini(Path.Combine(systemDir, "MistGuard.ini"),
                           "NewLoginPort");
            string v2 = Ini(Path.Combine(systemDir, "MistGuard.ini"),
                            "LoginPort");
            // NewLoginPort wins if it is a positive integer, then LoginPort; otherwise 2106.
            port = int.TryParse(v, out p) && p > 0 ? p
                 : int.TryParse(v2, out p) && p > 0 ? p : 2106;
            // Port is always set, but false is returned when neither file yields a host.
            return !string.IsNullOrEmpty(host);
        }

        /// <summary>
        /// Returns the trimmed value of the first line whose key matches, ignoring case, with text
        /// after ';' removed. Sections are not tracked, so a key in any section can match. Returns
        /// null if the key is absent or the file cannot be read.
        /// </summary>
        static string Ini(string file, string key)
        {
            try
            {
                foreach (var raw in File.ReadAllLines(file))
                {
                    var line = raw.Trim();
                    int c = line.IndexOf(';');
                    if (c >= 0) line = line.Substring(0, c).Trim(); // inline
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    if (string.Equals(line.Substring(0, eq).Trim(), key,
                                      StringComparison.OrdinalIgnoreCase))
                        return line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
