// Stand-in for the web services: the course map and race profile pages the app shows in its web views.
using System.Linq;
using System.Net;

namespace SeldeTor.Server
{
    public static class Pages
    {
        // maps.example/app_maps_droid_v2.php and trailmaps.example/app_maps_droid.php (?evt=&year=&lg=[&km=&rc=]): the
        // map of the edition, whose script gives the app each race and its points for the profile tabs;
        // race-tracking.example/live/{evtId}/app_profile_graph.php?race=: the profile of a race of the current edition.
        public static string Answer(Request req, Data data)
        {
            if ((req.Host == "maps.example" && req.Path == "app_maps_droid_v2.php") || (req.Host == "trailmaps.example" && req.Path == "app_maps_droid.php"))
            {
                Event evt = data.Events.FirstOrDefault(e => e.Id == req.Param("evt") && e.Year == req.Param("year"));
                if (evt == null)
                    return null;
                string races = Modes.Json(evt.Races.Select(r => new
                {
                    id = r.Id, name = r.Title,
                    points = r.Pts.Where(p => p.Lat != null).Select(p => new { idpt = p.Id.ToString(), x = Text(p.X), y = Text(p.Y), lat = Text(p.Lat.Value), lon = Text(p.Lon.Value) }),
                }));
                return "<html><body><div id=\"map\"></div><script>Android.SetTabs('" + races.Replace("\\", "\\\\").Replace("'", "\\'") + "');</script></body></html>";
            }
            string[] path = req.Path.Split('/');
            if (req.Host == "race-tracking.example" && path.Length == 3 && path[0] == "live" && path[2] == "app_profile_graph.php")
            {
                Race race = data.Events.Where(e => e.Id == path[1] && !e.Histo).SelectMany(e => e.Races).FirstOrDefault(r => r.Id == req.Param("race") && r.HasProfile);
                if (race == null)
                    return null;
                return "<html><body><svg><polyline points=\"" + string.Join(" ", race.Pts.Select(p => Text(p.Km) + "," + p.A)) + "\"/></svg>"
                    + string.Concat(race.Pts.Select(p => "<p>" + WebUtility.HtmlEncode(p.N) + " " + Text(p.Km) + " km " + p.A + " m</p>")) + "</body></html>";
            }
            return null;
        }

        static string Text(double d) => d.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
