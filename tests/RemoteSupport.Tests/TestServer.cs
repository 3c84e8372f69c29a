using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using SiteLinkPCL;
using SitelinkServer;

// Every test that starts the service stand-in sets the process-wide SITELINK_SERVER and uses the
// AuthManager singleton, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteSupport.Tests
{
    /// <summary>
    /// Runs the service stand-in (stubs/SitelinkServer) inside the test process on a free loopback
    /// port with the sample data, or a changed copy, and points SITELINK_SERVER at it.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public readonly WebApplication App;
        public readonly string Url;
        readonly Store Store;

        TestServer(string dataPath)
        {
            App = Program.Start(dataPath, "http://127.0.0.1:0");
            Url = App.Urls.First();
            Store = App.Services.GetRequiredService<Store>();
            Environment.SetEnvironmentVariable("SITELINK_SERVER", Url);
        }

        /// <summary>Starts the stand-in with the sample data, first changed by change when given
        /// (e.g. <c>d =&gt; d["page_size"] = 2</c>).</summary>
        public static TestServer Start(Action<JObject> change = null)
        {
            string sample = Path.Combine(AppContext.BaseDirectory, "sample.json");
            if (change == null)
            {
                return new TestServer(sample);
            }
            var data = JObject.Parse(File.ReadAllText(sample));
            change(data);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, data.ToString());
                return new TestServer(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>What the service holds now (the data file's shape, changed by the calls).</summary>
        public JObject Data { get { return Store.Data; } }

        /// <summary>The team of that id in Data.</summary>
        public JObject Team(string id)
        {
            return Data["teams"].Children<JObject>().First(t => (string)t["id"] == id);
        }

        /// <summary>A fresh sign-in code, read from the sign-in page's redirect as the app gets it.</summary>
        public string Code()
        {
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var answer = http.GetAsync(AuthManager.BrowerLoginURLAndroid()).Result;
                return answer.Headers.Location.Query.Split("code=")[1];
            }
        }

        public void Dispose()
        {
            App.StopAsync().Wait();
            ((IDisposable)App).Dispose();
        }
    }
}
