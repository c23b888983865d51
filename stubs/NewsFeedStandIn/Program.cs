// Stands in for the news feed of the home page (BuildMasterConfig.ServiceUrls.PrivobexNewsRss), which these machines
// can't reach. It serves, as an RSS 2.0 feed, the items of the file it is given, read at each request: one item a
// line, "date|title|link" (the date as yyyy-MM-dd).
//   NewsFeedStandIn --items news.txt [--urls http://127.0.0.1:5057]
//   point the server at it with the setting ServiceUrls.PrivobexNewsRss = http://127.0.0.1:5057/ (the Configuration table)
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

var app = WebApplication.Create(args);
var items = app.Configuration["items"] ?? throw new ArgumentException("--items (a file of date|title|link lines) is required.");

app.MapGet("/", () =>
{
    var feed = new XElement("rss", new XAttribute("version", "2.0"),
        new XElement("channel",
            new XElement("title", "News"),
            from line in File.ReadAllLines(items)
            let parts = line.Split('|', 3)
            where parts.Length == 3
            select new XElement("item",
                new XElement("title", parts[1].Trim()),
                new XElement("link", parts[2].Trim()),
                new XElement("pubDate", XmlConvert.ToString(DateTime.Parse(parts[0].Trim()), XmlDateTimeSerializationMode.Utc)))));
    return Results.Content(feed.ToString(), "application/rss+xml");
});

app.Run();
