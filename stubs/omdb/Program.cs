// Stand-in for the OMDb web service (https://www.omdbapi.com/), which these machines can't reach.
// It answers the one query the host makes (apikey, type, plot, t, optional y) from films.json and
// serves a blank placeholder poster. Start it with: dotnet OmdbStub.dll <port>
// and point the host at it with MEDIACENTER_OMDB_URL=http://127.0.0.1:<port>/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 5123;
string prefix = "http://127.0.0.1:" + port + "/";
string folder = AppContext.BaseDirectory;
List<Dictionary<string, string>> films = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(File.ReadAllText(Path.Combine(folder, "films.json")));
byte[] poster = File.ReadAllBytes(Path.Combine(folder, "poster.jpg"));

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("OMDb stand-in listening on " + prefix);

while (true)
{
    HttpListenerContext context = listener.GetContext();
    HttpListenerResponse response = context.Response;
    byte[] body;
    if (context.Request.Url.AbsolutePath.StartsWith("/posters/", StringComparison.Ordinal))
    {
        response.ContentType = "image/jpeg";
        body = poster;
    }
    else
    {
        string title = context.Request.QueryString["t"] ?? "";
        string year = context.Request.QueryString["y"];
        Dictionary<string, string> film = films.FirstOrDefault(f =>
            string.Equals(f["Title"], title.Trim(), StringComparison.OrdinalIgnoreCase) &&
            (string.IsNullOrEmpty(year) || f["Year"] == year));
        object answer = new Dictionary<string, string> { { "Response", "False" }, { "Error", "Movie not found!" } };
        if (film != null)
        {
            var found = new Dictionary<string, string>(film)
            {
                ["Poster"] = prefix + "posters/" + film["imdbID"] + ".jpg",
                ["Response"] = "True"
            };
            answer = found;
        }

        response.ContentType = "application/json";
        body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
    }

    response.OutputStream.Write(body, 0, body.Length);
    response.Close();
}
