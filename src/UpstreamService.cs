/*
 * Posts one data file to an upstream JSON API and archives it when the post succeeds. ApiMeta maps
 * FileStack to a base address and route; SendData uses that to set up the given HttpClient, wraps
 * the file's text in a JSON object with one "data" property, posts it, and moves the file into an
 * "archive" folder under RootDirectory. DataFile, RootDirectory and FileStack must be set before
 * SendData is called.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IxtaDor
{
    class UpstreamService
    {
        public FileInfo DataFile { get; set; }
        public string RootDirectory { get; set; }
        public string FileStack { get; set; }

        /// <summary>
        /// Returns null for any FileStack other than the three listed values, including null. All
        /// cases share one base address and differ only in route.
        /// </summary>
        private dynamic ApiMeta()
        {
            dynamic meta = new ExpandoObject();
            string url = "https://api.upstream.example";

            switch (FileStack)
            {
                case "housekeeping":
                    meta.baseAddress = url;
                    meta.route = "upload";
                    break;
                case "room-types-online":
                    meta.baseAddress = url;
                    meta.route = "roomType";
                    break;
                case "download":
                    meta.baseAddress = url;
                    meta.route = "property/download";
                    break;
                default:
                    return null;
            }
            return meta;
        }
        public async Task<string> SendData(HttpClient client)
        {
            try
            {
                dynamic meta = ApiMeta();
                if (meta !=null)
                {
                    Console.WriteLine(String.Format("{0} processing...", meta.route));
                    // On an HttpClient that has already sent a request, setting BaseAddress
                    // throws; the catch below then returns that message.
                    client.BaseAddress = new Uri(meta.baseAddress);
                    // Add an Accept header for JSON format.
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));
                    dynamic payload = new ExpandoObject();

                    string data = File.ReadAllText(this.DataFile.FullName);

                    payload.data = data;
                    string json = JsonConvert.SerializeObject(payload);
                    // The moved path comes from RootDirectory plus the file's name, so it matches
                    // the file read above only when DataFile sits directly in RootDirectory; a
                    // missing archive folder makes Move throw.
                    string file = System.IO.Path.Combine(this.RootDirectory, this.DataFile.Name);
                    string archiveFile = System.IO.Path.Combine(this.RootDirectory, "archive", this.DataFile.Name);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(meta.route , content);
                    // Only an accepted upload is archived; a refused one stays to be sent again.
                    if (response.IsSuccessStatusCode)
                        System.IO.File.Move(file, archiveFile);
                    Console.WriteLine(String.Format("{0} processing", meta.route));
                    Console.WriteLine(response.Content.ReadAsStringAsync().Result);
                    return response.Content.ReadAsStringAsync().Result;

                }
                else
                {
                    // An empty string means FileStack has no route and nothing was sent.
                    return "";
                }
            }
            catch (Exception ex)
            {

                // Read, network and move failures all come back as a plain message,
                // indistinguishable by type from a response body.
                return ex.Message;
            }
        }
    }
}
