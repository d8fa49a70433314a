using System.Net;

namespace PelbeTec.Server.App.Views;

/// <summary>
/// A one-field rich-text editor page for a web view: the body is editable; <c>exec(cmd,arg)</c>
/// runs an editing command, <c>insVar(token)</c> inserts a template variable, and every change
/// posts <c>{slot, html}</c> back to the app.
/// </summary>
public static class HtmlEditorDoc
{
    public static string Build(string html, string slot, string css) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>body{margin:0;font-family:sans-serif;font-size:14px}"
        + "#ed{min-height:100px;padding:8px;outline:none}" + css + "</style></head><body>"
        + "<div id=\"ed\" contenteditable=\"true\">" + html + "</div><script>"
        + "var ed=document.getElementById('ed');"
        + "function post(){window.__post({slot:'" + WebUtility.HtmlEncode(slot) + "',html:ed.innerHTML});}"
        + "function exec(c,a){ed.focus();document.execCommand(c,false,a);post();}"
        + "function insVar(t){ed.focus();document.execCommand('insertText',false,t);post();}"
        + "window.__flush=post;ed.addEventListener('input',post);"
        + "</script></body></html>";
}
