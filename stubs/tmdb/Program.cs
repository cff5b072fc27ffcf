// Replacement for TMDb's API 2.1 server: listens on 127.0.0.1 at the port given on the command line
// and answers the app's Movie.search, Movie.getInfo and Movie.getImages requests, sent through it as
// a proxy, and the poster images that they name, from the movies in movies.xml beside it.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Tmdb
{
    static class Program
    {
        static readonly XNamespace OpenSearch = "http://a9.com/-/spec/opensearch/1.1/";
        // The sizes of each poster that Movie.getImages lists, the mid size third.
        static readonly string[] Sizes = { "original", "cover", "mid", "thumb" };

        static void Main(string[] args)
        {
            XElement[] movies = XElement.Load(Path.Combine(AppContext.BaseDirectory, "movies.xml")).Elements("movie").ToArray();
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            WebApplication server = builder.Build();

            // A movie matches when every word of the query is a word of its title.
            server.MapGet("/2.1/Movie.search/en/xml/{key}/{query}", (string query) =>
            {
                string[] words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return Answer(query, movies
                    .Where(m => words.All(m.Element("name").Value.ToLowerInvariant().Split(' ').Contains))
                    .Select(m => new XElement("movie", m.Element("id"), m.Element("name"))));
            });

            server.MapGet("/2.1/Movie.getInfo/en/xml/{key}/{id}", (HttpRequest request, string id) =>
            {
                XElement movie = Find(movies, id);
                if (movie == null)
                    return Results.NotFound();
                movie = new XElement(movie);
                foreach (XElement image in movie.Descendants("image"))
                    image.SetAttributeValue("url", "http://" + request.Host + image.Attribute("url").Value);
                return Answer(id, movie);
            });

            server.MapGet("/2.1/Movie.getImages/en/xml/{key}/{id}", (HttpRequest request, string id) =>
            {
                XElement movie = Find(movies, id);
                if (movie == null)
                    return Results.NotFound();
                return Answer(id, new XElement("movie", movie.Element("id"), movie.Element("name"), new XElement("images",
                    movie.Descendants("image").Where(i => i.Attribute("type").Value == "poster").Select(i => new XElement("poster",
                        new XAttribute("id", i.Attribute("id").Value),
                        Sizes.Select(size => new XElement("image",
                            new XAttribute("url", Url(request, i.Attribute("id").Value, size)),
                            new XAttribute("size", size))))))));
            });

            // Each poster's bytes are its own: they name the poster and the size.
            server.MapGet("/posters/{id}-{size}.jpg", (string id, string size) =>
            {
                if (!movies.Descendants("image").Any(i => i.Attribute("id").Value == id) || !Sizes.Contains(size))
                    return Results.NotFound();
                return Results.Bytes(Encoding.ASCII.GetBytes("poster " + id + " " + size), "image/jpeg");
            });

            server.Run("http://127.0.0.1:" + args[0]);
        }

        static XElement Find(XElement[] movies, string id)
        {
            return movies.FirstOrDefault(m => m.Element("id").Value == id);
        }

        // Poster urls point back at the server, by the host that the request named.
        static string Url(HttpRequest request, string id, string size)
        {
            return "http://" + request.Host + "/posters/" + id + "-" + size + ".jpg";
        }

        static IResult Answer(string query, params object[] movies)
        {
            XElement movieList = new XElement("movies", movies);
            XElement answer = new XElement("OpenSearchDescription",
                new XAttribute(XNamespace.Xmlns + "opensearch", OpenSearch),
                new XElement(OpenSearch + "Query", new XAttribute("searchTerms", query)),
                new XElement(OpenSearch + "totalResults", movieList.Elements().Count()),
                movieList);
            return Results.Content(answer.ToString(), "text/xml");
        }
    }
}
