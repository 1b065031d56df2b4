/*
 * Checks three parts of the program on their own: Main's refusal of a missing or nonexistent path,
 * the interface file writer and the upstream sender. The sender runs through an HttpClient built
 * on Answering, which keeps the last request and replies with a chosen status, so no network is
 * used.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxtaDor.Tests
{
    /// <summary>The start-up check, and the two parts that nothing in this program calls yet.</summary>
    public class PartTests
    {
        private const string PathMessage = "The 'path' argument is missing. Please provide the 'path' argument and try again.";

        [Fact]
        public void MainWithoutAnExistingPathPrintsItsMessageAndTouchesNothing()
        {
            // A new GUID path that does not exist; the test checks that Main does not create it.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            // No arguments and a path that does not exist both print the same message.
            Assert.Equal(PathMessage, Site.RunMain().Trim());
            Assert.Equal(PathMessage, Site.RunMain("path=" + missing).Trim());
            Assert.False(Directory.Exists(missing));
        }

        [Fact]
        public void GenerateWritesTheInterfaceFileWithTheMessageAfterItsHeader()
        {
            // RootDirectory is "c:/satin/interface", a relative folder on this system.
            string folder = Path.GetFullPath("c:/satin/interface");
            Directory.CreateDirectory(folder);
            try
            {
                GenerateInterfaceFile.Generate("door 12 open", "lock");

                // Assert.Single requires this one file to be the only file in the folder.
                string file = Assert.Single(Directory.GetFiles(folder));
                Assert.Equal("in-lock-" + GenerateInterfaceFile.SerialNumber + ".txt", Path.GetFileName(file));
                string line = File.ReadAllText(file);
                Assert.StartsWith(GenerateInterfaceFile.SerialNumber + " ", line);
                Assert.Contains("  lock Report  12", line);
                // The message starts at character 100, so the header before it, which begins with
                // the serial number and a space, is exactly 100 characters long.
                Assert.Equal("door 12 open", line.Substring(100));
            }
            finally
            {
                Directory.Delete(Path.GetFullPath("c:"), true);
            }
        }

        [Fact]
        public async Task SendDataPostsTheFileToItsRouteAndArchivesItOnlyWhenAccepted()
        {
            string root = Directory.CreateTempSubdirectory("upstream-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "archive"));
            string file = Path.Combine(root, "room-types-online-1.json");
            File.WriteAllText(file, "[{\"online code\":\"DBL-O\"}]");
            var handler = new Answering();

            // A FileStack with no known route gives an empty answer and sends no request, so
            // Request is still null.
            string unknown = await new UpstreamService { DataFile = new FileInfo(file), RootDirectory = root, FileStack = "other" }.SendData(new HttpClient(handler));
            Assert.Equal("", unknown);
            Assert.Null(handler.Request);

            handler.Status = HttpStatusCode.InternalServerError;
            // A 500 answer leaves the file where it is.
            await new UpstreamService { DataFile = new FileInfo(file), RootDirectory = root, FileStack = "room-types-online" }.SendData(new HttpClient(handler));
            Assert.True(File.Exists(file));

            handler.Status = HttpStatusCode.OK;
            string answer = await new UpstreamService { DataFile = new FileInfo(file), RootDirectory = root, FileStack = "room-types-online" }.SendData(new HttpClient(handler));

            Assert.Equal("{\"taken\":true}", answer);
            Assert.Equal(HttpMethod.Post, handler.Request.Method);
            Assert.Equal("https://api.upstream.example/roomType", handler.Request.RequestUri.ToString());
            // Casting data to string works only for a JSON string, so the file's text is sent as a
            // string value, not as a parsed array.
            Assert.Equal("[{\"online code\":\"DBL-O\"}]", (string)JObject.Parse(handler.Body)["data"]);
            // Only the accepted send moves the file into archive, under its own name.
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(root, "archive", "room-types-online-1.json")));
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Records the request and body of the last call and answers every call with Status and the
        /// fixed body {"taken":true}, which SendData returns as its result.
        /// </summary>
        private sealed class Answering : HttpMessageHandler
        {
            public HttpRequestMessage Request { get; private set; }

            public string Body { get; private set; }

            public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Request = request;
                // The body is read inside the call and kept as text for the test to check
                // afterwards.
                Body = await request.Content.ReadAsStringAsync(cancellationToken);
                return new HttpResponseMessage(Status) { Content = new StringContent("{\"taken\":true}") };
            }
        }
    }
}
