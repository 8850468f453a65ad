using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Ralmetec.Revit.Import;

namespace Ralmetec.Revit.Library
{
    /// <summary>One model from the DalriBex library.</summary>
    public sealed class LibraryModel
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public List<string> Tags { get; set; } = new List<string>();
        public bool HasGlb { get; set; }
        public string Preview { get; set; }

        /// <summary>FREE is the library's own tag, not a price we decide.</summary>
        public bool Free => Tags.Contains("FREE");

        /// <summary>The model's page on the web site - where it was bought.</summary>
        public string PageUrl
        {
            get
            {
                // A title such as "Oak Chair, 2 Seat" becomes "oak-chair-2-seat". Runs of other
                // characters collapse to one dash, and dashes at either end are dropped.
                string slug = Regex.Replace(Regex.Replace((Title ?? "").ToLowerInvariant(),
                                "[^a-z0-9]+", "-"), "(^-|-$)+", "");
                return "https://www.model-library.example/ThreeDmodels/" + slug
                        + "-3d-model?id=" + Uri.EscapeDataString(Id);
            }
        }
    }

    public sealed class LibraryPage
    {
        public List<LibraryModel> Models = new List<LibraryModel>();
        public int Total;
        public bool HasMore;
    }

    /// <summary>
    /// Talks to the library the web site uses.  All of it is DalriBex's own,
    /// set up for the site: the token is fetched the way the page does it,
    /// which is the same for anyone, and the search is the same call it
    /// makes, so what this lists is what the site lists.
    /// </summary>
    public static class LibraryClient
    {
        const string Gateway = "https://api-gateway.example/prod";
        const string Api = "https://apiprod.archvision.services";
        const string Owner = "397728";   // DalriBex's collection

        /// <summary>
        /// A single shared client with a five-minute timeout, long enough for large model
        /// downloads.
        /// </summary>
        static readonly HttpClient http = Account.Web.Client(TimeSpan.FromMinutes(5));
        static readonly SemaphoreSlim tokenLock = new SemaphoreSlim(1, 1);
        static string token;
        static DateTime tokenUntil;

        /// <summary>Where downloaded models are kept between runs.</summary>
        public static string Cache => Path.Combine(Log.Dir, "library");

        /// <summary>
        /// The search's record of what people look for, and what there is
        /// when they look.  The query and its category only; results is what
        /// tells DalriBex what to stock more of.  It reaches nothing the
        /// person can see, and a search that errors is lost, not delayed.
        /// </summary>
        const string SearchLog = "https://search-log.example/prod/model-search";

        public static void LogSearch(string text, string category, bool freeOnly, int results)
        {
            string search = (text ?? "").Trim();
            var tags = new List<string>();
            if (!string.IsNullOrEmpty(category)) tags.Add(category);
            if (freeOnly) tags.Add("FREE");
            // A search with no text and no filters is not recorded.
            if (search.Length == 0 && tags.Count == 0) return;
            string body = JsonSerializer.Serialize(new
            {
                search,
                tags,
                results,
                page = 1,
                source = "revit",
                anon_id = Settings.AnonId
            });
            // Fire and forget, so the caller never waits. Errors are swallowed and the search is
            // not recorded.
            Task.Run(async () =>
            {
                try
                {
                    using (await http.PostAsync(SearchLog, new StringContent(
                        body, Encoding.UTF8, "text/plain")).ConfigureAwait(false)) { }
                }
                catch (Exception) { }
            });
        }

        /// <summary>The key the API signs its requests with, kept until it
        /// is about to expire, or fetched again when asked for fresh.</summary>
        static async Task<string> Token(bool fresh, CancellationToken cancel)
        {
            // The lock keeps concurrent callers from fetching several tokens at once.
            await tokenLock.WaitAsync(cancel);
            try
            {
                if (!fresh && token != null && DateTime.UtcNow < tokenUntil) return token;
                using (HttpResponseMessage response = await http.GetAsync(
                    Gateway + "/partners/fovea/login", cancel))
                {
                    response.EnsureSuccessStatusCode();
                    using (JsonDocument json = JsonDocument.Parse(
                        await response.Content.ReadAsStringAsync(cancel)))
                    {
                        JsonElement body = json.RootElement.GetProperty("response");
                        token = body.GetProperty("access_token").GetString();
                        // Without a usable expires_in, one hour is assumed.
                        int lasts = body.TryGetProperty("expires_in", out JsonElement expires)
                            && expires.TryGetInt32(out int seconds) ? seconds : 3600;
                        // Renewed two minutes early, but kept at least a minute. An expiry of 3600
                        // s keeps the token for 3480 s; 100 s keeps it for 60 s.
                        tokenUntil = DateTime.UtcNow.AddSeconds(Math.Max(60, lasts - 120));
                        return token;
                    }
                }
            }
            finally { tokenLock.Release(); }
        }

        /// <summary>One signed call.  A 401 is asked again with a fresh key,
        /// which is what makes a long day's use work.</summary>
        static async Task<JsonDocument> Get(string path, CancellationToken cancel)
        {
            for (int attempt = 0; ; attempt++)
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, Api + path))
                {
                    request.Headers.Authorization = new System.Net.Http.Headers
                        .AuthenticationHeaderValue("Bearer", await Token(attempt > 0, cancel));
                    using (HttpResponseMessage response = await http.SendAsync(request, cancel))
                    {
                        // Only the first 401 is retried, with a fresh token. A second 401 falls
                        // through to EnsureSuccessStatusCode and throws, so the loop never runs a
                        // third time.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                            && attempt == 0) continue;
                        response.EnsureSuccessStatusCode();
                        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
                    }
                }
            }
        }

        public static async Task<LibraryPage> Search(string text, string category,
                                                     bool freeOnly, int page, int perPage,
                                                     CancellationToken cancel)
        {
            var path = new StringBuilder($"/users/{Owner}/models?page={page}&per_page={perPage}"
                                         + "&order_by=CREATED_NEW_TO_OLD");
            // The search parameter is always sent, empty when there is no text.
            path.Append("&search=").Append(Uri.EscapeDataString(text ?? ""));
            if (!string.IsNullOrEmpty(category))
                path.Append("&categories=").Append(Uri.EscapeDataString(category));
            if (freeOnly) path.Append("&tags=FREE");

            using (JsonDocument json = await Get(path.ToString(), cancel))
            {
                JsonElement root = json.RootElement;
                var result = new LibraryPage
                {
                    Total = root.TryGetProperty("filteredTotalModels", out JsonElement total)
                            && total.TryGetInt32(out int n) ? n : 0,
                    HasMore = root.TryGetProperty("isNextPage", out JsonElement more)
                              && more.ValueKind == JsonValueKind.True
                };
                if (root.TryGetProperty("models", out JsonElement models)
                    && models.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement m in models.EnumerateArray())
                    {
                        result.Models.Add(new LibraryModel
                        {
                            Id = Text(m, "rpc_guid"),
                            Title = (Text(m, "title") ?? "").Trim(),
                            Category = Text(m, "category"),
                            Subcategory = Text(m, "subcategory"),
                            Tags = m.TryGetProperty("tags", out JsonElement tags)
                                   && tags.ValueKind == JsonValueKind.Array
                                ? tags.EnumerateArray().Select(x => (x.GetString() ?? "").Trim())
                                      .Where(x => x.Length > 0).ToList()
                                : new List<string>(),
                            HasGlb = m.TryGetProperty("formats", out JsonElement formats)
                                     && formats.ValueKind == JsonValueKind.Array
                                     && formats.EnumerateArray().Any(f =>
                                            Text(f, "key") == "GLB"
                                            && Text(f, "availability") == "AVAILABLE"),
                            Preview = Text(m, "preview256URL") ?? Text(m, "previewURL")
                        });
                    }
                }
                return result;
            }
        }

        static string Text(JsonElement e, string name)
            => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;

        /// <summary>
        /// Fetches a model's GLB through the same link the site hands its own
        /// download button, once per model for as long as the cache is kept.
        /// </summary>
        public static async Task<string> Download(LibraryModel model, IProgress<double> progress,
                                                  CancellationToken cancel)
        {
            // One folder per model, with the file named as the family is to
            // become: Revit loads a family under the file's own name.  The id
            // on the folder tells models that share a title apart.
            string folder = Path.Combine(Cache, Regex.Replace(model.Id, "[^A-Za-z0-9-]", ""));
            string file = Path.Combine(folder,
                Naming.Clean(model.Title.Length > 0 ? model.Title : model.Id) + ".glb");
            // An existing non-empty file is taken as already downloaded, and no request is made.
            if (File.Exists(file) && new FileInfo(file).Length > 0) return file;

            // Downloaded to a part file and moved into place once checked, so
            // a download cancelled part way is never taken for finished.
            string part;
            Directory.CreateDirectory(folder);

            string url;
            using (JsonDocument json = await Get("/models/" + Uri.EscapeDataString(model.Id)
                                                 + "/download/GLB", cancel))
            {
                // The API returns a short-lived link rather than the file itself.
                url = Text(json.RootElement, "url")
                      ?? throw new InvalidDataException("The library gave no download link for this model.");
            }

            using (HttpResponseMessage response = await http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                long? size = response.Content.Headers.ContentLength;
                part = file + ".part";
                using (Stream from = await response.Content.ReadAsStreamAsync(cancel))
                using (FileStream to = File.Create(part))
                {
                    var buffer = new byte[65536];
                    long done = 0;
                    for (int read; (read = await from.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0; )
                    {
                        await to.WriteAsync(buffer, 0, read, cancel);
                        done += read;
                        // Progress is reported only when the server gives a length, as a fraction
                        // from 0 to 1.
                        if (size > 0) progress?.Report((double)done / size.Value);
                    }
                }
                var magic = new byte[4];
                using (FileStream check = File.OpenRead(part))
                    check.ReadExactly(magic, 0, Math.Min(4, (int)check.Length));
                // Every GLB starts with the ASCII bytes "glTF". Anything else, such as an error
                // page, is rejected.
                if (Encoding.ASCII.GetString(magic) != "glTF")
                {
                    File.Delete(part);
                    throw new InvalidDataException("The library sent something other than a GLB model.");
                }
                // The final name only ever appears after the check has passed. Overwrite is true
                // because the empty file check above may have let a zero-length file through.
                NetFramework.Move(part, file, true);
                return file;
            }
        }
    }

    /// <summary>
    /// Carries a library choice into Revit.  The search window is modeless
    /// and Revit cannot be asked things from code that is not its own, so
    /// the window queues the pick here and this external event does the
    /// work - importing the model, placing it - on Revit's own thread.
    /// </summary>
    internal sealed class LibraryImport : IExternalEventHandler
    {
        static readonly LibraryImport handler = new LibraryImport();
        readonly System.Collections.Concurrent.ConcurrentQueue<(LibraryModel model, string file, LibraryWindow window)>
            queue = new System.Collections.Concurrent.ConcurrentQueue<(LibraryModel, string, LibraryWindow)>();
        static ExternalEvent raise;

        public static void Start()
        {
            // Created once, from a valid Revit API context. Queue assumes Start has run.
            if (raise is null) raise = ExternalEvent.Create(handler);
        }

        public static void Queue(LibraryModel model, string file, LibraryWindow window)
        {
            handler.queue.Enqueue((model, file, window));
            raise.Raise();
        }

        public string GetName() => "DalriBex library import";

        public void Execute(UIApplication app)
        {
            while (queue.TryDequeue(out var job))
            {
                UIDocument uiDoc = app.ActiveUIDocument;
                // Families cannot be placed in a family document, so a project must be open.
                if (uiDoc == null || uiDoc.Document.IsFamilyDocument)
                {
                    job.window.Done("Open a project first");
                    continue;
                }
                // A job that fails sign-in is dropped, and the window is told why.
                if (!Account.Session.Require(app))
                {
                    job.window.Done("Sign in to import");
                    continue;
                }
                FamilySymbol symbol;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    symbol = ModelImporter.FromLibrary(app.Application, uiDoc.Document,
                                                       job.file, job.model.Id);
                    Account.Reports.Import("library", job.file, "ok", watch.Elapsed);
                }
                catch (System.OperationCanceledException)
                {
                    Account.Reports.Import("library", job.file, "cancelled", watch.Elapsed);
                    Tell(job.window, w => w.Done("Cancelled"));
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Error("library import failed: " + job.model.Id, ex);
                    Account.Reports.Import("library", job.file, "failed", watch.Elapsed, ex);
                    Tell(job.window, w => w.Done("Could not be brought in"));
                    continue;
                }
                // The modeless window is hidden so it does not cover the view while the user
                // places the model.
                Tell(job.window, w => w.Hide());
                string message = "In the project";
                try
                {
                    uiDoc.PromptForFamilyInstancePlacement(symbol);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
                {
                    // Revit only places families from a plan or a 3D view.
                    Log.Error("library placement failed: " + symbol.Family.Name, ex);
                    message = "Loaded. Place it from a plan view (Project Browser, Families)";
                }
                // The window is shown again whatever the placement outcome.
                Tell(job.window, w => { w.Show(); w.Done(message); });
            }
        }

        static void Tell(LibraryWindow window, Action<LibraryWindow> act)
        {
            // The window may have been closed while the job waited. An error updating it is
            // logged, not passed back into the event.
            try { if (window != null && window.IsLoaded) act(window); }
            catch (Exception ex) { Log.Error("library window update failed", ex); }
        }
    }
}
