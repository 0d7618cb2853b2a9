/*
 * Decides when the window is dark and when a weather reading is still fresh. It fetches current
 * weather and city searches from a JSON web service and provides the Display properties dialog.
 * Refresh checks the shared UiPreferences, then queries the forecast URL on a thread-pool thread.
 * The answer goes back to the owner's UI thread, where Store validates it and saves a copy of the
 * preferences. Summary and Detail build their text from the saved reading, the static busy flag
 * and the last error message. The dialog runs Search on the thread pool too, and saves its choices
 * through Appearance.Save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalveRia {
    internal static class AppearanceRules {
        /// <summary>
        /// Mode 0 light, 1 dark, 2 dark from darkStart up to darkEnd (minutes of the day, wrapping
        /// past midnight when start is later than end), 3 follows the system.
        /// </summary>
        internal static bool IsDark(int mode, int darkStart, int darkEnd, int minuteOfDay, bool systemDark) {
            if (mode == 0) return false; if (mode == 1) return true; if (mode == 3) return systemDark;
            // Dark hours are half-open, start included and end excluded. With 1200..420 the range
            // wraps, so minutes 1200, 0 and 419 are dark and 420 is not. With 480..1020 only
            // minutes 480 to 1019 are dark.
            return darkStart <= darkEnd ? minuteOfDay >= darkStart && minuteOfDay < darkEnd : minuteOfDay >= darkStart || minuteOfDay < darkEnd;
        }
        /// <summary>Air temperatures on Earth stay well inside -100..70 °C.</summary>
        internal static bool ValidTemperature(double c) { return !double.IsNaN(c) && c >= -100 && c <= 70; }
        /// <summary>A reading is fresh for 30 minutes after it was fetched, and may be stamped up to 900 s ahead.</summary>
        internal static bool Fresh(long now, long fetched) { return fetched > 0 && fetched <= now + 900 && now - fetched < 1800; }
    }

    public sealed class WeatherEndpoints {
        /// <summary>
        /// Refresh and Search read these from weather.xml on every call, so a written config
        /// redirects both requests without a restart.
        /// </summary>
        public string ForecastUrl = "https://api.open-meteo.com/v1/forecast", SearchUrl = "https://geocoding-api.open-meteo.com/v1/search";
    }

    internal static class WeatherService {
        /// <summary>
        /// busy is written on a pool thread and read on the UI thread. failedAt is the epoch second
        /// of the last failed Store and is 0 after a success. error is the last failure message
        /// that Detail shows.
        /// </summary>
        private static volatile bool busy; private static long failedAt; private static string error = "";
        /// <summary>
        /// One request at a time. Unless forced, only a stale reading is fetched, and after a
        /// failure the next automatic try waits 60 s. The result is stored on owner's thread, and
        /// dropped if the place changed meanwhile or the owner is gone.
        /// </summary>
        internal static void Refresh(Control owner, Action done, bool force) {
            UiPreferences p = Appearance.Current; long now = Appearance.Epoch();
            // The owner needs a live handle because the result comes back through
            // owner.BeginInvoke.
            if (busy || p == null || !p.WeatherEnabled || !p.HasPlace || owner == null || owner.IsDisposed || !owner.IsHandleCreated) return;
            // A forced call skips both checks. An unforced call stops when a reading is still
            // fresh, or when the last failure was under 60 s ago.
            if (!force && (p.HasWeather && AppearanceRules.Fresh(now, p.Fetched) || now - failedAt < 60)) return;
            // The coordinates are captured now so Store can tell whether the place changed while
            // the request was running.
            WeatherEndpoints config = Storage.Read<WeatherEndpoints>(Paths.Config("weather.xml")); double lat = p.Latitude, lon = p.Longitude;
            busy = true;
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> current = null; string failure = "";
                // A network or parse failure keeps only its message. current stays null when the
                // answer has no current object.
                try { object value; Json(config.ForecastUrl + "?latitude=" + Number(lat) + "&longitude=" + Number(lon) + "&current=temperature_2m,weather_code,is_day").TryGetValue("current", out value); current = value as Dictionary<string, object>; }
                catch (Exception e) { failure = e.Message; }
                // Cleared here, not in the callback, which never runs if the owner closes first.
                busy = false;
                // If the owner's handle is gone, BeginInvoke throws and the result is dropped.
                // When the callback does run, Store always runs, but done is only called while the
                // owner still exists.
                try { owner.BeginInvoke((Action)delegate { Store(current, failure, lat, lon); if (!owner.IsDisposed) done(); }); } catch (InvalidOperationException) { }
            });
        }
        private static void Store(Dictionary<string, object> current, string failure, double lat, double lon) {
            UiPreferences next = Appearance.Current.Copy();
            // If the place changed, the reading is dropped without touching error or failedAt.
            if (next.Latitude != lat || next.Longitude != lon) return;
            try {
                // Rethrown so request failures and bad readings share one catch, which records the
                // error and failedAt.
                if (failure.Length > 0) throw new WebException(failure);
                double c; int code, day; DateTime observed;
                // Needs temperature, code and time. The temperature must pass ValidTemperature and
                // the code must be 0..99. The time must match either format and is read as UTC.
                if (current == null || !current.ContainsKey("temperature_2m") || !current.ContainsKey("weather_code") || !current.ContainsKey("time")
                    || !AppearanceRules.ValidTemperature(c = Convert.ToDouble(current["temperature_2m"], CultureInfo.InvariantCulture))
                    || (code = Convert.ToInt32(current["weather_code"], CultureInfo.InvariantCulture)) < 0 || code > 99
                    || !DateTime.TryParseExact(Convert.ToString(current["time"], CultureInfo.InvariantCulture), new[] { "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out observed))
                    throw new InvalidDataException("The weather service sent an unreadable reading.");
                // A missing is_day counts as day. Any nonzero value is stored as 1.
                day = current.ContainsKey("is_day") ? Convert.ToInt32(current["is_day"], CultureInfo.InvariantCulture) : 1;
                // Fetched is the local time of storing, which drives freshness. Observed is the
                // service's own time.
                next.Temperature = c; next.WeatherCode = code; next.IsDay = day == 0 ? 0 : 1; next.Fetched = Appearance.Epoch();
                // Observed becomes seconds since 1970-01-01 from the UTC time parsed above.
                next.Observed = (long)(observed - new DateTime(1970, 1, 1)).TotalSeconds; next.HasWeather = true;
                // A success clears error and failedAt, so later automatic refreshes depend only on
                // freshness.
                Appearance.Save(next); error = ""; failedAt = 0;
            } catch (Exception e) { error = e.Message; failedAt = Appearance.Epoch(); }
        }
        internal static List<WeatherPlace> Search(string name) {
            WeatherEndpoints config = Storage.Read<WeatherEndpoints>(Paths.Config("weather.xml")); List<WeatherPlace> places = new List<WeatherPlace>();
            // An answer without a results array, such as {}, gives an empty list rather than an
            // error.
            object results; if (!Json(config.SearchUrl + "?name=" + Uri.EscapeDataString(name) + "&count=10").TryGetValue("results", out results) || !(results is IEnumerable)) return places;
            foreach (object item in (IEnumerable)results) {
                Dictionary<string, object> r = item as Dictionary<string, object>; if (r == null || !r.ContainsKey("latitude") || !r.ContainsKey("longitude")) continue;
                // Joins name, admin1 and country, skipping empty parts and parts the label already
                // contains. Oslo, Oslo, Norway becomes "Oslo, Norway".
                string label = ""; foreach (string key in new[] { "name", "admin1", "country" }) { object v; string s = r.TryGetValue(key, out v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; if (!string.IsNullOrEmpty(s) && !label.Contains(s)) label += (label.Length > 0 ? ", " : "") + s; }
                WeatherPlace place = new WeatherPlace { Label = label, Lat = Convert.ToDouble(r["latitude"], CultureInfo.InvariantCulture), Lon = Convert.ToDouble(r["longitude"], CultureInfo.InvariantCulture) };
                // Places with no label, a label over 150 characters or coordinates out of range
                // are skipped.
                if (label.Length > 0 && label.Length <= 150 && Math.Abs(place.Lat) <= 90 && Math.Abs(place.Lon) <= 180) places.Add(place);
            }
            return places;
        }
        /// <summary>
        /// Invariant culture with at most four decimals, so 59.91 is sent as 59.91 and never with a
        /// comma.
        /// </summary>
        private static string Number(double value) { return value.ToString("0.####", CultureInfo.InvariantCulture); }
        private static Dictionary<string, object> Json(string url) {
            // Connecting and reading each time out after 15 s.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.Timeout = request.ReadWriteTimeout = 15000; request.UserAgent = "FelixRavi/2.1.0";
            try {
                using (WebResponse response = request.GetResponse()) using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                    Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
                    if (data == null) throw new InvalidDataException("The weather service sent an unreadable answer."); return data;
                }
            } catch (WebException e) {
                // An error answer carries its reason as {"error":true,"reason":"..."}.
                object reason = null;
                // The error body is read in its own try. A failure with no response, or an
                // unreadable body, falls through to the original exception.
                try { using (StreamReader reader = new StreamReader(e.Response.GetResponseStream())) { Dictionary<string, object> data = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; if (data != null) data.TryGetValue("reason", out reason); } } catch (Exception) { }
                // Without a string reason the original exception is rethrown with its stack, so a
                // message such as an HTTP 500 status passes through unchanged.
                if (reason is string) throw new WebException("The weather service said: " + reason, e); throw;
            }
        }
        private static string Sky(int code) {
            if (code == 0) return "Clear sky"; if (code == 1) return "Mainly clear"; if (code == 2) return "Partly cloudy"; if (code == 3) return "Overcast";
            if (code == 45 || code == 48) return "Fog"; if (code >= 51 && code <= 57) return "Drizzle"; if (code >= 61 && code <= 67) return "Rain";
            if (code >= 71 && code <= 77) return "Snow"; if (code >= 80 && code <= 82) return "Rain showers"; if (code == 85 || code == 86) return "Snow showers";
            // For example, code 61 gives Rain. Codes in no range, such as 4, give Unknown sky.
            return code >= 95 ? "Thunderstorm" : "Unknown sky";
        }
        internal static string Summary() {
            UiPreferences p = Appearance.Current;
            if (!p.WeatherEnabled) return "Weather off"; if (!p.HasPlace) return "Choose a city";
            if (!p.HasWeather) return busy ? "Checking the weather..." : "No reading yet";
            // Converted before rounding: 3.4 °C shows as "3 °C", and in Fahrenheit 3.4 * 9 / 5 +
            // 32 = 38.12 shows as "38 °F".
            return Math.Round(p.Fahrenheit ? p.Temperature * 9 / 5 + 32 : p.Temperature).ToString("0", CultureInfo.InvariantCulture) + (p.Fahrenheit ? " °F · " : " °C · ") + Sky(p.WeatherCode);
        }
        internal static string Detail() {
            UiPreferences p = Appearance.Current;
            if (!p.WeatherEnabled) return "Turn it on in Display properties"; if (!p.HasPlace) return "Search for one in Display properties";
            // A recorded error takes priority over the reading time, even while an older reading
            // is still stored.
            if (error.Length > 0) return p.City + " · " + error;
            // Observed is UTC seconds and is shown as local short time.
            return p.HasWeather ? p.City + " · read at " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(p.Observed).ToLocalTime().ToString("t") : p.City;
        }
    }

    internal sealed class AppearancePanel : Form {
        /// <summary>
        /// Stays null until a search result is picked. Saving only changes the place when it is
        /// set.
        /// </summary>
        private WeatherPlace chosen;
        private AppearancePanel() {
            Text = "Display properties · theme, hours, weather"; Font = new Font("Tahoma", 10); ClientSize = new Size(560, 700); MinimumSize = new Size(440, 430);
            StartPosition = FormStartPosition.CenterParent; ShowIcon = false; TopMost = true;
            UiPreferences p = Appearance.Current;
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, Padding = new Padding(18) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); scroll.Controls.Add(root); Controls.Add(scroll);
            Action<Control> add = delegate(Control c) { c.Dock = DockStyle.Fill; c.Margin = new Padding(0, 4, 0, 8); int row = root.RowCount++; root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.Controls.Add(c, 0, row); };
            Action<string> words = delegate(string text) { add(new Label { Text = text, AutoSize = true }); };
            words("How the window looks");
            ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; mode.Items.AddRange(new object[] { "Light", "Dark", "Dark during the hours below", "Follow the system" }); mode.SelectedIndex = p.Mode; add(mode);
            FlowLayoutPanel hours = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            DateTimePicker start = Clock(p.DarkStart), end = Clock(p.DarkEnd);
            hours.Controls.Add(new Label { Text = "Dark from", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }); hours.Controls.Add(start);
            hours.Controls.Add(new Label { Text = "until", AutoSize = true, Margin = new Padding(12, 6, 6, 0) }); hours.Controls.Add(end); add(hours);
            // The hour pickers only matter in mode 2, so they are enabled only then, both at start
            // and on every change.
            mode.SelectedIndexChanged += delegate { hours.Enabled = mode.SelectedIndex == 2; }; hours.Enabled = p.Mode == 2;
            CheckBox smooth = new CheckBox { Text = "Smooth animations · also follows the system setting", Checked = p.Smooth, AutoSize = true }; add(smooth);
            words("Weather at their window");
            CheckBox weather = new CheckBox { Text = "Show the weather of a city", Checked = p.WeatherEnabled, AutoSize = true }; add(weather);
            Label place = new Label { Text = p.HasPlace ? "City: " + p.City : "No city chosen yet.", AutoSize = true, ForeColor = SoftTheme.Muted }; add(place);
            TableLayoutPanel find = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, AutoSize = true }; find.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); find.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            TextBox query = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 8, 0) }; OverviewButton search = new OverviewButton { Text = "Search", Width = 110, Height = 40, Margin = Padding.Empty };
            find.Controls.Add(query, 0, 0); find.Controls.Add(search, 1, 0); add(find);
            ListBox results = new ListBox { Height = 120, IntegralHeight = false }; add(results);
            results.SelectedIndexChanged += delegate { WeatherPlace pick = results.SelectedItem as WeatherPlace; if (pick != null) { chosen = pick; place.Text = "City: " + pick.Label; } };
            search.Click += delegate {
                // Names must be at least two characters after trimming. A running search leaves
                // the button disabled, and this check turns a repeat click away.
                string name = query.Text.Trim(); if (name.Length < 2 || !search.Enabled) { place.Text = "Type at least two letters of a city."; return; }
                search.Enabled = false; place.Text = "Searching..."; results.Items.Clear();
                ThreadPool.QueueUserWorkItem(delegate {
                    List<WeatherPlace> found = null; string failure = "";
                    try { found = WeatherService.Search(name); } catch (Exception e) { failure = e.Message; }
                    // The result is applied on the UI thread. If the form's handle is gone,
                    // BeginInvoke throws and the result is dropped. The IsDisposed check covers
                    // closing between queueing and running.
                    try { BeginInvoke((Action)delegate {
                        if (IsDisposed) return; search.Enabled = true;
                        if (found == null) { place.Text = "Search failed: " + failure; return; }
                        foreach (WeatherPlace f in found) results.Items.Add(f);
                        // found is null only when Search threw. An empty list means the name
                        // matched nothing.
                        place.Text = found.Count == 0 ? "No city by that name." : "Pick your city from the list.";
                    }); } catch (InvalidOperationException) { }
                });
            };
            query.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; search.PerformClick(); } };
            ComboBox units = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }; units.Items.AddRange(new object[] { "°C · Celsius", "°F · Fahrenheit" }); units.SelectedIndex = p.Fahrenheit ? 1 : 0; add(units);
            OverviewButton save = new OverviewButton { Text = "Save display properties", Filled = true, Height = 48 }; add(save);
            save.Click += delegate {
                try {
                    UiPreferences next = Appearance.Current.Copy();
                    // Times are stored as minutes of the day: 20:00 becomes 1200 and 07:00 becomes
                    // 420.
                    next.Mode = mode.SelectedIndex; next.DarkStart = start.Value.Hour * 60 + start.Value.Minute; next.DarkEnd = end.Value.Hour * 60 + end.Value.Minute;
                    next.Smooth = smooth.Checked; next.WeatherEnabled = weather.Checked; next.Fahrenheit = units.SelectedIndex == 1;
                    // A new place drops the old city's reading, so the next refresh fetches at once.
                    if (chosen != null) { next.City = chosen.Label; next.Latitude = chosen.Lat; next.Longitude = chosen.Lon; next.HasPlace = true; next.HasWeather = false; next.Fetched = next.Observed = 0; }
                    // The theme is resolved from the saved preferences. Setting DialogResult
                    // closes the modal dialog with OK, which Show checks.
                    Appearance.Save(next); SoftTheme.Dark = Appearance.Resolve(); DialogResult = DialogResult.OK;
                } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Display properties"); }
            };
            Shown += delegate {
                Native.StyleWindow(Handle);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                if (Height > area.Height - 24) { Height = area.Height - 24; Top = area.Top + 12; }
            };
        }
        private static DateTimePicker Clock(int minutes) {
            // Places the minutes on today's date, so 1200 shows as 20:00. Only the hour and minute
            // are read back.
            return new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90, Value = DateTime.Today.AddMinutes(minutes) };
        }
        /// <summary>
        /// applied runs after the dialog is gone, so the owner can rebuild its theme.
        /// </summary>
        internal static void Show(Form owner, Action applied) {
            // The dialog is disposed before applied runs, and applied only runs after a successful
            // save.
            bool saved; using (AppearancePanel panel = new AppearancePanel()) saved = panel.ShowDialog(owner) == DialogResult.OK;
            if (saved) applied();
        }
    }
}
