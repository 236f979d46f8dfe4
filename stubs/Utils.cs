// Stand-in for WELRODOR.Utils: small working versions of the helpers that the jobs call.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace WELRODOR.Utils
{
  public static class CommonHelper
  {
    public static int? GetInt(object value)
    {
      int result;
      return value != null && int.TryParse(value.ToString(), out result) ? result : (int?)null;
    }

    public static int GetInt(this object value, int defaultValue)
    {
      return GetInt(value) ?? defaultValue;
    }

    public static Guid GetGuid(this object value)
    {
      return GetGuidNullable(value) ?? Guid.Empty;
    }

    public static Guid? GetGuidNullable(object value)
    {
      Guid result;
      return value != null && Guid.TryParse(value.ToString(), out result) ? result : (Guid?)null;
    }

    public static DateTime? GetDate(this object value)
    {
      DateTime result;
      if (value is DateTime)
      {
        return (DateTime)value;
      }
      return value != null && DateTime.TryParse(value.ToString(), out result) ? result : (DateTime?)null;
    }

    public static bool GetBool(this object value, bool defaultValue = false)
    {
      bool result;
      var text = value == null ? "" : value.ToString();
      if (bool.TryParse(text, out result))
      {
        return result;
      }
      return GetInt(text).HasValue ? GetInt(text) != 0 : defaultValue;
    }

    /// <summary>Minutes as hours and minutes, e.g. 90 -> "1:30".</summary>
    public static string GetDurationString(object minutes)
    {
      var total = GetInt(minutes, 0);
      return string.Format("{0}{1}:{2:00}", total < 0 ? "-" : "", Math.Abs(total) / 60, Math.Abs(total) % 60);
    }

    public static List<KeyValuePair<string, string>> GetKeyValuePairsFromString(string text, string splitter, string delimiter)
    {
      return text.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries)
        .Select(pair => pair.Split(new[] { splitter }, 2, StringSplitOptions.None))
        .Select(parts => new KeyValuePair<string, string>(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : null))
        .ToList();
    }
  }

  public class StopWatch
  {
    private readonly Stopwatch _watch = Stopwatch.StartNew();

    public long TimeTaken
    {
      get { return _watch.ElapsedMilliseconds; }
    }

    public string EndTick(string text = null)
    {
      return (text ?? "") + TimeTaken + " ms";
    }

    public void EndTick(log4net.ILog log, string text, int minMilliseconds = 0)
    {
      if (TimeTaken >= minMilliseconds)
      {
        log.Info(EndTick(text));
      }
    }
  }

  public static class HtmlStringTools
  {
    public enum EStripType { EntireContent, BreakTags_BeforeClosing }

    public static string StripHTML(string html, EStripType type)
    {
      var text = Regex.Replace(html ?? "", @"<br\s*/?>|</p>|</div>|</li>|</tr>", Environment.NewLine, RegexOptions.IgnoreCase);
      if (type == EStripType.EntireContent)
      {
        text = Regex.Replace(text, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      }
      return System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
    }
  }
}

namespace WELRODOR.Utils.DateFormatting
{
  public static class DateRangeFormatter
  {
    public static string FormatDateRange(DataRow row, string column)
    {
      return FormatDateRange(CommonHelper.GetDate(row[column]));
    }

    public static string FormatDateRange(DateTime? from, DateTime? to = null, string format = null)
    {
      format = format ?? CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
      var text = from.HasValue ? from.Value.ToString(format) : "";
      return to.HasValue ? text + " - " + to.Value.ToString(format) : text;
    }
  }
}

namespace WELRODOR.Utils.Extensions
{
  public static class StringExtensions
  {
    public static string EnsureEndsWith(this string text, string end)
    {
      return text.EndsWith(end) ? text : text + end;
    }
  }
}

namespace WELRODOR.Utils.Enumerations
{
  public enum YesNo { undefined }
}
