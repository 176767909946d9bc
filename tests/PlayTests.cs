/*
 * Runs a login server on a loopback port chosen by the OS and checks that LoginCheck maps each
 * server answer to the matching Result. The server starts once, when Port is first read, from an
 * accounts file in a fresh folder, so all tests here share it and its per-login state. Other tests
 * cover finding the login server in ini files and keeping logins in the shared settings.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NordeVan.Stubs;
using Xunit;

namespace NordeVan
{
    public class PlayTests
    {
        static readonly int Port = StartLoginServer();

        static int StartLoginServer()
        {
            // Each line holds a login and password, optionally followed by a flag; the tests
            // expect "banned" to give Blocked and "ip" to give RestrictedIp.
            string accounts = Path.Combine(Home.NewDir(), "accounts.txt");
            File.WriteAllLines(accounts, new[] { "player secret", "rude secret banned", "abroad secret ip", "guesser secret" });
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The key is made on this thread: Mono may fail to load a type ("Method has zero rva")
            // when two threads first touch BouncyCastle at once.
            var rsa = LoginServer.KeyPair();
            // A background thread, so the endless serve loop does not keep the test process alive.
            new Thread(() => LoginServer.Serve(listener, rsa, accounts)) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static LoginCheck.Result Check(string login, string password)
        {
            string why;
            return LoginCheck.Check("127.0.0.1", Port, login, password, out why);
        }

        [Fact]
        public void LoginCheckGivesTheServersAnswer()
        {
            Assert.Equal(LoginCheck.Result.Ok, Check("player", "secret"));
            Assert.Equal(LoginCheck.Result.WrongPassword, Check("player", "wrong"));
            Assert.Equal(LoginCheck.Result.WrongPassword, Check("nobody", "secret"));
            Assert.Equal(LoginCheck.Result.Blocked, Check("rude", "secret"));
            Assert.Equal(LoginCheck.Result.RestrictedIp, Check("abroad", "secret"));
        }

        [Fact]
        public void FourthTryAfterThreeWrongPasswordsIsTooManyAttempts()
        {
            // Only this test uses "guesser", so no other test adds to its failed tries; the right
            // password on the fourth try is still expected to be refused.
            for (int i = 0; i < 3; i++) Assert.Equal(LoginCheck.Result.WrongPassword, Check("guesser", "wrong"));
            Assert.Equal(LoginCheck.Result.TooManyAttempts, Check("guesser", "secret"));
        }

        [Fact]
        public void ClosedPortIsUnreachable()
        {
            string why;
            Assert.Equal(LoginCheck.Result.Unreachable, LoginCheck.Check("127.0.0.1", UpdateTests.FreePort(), "player", "secret", out why));
            Assert.NotEqual("", why);
        }

        [Fact]
        public void LoginServerFallsBackBetweenTheIniFilesAndPorts()
        {
            string host;
            int port;
            string dir = Home.NewDir();
            // An empty folder has neither ini file, so no server is found.
            Assert.False(LoginCheck.LoginServer(dir, out host, out port));

            File.WriteAllText(Path.Combine(dir, "belrorio.ini"), "[Client]\nServerAddr = login.test\n");
            Assert.True(LoginCheck.LoginServer(dir, out host, out port));
            Assert.Equal("login.test", host);
            // belrorio.ini names no port, so 2106 is the expected default.
            Assert.Equal(2106, port);

            // With both files present the MistGuard.ini values win; the inline ";" comment is
            // stripped from the host, and a NewLoginPort of 0 falls back to LoginPort.
            File.WriteAllText(Path.Combine(dir, "MistGuard.ini"), "RedirectHost=guard.test ; inline\nNewLoginPort=0\nLoginPort=2200\n");
            Assert.True(LoginCheck.LoginServer(dir, out host, out port));
            Assert.Equal("guard.test", host);
            Assert.Equal(2200, port);
        }

        [Fact]
        public void AccountsKeepOrForgetPasswords()
        {
            Home.Use();
            Account.Save("Hero", "pass", true);
            Account.Save("Other", "word", false);
            // A save with an empty login is expected to be dropped, and the lookups below ignore
            // letter case.
            Account.Save("", "none", true);
            Assert.Equal(new[] { "Hero", "Other" }, Account.Logins);
            Assert.Equal("pass", Account.PasswordOf("hero"));
            Assert.Equal("", Account.PasswordOf("Other"));

            Account.Save("Hero", "pass", false);
            Assert.Equal("", Account.PasswordOf("Hero"));
            Account.Forget("HERO");
            Assert.Equal(new[] { "Other" }, Account.Logins);
            Account.Forget("Other");
        }
    }
}
