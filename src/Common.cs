/*
 * Turns JSON text, including PowerShell output with other text in front of it, into loosely typed
 * objects and reads their fields with fallbacks; it also formats sizes and durations for display.
 * Js.Array finds where the JSON starts and deserializes it. D, G, S, L, B and A then read the
 * resulting dictionaries and return empty values or null instead of throwing, so callers can chain
 * lookups. Fmt turns byte counts, milliseconds and hour counts into short strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MiroRia {
internal static class Js {
    // phân tích JSON, kể cả khi có dòng chữ của PowerShell chen trước JSON
    public static object[] Array(string psOut) {
        if (string.IsNullOrEmpty(psOut)) return new object[0];
        // The earlier of the first '[' or '{' marks where JSON begins, so "WARNING: x\r\n[{...}]"
        // is cut to start at '['. Input containing neither character throws, with at most 300
        // characters of the text as the message.
        int startA = psOut.IndexOf('['), startO = psOut.IndexOf('{');
        if (startA < 0 && startO < 0) throw new Exception(psOut.Length > 300 ? psOut.Substring(0, 300) : psOut);
        int start = startA < 0 ? startO : (startO < 0 ? startA : Math.Min(startA, startO));
        string json = psOut.Substring(start);
        JavaScriptSerializer ser = new JavaScriptSerializer();
        ser.MaxJsonLength = 50 * 1024 * 1024;
        object o = ser.DeserializeObject(json);
        // A single object is wrapped in a one-element array, so callers can always iterate the
        // result.
        return o as object[] ?? new object[] { o };
    }

    /// <summary>
    /// Any input that is not a dictionary, including null, becomes an empty dictionary.
    /// </summary>
    public static Dictionary<string, object> D(object o) {
        return o as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    public static object G(Dictionary<string, object> d, string k) {
        object v; return d.TryGetValue(k, out v) ? v : null;
    }
    public static string S(Dictionary<string, object> d, string k) {
        object v = G(d, k);
        return v == null ? "" : Convert.ToString(v);
    }
    public static long? L(Dictionary<string, object> d, string k) {
        object v = G(d, k);
        if (v == null) return null;
        // JSON numbers and numeric strings convert; a value such as "abc" gives null instead of
        // throwing.
        try { return Convert.ToInt64(v); } catch { return null; }
    }
    public static bool? B(Dictionary<string, object> d, string k) {
        object v = G(d, k);
        // Only a real JSON boolean counts, so the string "true" gives null.
        return v is bool ? (bool)v : (bool?)null;
    }
    public static object[] A(Dictionary<string, object> d, string k) {
        return G(d, k) as object[] ?? new object[0];
    }
}

internal static class Fmt {
    /// <summary>
    /// The thresholds are binary units, 2^40 and 2^30. For example, 5368709120 gives "5.0 GB",
    /// 21474836480 gives "20 GB" and anything under 1 GB is shown in MB.
    /// </summary>
    public static string Size(long b) {
        if (b >= 1099511627776L) return (b / 1099511627776.0).ToString("N2") + " TB";
        if (b >= 10L * 1073741824) return (b / 1073741824.0).ToString("N0") + " GB";
        if (b >= 1073741824L) return (b / 1073741824.0).ToString("N1") + " GB";
        return (b / 1048576.0).ToString("N0") + " MB";
    }
    public static string Dur(double ms) {
        TimeSpan t = TimeSpan.FromMilliseconds(ms);
        // Hours come from the floor of TotalHours, so time past a day keeps counting: 90000000 ms
        // gives "25:00:00".
        return string.Format("{0:00}:{1:00}:{2:00}", (int)Math.Floor(t.TotalHours), t.Minutes, t.Seconds);
    }
    /// <summary>
    /// 8760 is the number of hours in a 365-day year. From that point up the text adds years, and
    /// below it adds days, so 1000 gives "1,000 giờ (~42 ngày)".
    /// </summary>
    public static string Hours(double h) {
        double d = h / 8760.0;
        return d >= 1 ? h.ToString("N0") + " giờ (~" + d.ToString("N1") + " năm)"
                      : h.ToString("N0") + " giờ (~" + (h / 24).ToString("N0") + " ngày)";
    }
}
}
