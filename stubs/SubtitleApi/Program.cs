/*
 * Stand-in for the remote subtitle web service that the client can't reach here. It listens on
 * http://localhost:8080/ (or the port given as its argument) and answers from data/catalog.xml:
 * the search (/xml_get_api.ashx), the download (/downloads/default.ashx?mediaid=N, the file in
 * data/files/N/) and each subtitle's page (its url). The x-dev_api_id parameter is not checked.
 */
namespace TitloviTest
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Text;
  using System.Xml.Linq;

  public static class SubtitleApi
  {
    private static string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
    private static string address;
    private static XElement catalog;

    public static void Main(string[] args)
    {
      string port = args.Length > 0 ? args[0] : "8080";
      address = "http://localhost:" + port;
      catalog = XElement.Load(Path.Combine(dataFolder, "catalog.xml"));
      foreach (XElement url in catalog.Descendants("url"))
        url.Value = address + url.Value;

      HttpListener listener = new HttpListener();
      listener.Prefixes.Add(address + "/");
      listener.Start();
      Console.WriteLine("Subtitle service stand-in listening on " + address + "/");

      while (true)
      {
        HttpListenerContext context = listener.GetContext();
        try
        {
          Answer(context.Request, context.Response);
        }
        catch (Exception ex)
        {
          Console.Error.WriteLine(ex);
          context.Response.StatusCode = 500;
        }
        context.Response.Close();
      }
    }

    private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
      string path = request.Url.AbsolutePath;
      if (path == "/xml_get_api.ashx")
        Search(request.QueryString["keyword"] ?? "", request.QueryString["language"] ?? "", response);
      else if (path == "/downloads/default.ashx")
        Download(request.QueryString["mediaid"], response);
      else
        Page(address + path, response);
    }

    // The catalog's entries whose title holds the keyword, in the given language or in any.
    private static void Search(string keyword, string language, HttpListenerResponse response)
    {
      XElement results = new XElement("results",
        catalog.Elements("subtitle").Where(s =>
          s.Element("title").Value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0 &&
          (language == "" || s.Element("language").Value == language)));
      Write(response, "application/xml; charset=utf-8", Encoding.UTF8.GetBytes(results.ToString()));
    }

    // The client takes the digits after the url's last '-' as the subtitle's id.
    private static XElement FindById(string id)
    {
      return catalog.Elements("subtitle").FirstOrDefault(s =>
      {
        string url = s.Element("urls").Element("url").Value;
        return url.Substring(url.LastIndexOf('-') + 1) == id;
      });
    }

    private static void Download(string id, HttpListenerResponse response)
    {
      string folder = Path.Combine(dataFolder, "files", id ?? "");
      if (FindById(id) == null || !Directory.Exists(folder))
      {
        response.StatusCode = 404;
        return;
      }

      string file = Directory.GetFiles(folder).First();
      string extension = Path.GetExtension(file).ToLowerInvariant();
      string type = extension == ".zip" ? "application/x-zip-compressed"
                  : extension == ".rar" ? "application/x-rar-compressed"
                  : "text/plain";
      response.AddHeader("Content-Disposition", "attachment; filename=" + Path.GetFileName(file));
      Write(response, type, File.ReadAllBytes(file));
    }

    // A small page naming the subtitle whose url was asked for.
    private static void Page(string url, HttpListenerResponse response)
    {
      XElement subtitle = catalog.Elements("subtitle").FirstOrDefault(s => s.Element("urls").Element("url").Value == url);
      if (subtitle == null)
      {
        response.StatusCode = 404;
        return;
      }

      string name = WebUtility.HtmlEncode(subtitle.Element("title").Value);
      string details = WebUtility.HtmlEncode(string.Join(", ", subtitle.Elements()
        .Where(e => e.Name == "language" || e.Name == "year" || e.Name == "release").Select(e => e.Value)));
      string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + name + "</title></head><body><h1>" + name +
                    "</h1><p>" + details + "</p></body></html>";
      Write(response, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
    }

    private static void Write(HttpListenerResponse response, string contentType, byte[] body)
    {
      response.ContentType = contentType;
      response.ContentLength64 = body.Length;
      response.OutputStream.Write(body, 0, body.Length);
    }
  }
}
