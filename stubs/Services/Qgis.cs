using System.Collections.Generic;

namespace Services
{
    /// <summary>The QGIS plug-in's endpoint: health, goto (keeps the marker) and clear_markers.</summary>
    internal static class Qgis
    {
        private static readonly List<string> Markers = new List<string>();

        public static Reply Handle(Call c)
        {
            switch (c.Path)
            {
                case "/health":
                    return Reply.Json(new { status = "ok" });
                case "/goto":
                    string marker = $"marker lng={c["lng"]} lat={c["lat"]} label={c["label"]}";
                    System.Console.WriteLine(marker);
                    Markers.Add(marker);
                    return Reply.Json(new { status = "ok", markers = Markers.Count });
                case "/clear_markers":
                    int n = Markers.Count;
                    Markers.Clear();
                    return Reply.Json(new { status = "ok", cleared = n });
            }
            return null;
        }
    }
}
