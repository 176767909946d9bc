// Stand-in for the game's login server, for trying and testing the launcher's login check on
// 127.0.0.1. It speaks the login protocol from the server's side as LoginCheck.cs speaks it from
// the client's, with its own RSA key pair, and answers from accounts.txt
// ("login password [banned|ip]"). It uses BouncyCastle directly, not the launcher's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace NordeVan.Stubs
{
    internal static class LoginServer
    {
        // The same placeholder of 16 zero bytes as LoginCheck's StaticKey.
        static readonly byte[] StaticKey = new byte[16];
        static readonly SecureRandom Random = new SecureRandom();
        // Wrong passwords in a row for each login.
        static readonly Dictionary<string, int> Failures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2106;
            string accounts = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("login server stand-in on 127.0.0.1:" + port + ", accounts in " + accounts);
            Serve(listener, KeyPair(), accounts);
        }

        /// <summary>The server's RSA key pair, 1024 bits with e = 65537 as the client expects.</summary>
        public static AsymmetricCipherKeyPair KeyPair()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), Random, 1024, 80));
            return generator.GenerateKeyPair();
        }

        /// <summary>Answers every connection on its own thread, for as long as the listener lives.</summary>
        public static void Serve(TcpListener listener, AsymmetricCipherKeyPair rsa, string accounts)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(delegate()
                {
                    try
                    {
                        using (client) Session(client.GetStream(), rsa, accounts);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("connection dropped: " + ex.Message);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        static void Session(Stream s, AsymmetricCipherKeyPair rsa, string accounts)
        {
            byte[] key = new byte[16];
            Random.NextBytes(key);
            int session = Random.NextInt();

            // Init: id 0, session id at 1, protocol revision at 5, the scrambled modulus at 9 and
            // the session key at 153; the XOR pass keeps its key at the length less 8.
            byte[] init = new byte[184];
            BitConverter.GetBytes(session).CopyTo(init, 1);
            BitConverter.GetBytes(0xc621).CopyTo(init, 5);
            byte[] modulus = ((RsaKeyParameters)rsa.Public).Modulus.ToByteArrayUnsigned();
            Scramble(modulus);
            modulus.CopyTo(init, 9);
            key.CopyTo(init, 153);
            EncXorPass(init, Random.NextInt());
            Crypt(StaticKey, init, 0, init.Length, true);
            s.Write(new byte[] { (byte)(init.Length + 2), (byte)((init.Length + 2) >> 8) }, 0, 2);
            s.Write(init, 0, init.Length);

            byte[] gg = Receive(s, key);
            if (gg[0] != 0x07 || BitConverter.ToInt32(gg, 1) != session) return;
            byte[] ggReply = new byte[5];
            ggReply[0] = 0x0B;
            BitConverter.GetBytes(session).CopyTo(ggReply, 1);
            Send(s, key, ggReply);

            byte[] auth = Receive(s, key);
            if (auth[0] != 0x00) return;
            RsaEngine engine = new RsaEngine();
            engine.Init(false, rsa.Private);
            byte[] plain = engine.ProcessBlock(auth, 1, 128);
            byte[] block = new byte[128];
            plain.CopyTo(block, 128 - plain.Length);
            string login = Encoding.ASCII.GetString(block, 94, 14).TrimEnd('\0');
            string password = Encoding.ASCII.GetString(block, 108, 16).TrimEnd('\0');

            int reason = Reason(accounts, login, password);
            lock (Failures)
            {
                int wrong;
                Failures.TryGetValue(login, out wrong);
                if (wrong >= 3)
                {
                    // Three wrong passwords in a row: this connection is closed without a word.
                    Failures.Remove(login);
                    Console.WriteLine(login + ": too many attempts, closed");
                    return;
                }
                if (reason == 0x02) Failures[login] = wrong + 1;
                else Failures.Remove(login);
            }
            Console.WriteLine(login + ": " + (reason == 0 ? "LoginOk" : "LoginFail 0x" + reason.ToString("x2")));
            byte[] reply = new byte[9];
            if (reason == 0)
            {
                reply[0] = 0x03;
                Random.NextBytes(reply, 1, 8);
            }
            else
            {
                reply[0] = 0x01;
                BitConverter.GetBytes(reason).CopyTo(reply, 1);
            }
            Send(s, key, reply);
        }

        /// <summary>0 for a good login, else the LoginFail reason.</summary>
        static int Reason(string accounts, string login, string password)
        {
            foreach (string line in File.ReadAllLines(accounts))
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2 || f[0].StartsWith("#") || !string.Equals(f[0], login, StringComparison.OrdinalIgnoreCase)) continue;
                if (f[1] != password) return 0x02;
                if (f.Contains("banned")) return 0x04;
                if (f.Contains("ip")) return 0x16;
                return 0;
            }
            return 0x02;
        }

        // ------------------------------------------------------------ frames

        static byte[] Receive(Stream s, byte[] key)
        {
            byte[] header = ReadFully(s, 2);
            byte[] body = ReadFully(s, (header[0] | header[1] << 8) - 2);
            Crypt(key, body, 0, body.Length, false);
            // The last word is the XOR of all the others, so all of them XOR to zero.
            uint check = 0;
            for (int i = 0; i + 4 <= body.Length; i += 4) check ^= BitConverter.ToUInt32(body, i);
            if (check != 0) throw new IOException("bad checksum");
            return body;
        }

        static byte[] ReadFully(Stream s, int n)
        {
            if (n <= 0) throw new IOException("bad packet size " + n);
            byte[] buffer = new byte[n];
            for (int off = 0, r; off < n; off += r)
                if ((r = s.Read(buffer, off, n - off)) <= 0) throw new IOException("closed");
            return buffer;
        }

        /// <summary>Pads with room for the checksum, adds it and encrypts, as LoginCheck.Send does.</summary>
        static void Send(Stream s, byte[] key, byte[] data)
        {
            int len = data.Length + 4;
            len += (8 - len % 8) % 8;
            byte[] buffer = new byte[len + 2];
            buffer[0] = (byte)(len + 2);
            buffer[1] = (byte)((len + 2) >> 8);
            data.CopyTo(buffer, 2);
            uint check = 0;
            for (int i = 0; i < len - 4; i += 4) check ^= BitConverter.ToUInt32(buffer, 2 + i);
            BitConverter.GetBytes(check).CopyTo(buffer, 2 + len - 4);
            Crypt(key, buffer, 2, len, true);
            s.Write(buffer, 0, buffer.Length);
        }

        /// <summary>Blowfish ECB with each 32-bit half read little-endian, as the protocol has it.</summary>
        static void Crypt(byte[] key, byte[] data, int offset, int length, bool encrypt)
        {
            BlowfishEngine engine = new BlowfishEngine();
            engine.Init(encrypt, new KeyParameter(key));
            for (int i = offset; i < offset + length; i += 8)
            {
                Array.Reverse(data, i, 4);
                Array.Reverse(data, i + 4, 4);
                engine.ProcessBlock(data, i, data, i);
                Array.Reverse(data, i, 4);
                Array.Reverse(data, i + 4, 4);
            }
        }

        /// <summary>The inverse of LoginCheck.DecXorPass: a running key over the words from 4 on.</summary>
        static void EncXorPass(byte[] raw, int key)
        {
            uint runningKey = (uint)key;
            int i = 4;
            for (; i < raw.Length - 8; i += 4)
            {
                uint word = BitConverter.ToUInt32(raw, i);
                runningKey += word;
                BitConverter.GetBytes(word ^ runningKey).CopyTo(raw, i);
            }
            BitConverter.GetBytes(runningKey).CopyTo(raw, i);
        }

        /// <summary>The inverse of LoginCheck.Unscramble: its steps undone in reverse order.</summary>
        static void Scramble(byte[] m)
        {
            for (int i = 0; i < 4; i++)
            {
                byte t = m[i]; m[i] = m[0x4D + i]; m[0x4D + i] = t;
            }
            for (int i = 0; i < 0x40; i++) m[i] ^= m[0x40 + i];
            for (int i = 0; i < 4; i++) m[0x0D + i] ^= m[0x34 + i];
            for (int i = 0; i < 0x40; i++) m[0x40 + i] ^= m[i];
        }
    }
}
