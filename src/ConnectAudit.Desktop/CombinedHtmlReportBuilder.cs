/*
 * Wraps one or two audit reports into a standalone HTML page with a shared header and inline
 * styles. Each report is HTML-encoded into an iframe srcdoc attribute, so its own markup, styles
 * and scripts run inside the frame instead of mixing with the wrapper page. With both reports
 * present the page gets a tab strip and a small script that switches the visible panel. With one
 * report it shows that panel alone, with no tabs or script, and passing no content is an error
 * rather than an empty page.
 */
using System.Globalization;
using System.IO;
using System.Net;

namespace ConnectAudit.Desktop;

/// <summary>
/// Builds a single local HTML document that contains the SharePoint and Active Directory share audit reports in
/// iframes.
/// </summary>
internal static class CombinedHtmlReportBuilder
{
    /// <summary>
    /// Accepts either full document strings or inner <c>body</c> fragments; embedded <c>&lt;style&gt;</c> and
    /// <c>&lt;script&gt;</c> markup is preserved via iframe <c>srcdoc</c> encoding.
    /// </summary>
    internal static string Build(string? sharePointHtml, string? activeDirectoryHtml)
    {
        // Whitespace-only input counts as absent, so a blank SharePoint string with real Active
        // Directory content produces the single-panel Active Directory layout.
        var hasSharePoint = !string.IsNullOrWhiteSpace(sharePointHtml);
        var hasActiveDirectory = !string.IsNullOrWhiteSpace(activeDirectoryHtml);
        if (!hasSharePoint && !hasActiveDirectory)
        {
            // Thrown before any output is written when both inputs are null, empty or whitespace.
            throw new InvalidOperationException("At least one of SharePoint or Active Directory content is required.");
        }

        // The empty fallback is never emitted, because each branch below writes only the sources
        // it has checked are present.
        var spSrc = hasSharePoint ? ToHtmlSrcDocAttributeValue(sharePointHtml!) : "";
        var adSrc = hasActiveDirectory ? ToHtmlSrcDocAttributeValue(activeDirectoryHtml!) : "";

        var sb = new StringWriter(CultureInfo.InvariantCulture);
        sb.WriteLine("<!DOCTYPE html>");
        sb.WriteLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.WriteLine("<title>Connect Audit — report</title>");
        sb.WriteLine("<style>");
        // CSS custom properties shared by the tab buttons and panels below; the accent variable is
        // what marks the active tab.
        sb.WriteLine(":root{--bg:#f5f7fb;--surface:#ffffff;--surface2:#eef2ff;--border:#d6deee;--text:#0f172a;--muted:#64748b;--accent:#4f46e5;}");
        sb.WriteLine("*{box-sizing:border-box;}");
        sb.WriteLine("body{margin:0;background:radial-gradient(circle at top right,#eef2ff 0,#f8fafc 40%,#f5f7fb 100%);color:var(--text);font-family:Segoe UI,Inter,system-ui,-apple-system,sans-serif;min-height:100vh;}");
        sb.WriteLine(".wrap{width:100%;max-width:none;margin:0;padding:12px 14px 16px;}");
        sb.WriteLine("h1{font-size:1.2rem;font-weight:700;margin:0 0 6px;}");
        sb.WriteLine(".sub{margin:0 0 14px;color:var(--muted);font-size:.88rem;}");
        sb.WriteLine(".tabs{display:flex;gap:8px;flex-wrap:wrap;margin-bottom:12px;}");
        sb.WriteLine(".tabs button{border:1px solid var(--border);background:#fff;color:var(--text);border-radius:10px;padding:8px 14px;cursor:pointer;font-size:.86rem;font-weight:600;}");
        sb.WriteLine(".tabs button.active{border-color:var(--accent);color:var(--accent);background:var(--surface2);box-shadow:0 0 0 1px rgba(79,70,229,.15) inset;}");
        // Panels are hidden unless they carry the active class, which is why the single-report
        // branches also mark their section active.
        sb.WriteLine(".panel{display:none;border:1px solid var(--border);border-radius:12px;background:var(--surface);overflow:hidden;box-shadow:0 8px 22px rgba(15,23,42,.08);}");
        sb.WriteLine(".panel.active{display:block;}");
        // Frame height follows the viewport minus the header area, with a floor of 720px so a
        // short window still shows a usable report.
        sb.WriteLine(".report-frame{width:100%;height:calc(100dvh - 140px);min-height:720px;border:0;background:#fff;display:block;}");
        sb.WriteLine("</style></head><body><div class=\"wrap\">");
        sb.WriteLine("<h1>Connect Audit</h1>");
        // The invariant "u" format gives a sortable UTC timestamp ending in Z, encoded before it
        // is written into the markup.
        sb.WriteLine("<p class=\"sub\">Generated " + WebUtility.HtmlEncode(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture)) + " UTC</p>");

        // Each tab button names its panel through data-target, which must match the section ids
        // panel-sp and panel-ad used below.
        if (hasSharePoint && hasActiveDirectory)
        {
            sb.WriteLine("<div class=\"tabs\" role=\"tablist\">");
            sb.WriteLine("<button type=\"button\" id=\"btn-tab-sp\" class=\"active\" data-target=\"panel-sp\" role=\"tab\" aria-selected=\"true\">SharePoint</button>");
            sb.WriteLine("<button type=\"button\" id=\"btn-tab-ad\" data-target=\"panel-ad\" role=\"tab\" aria-selected=\"false\">Active Directory</button>");
            sb.WriteLine("</div>");
            // SharePoint starts visible, matching the button already marked active with
            // aria-selected true.
            sb.WriteLine("<section id=\"panel-sp\" class=\"panel active\" role=\"tabpanel\">");
            sb.WriteLine($"<iframe class=\"report-frame\" title=\"SharePoint report\" srcdoc=\"{spSrc}\"></iframe>");
            sb.WriteLine("</section>");
            sb.WriteLine("<section id=\"panel-ad\" class=\"panel\" role=\"tabpanel\">");
            sb.WriteLine($"<iframe class=\"report-frame\" title=\"Active Directory report\" srcdoc=\"{adSrc}\"></iframe>");
            sb.WriteLine("</section>");
            sb.WriteLine("<script>");
            // On each click the script clears active and aria-selected from every button and
            // panel, then marks the clicked button and the panel named by its data-target.
            sb.WriteLine("document.querySelectorAll('.tabs button').forEach(function(btn){");
            sb.WriteLine("btn.addEventListener('click',function(){");
            sb.WriteLine("document.querySelectorAll('.tabs button').forEach(function(b){b.classList.remove('active');b.setAttribute('aria-selected','false');});");
            sb.WriteLine("document.querySelectorAll('.panel').forEach(function(p){p.classList.remove('active');});");
            sb.WriteLine("btn.classList.add('active');btn.setAttribute('aria-selected','true');");
            sb.WriteLine("var panel=document.getElementById(btn.getAttribute('data-target'));if(panel){panel.classList.add('active');}");
            sb.WriteLine("});");
            sb.WriteLine("});");
            sb.WriteLine("</script>");
        }
        else if (hasSharePoint)
        {
            sb.WriteLine("<section id=\"panel-sp\" class=\"panel active\" role=\"tabpanel\">");
            sb.WriteLine($"<iframe class=\"report-frame\" title=\"SharePoint report\" srcdoc=\"{spSrc}\"></iframe>");
            sb.WriteLine("</section>");
        }
        else
        {
            sb.WriteLine("<section id=\"panel-ad\" class=\"panel active\" role=\"tabpanel\">");
            sb.WriteLine($"<iframe class=\"report-frame\" title=\"Active Directory report\" srcdoc=\"{adSrc}\"></iframe>");
            sb.WriteLine("</section>");
        }

        sb.WriteLine("</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// HtmlEncode also turns double quotes into entities, so a report containing a quote cannot end
    /// the double-quoted srcdoc attribute early.
    /// </summary>
    private static string ToHtmlSrcDocAttributeValue(string html)
    {
        // Apply HTML entity encoding once; the browser decodes the attribute back to the raw markup for srcdoc (do not double-encode).
        return WebUtility.HtmlEncode(html);
    }
}
