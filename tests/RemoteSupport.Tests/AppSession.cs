using System;
using System.IO;
using AndroidDevice;
using Newtonsoft.Json.Linq;

namespace RemoteSupport.Tests
{
    /// <summary>
    /// The service stand-in and the app on a phone with its own data folder, driven as a user types
    /// commands on the device.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        public readonly TestServer Server;
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
        public string Screen;
        Phone Phone;

        AppSession(Action<JObject> change)
        {
            Server = TestServer.Start(change);
            Restart();
        }

        public static AppSession Start(Action<JObject> change = null)
        {
            return new AppSession(change);
        }

        /// <summary>A new start of the app on the same phone (its saved preferences stay).</summary>
        public string Restart()
        {
            Phone = new Phone(DataDir);
            return Screen = Phone.Start();
        }

        public bool Ended { get { return Phone.Ended; } }

        public string Do(params string[] commands)
        {
            foreach (string command in commands) { Screen = Phone.Do(command); }
            return Screen;
        }

        /// <summary>Sign in on the Setup tab and choose the first organisation.</summary>
        public string SignIn()
        {
            return Do("tab 4", "tap FragmentLogin_OrgButton", "row 0", "back");
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
