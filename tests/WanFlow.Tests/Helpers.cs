/*
 * Test scaffolding shared by the other test classes. Portal starts a PortalServer loaded from
 * seed.json on a loopback port taken from FreePort. It also points Service at that server, clears
 * the token and moves CredentialStore to a fresh temporary path, so a test begins signed out with
 * no saved accounts. Call turns a callback-style Service operation into a blocking result, Ok and
 * SignIn build on Call to assert success, and Eventually polls a condition until a deadline.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CyleNor;
using CyleNor.Functions;
using WanFlow.Portal;
using Xunit;

// Service, MeshClient and the credential store are process-wide static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WanFlow.Tests
{
    /// <summary>A fresh portal stand-in on a free loopback port, with the program pointed at it.</summary>
    public sealed class Portal : IDisposable
    {
        public readonly PortalServer Server;

        public Portal()
        {
            Server = new PortalServer(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            Server.Start("http://127.0.0.1:" + Helpers.FreePort() + "/");
            Service.portal_offical = Server.Url;
            Service.user_token = "";
            // A new GUID folder per Portal keeps credentials saved by one test out of the next
            // one.
            CredentialStore.FilePath = Path.Combine(Path.GetTempPath(), "wanflow-tests-" + Guid.NewGuid().ToString("N"), "credentials.json");
        }

        /// <summary>
        /// Stops only the server; Service.portal_offical keeps the old URL until the next Portal
        /// sets it again.
        /// </summary>
        public void Dispose() { Server.Stop(); }
    }

    public static class Helpers
    {
        public static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, and the listener is stopped at
            // once so the server can bind that number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs a callback-style Service call and returns its one result.</summary>
        public static MsgBase Call(Action<Action<MsgBase>> operation)
        {
            var done = new TaskCompletionSource<MsgBase>();
            // TrySetResult keeps the first answer, so a callback invoked more than once does not
            // throw.
            operation(msg => done.TrySetResult(msg));
            // Fails the test after 15 seconds instead of hanging; Result is read only after Wait
            // has returned true.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(15)), "the call did not answer");
            return done.Task.Result;
        }

        public static void Ok(Action<Action<MsgBase>> operation)
        {
            MsgBase result = Call(operation);
            Assert.True(result.State == MsgState.Susuccess, result.Message);
        }

        public static void SignIn(string account = "admin@example.com", string password = "admin123")
        {
            Ok(cb => Service.UserLogin(cb, account, password));
        }

        public static void Eventually(Func<bool> condition, string what)
        {
            DateTime until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
