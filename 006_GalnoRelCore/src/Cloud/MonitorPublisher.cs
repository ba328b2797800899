using System.Net;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// The booth's own monitor page (<see cref="CloudPaths.MonitorPage"/>), and the monitor files that
/// are blanked when they should show nothing any more. The page reads <c>status.json</c> beside it
/// every push interval and shows it; while the booth names a command server in its status it also
/// holds the control panel, which posts the plain remote commands on the PIN's topic
/// (<see cref="RemoteControl.Topic"/>, worked out in the browser, so the PIN never leaves it).
/// </summary>
public static class MonitorPublisher
{
    private const string CacheControl = "public, max-age=30";

    /// <summary>Uploads this booth's monitor page. Nothing is published without a monitor key.</summary>
    public static async Task PublishAsync(ICloudStorage storage, Profile profile, BoothIdentity booth, CancellationToken ct = default)
    {
        string key = profile.Cloud.MonitorKey;
        if (key.Length == 0) return;
        await storage.PutAsync(CloudPaths.MonitorPage(key, booth.Id),
            Encoding.UTF8.GetBytes(MonitorPage(booth, key, profile.Monitor)), "text/html; charset=utf-8", CacheControl, ct);
    }

    /// <summary>
    /// Overwrites monitor files that should no longer show anything: the history index, the sealed
    /// guest list under its old name, and offered designs. Each keeps a readable form: an empty
    /// index, an empty object, a transparent pixel.
    /// </summary>
    public static async Task BlankMonitorFilesAsync(ICloudStorage storage, string monitorKey, string boothId, bool history,
        string? contactsFile, IEnumerable<string>? templateFiles, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(monitorKey)) return;
        if (history)
            await storage.PutAsync(CloudPaths.MonitorFile(monitorKey, boothId, "history/index.json"),
                "{\"days\":[]}"u8.ToArray(), "application/json", CacheControl, ct);
        if (contactsFile is { Length: > 0 })
            await storage.PutAsync(CloudPaths.MonitorFile(monitorKey, boothId, contactsFile),
                "{}"u8.ToArray(), "application/json", CacheControl, ct);
        foreach (string template in templateFiles ?? [])
            await storage.PutAsync(CloudPaths.MonitorFile(monitorKey, boothId, template),
                BlankPixel, "image/png", CacheControl, ct);
    }

    /// <summary>
    /// Takes a booth's pages out of a monitor key it no longer uses: the page there says it was
    /// retired, the status holds only the booth's id, and the other files are blanked.
    /// </summary>
    public static async Task RetireFolderAsync(ICloudStorage storage, string monitorKey, BoothIdentity booth,
        string? contactsFile, IEnumerable<string> templateFiles, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(monitorKey)) return;
        await storage.PutAsync(CloudPaths.MonitorPage(monitorKey, booth.Id), Encoding.UTF8.GetBytes(
            "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"robots\" content=\"noindex\">" +
            "<title>Retired</title></head><body style=\"font-family:Segoe UI,Arial,sans-serif;padding:24px\">" +
            "<h1>This monitor address was retired</h1><p>Ask the booth's owner for its new address.</p></body></html>"),
            "text/html; charset=utf-8", CacheControl, ct);
        await storage.PutAsync(CloudPaths.Status(monitorKey, booth.Id),
            Encoding.UTF8.GetBytes(CloudJson.Serialize(new BoothStatus { BoothId = booth.Id })), "application/json", CacheControl, ct);
        await BlankMonitorFilesAsync(storage, monitorKey, booth.Id, true, contactsFile, templateFiles, ct);
    }

    /// <summary>A 1 by 1 transparent PNG.</summary>
    private static readonly byte[] BlankPixel = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    /// <summary>The page, with the booth's id, name and key and the viewer's theme written in.</summary>
    private static string MonitorPage(BoothIdentity booth, string monitorKey, MonitorSettings show)
    {
        string boothJson = JsonSerializer.Serialize(new { id = booth.Id, key = monitorKey, commands = RemoteControl.Commands })
            .Replace("</", "<\\/", StringComparison.Ordinal);
        var (background, card, ink, muted) = show.IsDark
            ? ("#15191e", "#20262d", "#e8edf2", "#9aa7b4") : ("#f4f6f8", "#ffffff", "#17202a", "#5d6b78");
        return "<!doctype html><html><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">" +
            "<title>" + WebUtility.HtmlEncode(booth.Name) + "</title><style>" +
            $"body{{margin:0;font-family:Segoe UI,Arial,sans-serif;background:{background};color:{ink}}}" +
            $"main{{max-width:720px;margin:0 auto;padding:16px}}section{{background:{card};border-radius:12px;padding:12px 16px;margin:12px 0}}" +
            $"h1{{margin:8px 0 0}}.muted{{color:{muted}}}.row{{display:flex;justify-content:space-between;gap:12px;padding:3px 0}}" +
            ".dot{display:inline-block;width:10px;height:10px;border-radius:5px;margin-right:6px}" +
            ".bad{color:#c0392b;font-weight:bold}button{margin:4px 6px 4px 0;padding:6px 12px}</style></head><body><main>" +
            "<h1>" + WebUtility.HtmlEncode(booth.Name) + "</h1><p id=\"when\" class=\"muted\">Waiting for the booth's status…</p>" +
            "<section id=\"status\"></section><section id=\"events\"></section><section id=\"control\" hidden>" +
            "<strong>Control</strong><p class=\"muted\">The booth's control PIN:</p><input id=\"pin\" type=\"password\" autocomplete=\"off\">" +
            "<div id=\"buttons\"></div><p id=\"sent\" class=\"muted\"></p></section></main><script>" +
            "const B=" + boothJson + ";" +
            """
            const $=id=>document.getElementById(id);let S=null;
            function add(box,label,value,bad){if(value===null||value===undefined||value==='')return;const r=document.createElement('div');r.className='row';
            const a=document.createElement('span');a.textContent=label;const b=document.createElement('span');b.textContent=value;if(bad)b.className='bad';r.append(a,b);box.append(r);}
            function device(box,label,ok,name,note){if(ok===null||ok===undefined)return;const r=document.createElement('div');r.className='row';const a=document.createElement('span');
            const d=document.createElement('span');d.className='dot';d.style.background=ok?'#27ae60':'#c0392b';a.append(d,label+(name?' ('+name+')':''));
            const b=document.createElement('span');b.textContent=ok?'OK':(note||'Not working');if(!ok)b.className='bad';r.append(a,b);box.append(r);}
            function show(s){S=s;const st=$('status');st.replaceChildren();const age=(Date.now()-Date.parse(s.UpdatedUtc))/1000;
            $('when').textContent=isNaN(age)?'No status yet.':'Updated '+Math.max(0,Math.round(age/60))+' min ago'+(age>3*(s.IntervalSeconds||60)?'. The booth has gone quiet.':'.');
            add(st,'State',s.OutOfService?'Out of service':s.Paused?'Paused':'Running',s.OutOfService||s.Paused);
            add(st,'Screen',s.Screen);add(st,'Session now',s.CurrentSession);
            device(st,'Camera',s.CameraOk,s.CameraName,s.CameraNote);device(st,'Printer',s.PrinterOk,s.PrinterName);device(st,'Card reader',s.ReaderOk,s.ReaderName);
            add(st,'Prints today',s.PrintsToday);if(s.PrintsRemaining!=null)add(st,'Prints left on the roll',s.PrintsRemaining+(s.RollSize?' of '+s.RollSize:''));
            if(s.Today){add(st,'Sessions today',s.Today.Sessions);add(st,'Paid today',s.Today.Paid);if(s.Today.Revenue!=null)add(st,'Revenue today',s.Today.Revenue+' '+(s.Today.Currency||''));add(st,'Declines today',s.Today.Declines);}
            add(st,'Clock',s.ClockProblem,true);if(s.LastError)add(st,'Last error',s.LastError+(s.LastErrorUtc?' ('+new Date(s.LastErrorUtc).toLocaleString()+')':''),true);
            if(s.LastCommand)add(st,'Last command',s.LastCommand.Command+': '+s.LastCommand.Result,!s.LastCommand.Ok);
            add(st,'Profile',s.Profile);add(st,'Version',s.AppVersion);if(s.UptimeSeconds!=null)add(st,'Up for',Math.round(s.UptimeSeconds/3600)+' h');
            const ev=$('events');ev.replaceChildren();for(const e of s.Events||[])add(ev,new Date(e.Utc).toLocaleString(),e.Text,e.Kind==='fault');ev.hidden=!(s.Events||[]).length;
            $('control').hidden=!s.RemoteServer;}
            async function load(){try{const r=await fetch('status.json?t='+Date.now(),{cache:'no-store'});if(r.ok)show(await r.json());}catch(e){}
            setTimeout(load,1000*Math.max(15,(S&&S.IntervalSeconds)||60));}
            function b32(bytes){const a='abcdefghijklmnopqrstuvwxyz234567';let o='',buf=0,bits=0;for(const x of bytes){buf=(buf<<8)|x;bits+=8;while(bits>=5){o+=a[(buf>>(bits-5))&31];bits-=5;}}
            if(bits>0)o+=a[(buf<<(5-bits))&31];return o;}
            async function send(cmd){const pin=$('pin').value.trim();if(pin.length<4){$('sent').textContent='Type the control PIN first.';return;}
            const t=new TextEncoder(),k=await crypto.subtle.importKey('raw',t.encode(pin),{name:'HMAC',hash:'SHA-256'},false,['sign']);
            const topic='vb-'+b32(new Uint8Array(await crypto.subtle.sign('HMAC',k,t.encode('galnorel-remote|'+B.key+'|'+B.id))).slice(0,16));
            const body=JSON.stringify({id:crypto.randomUUID(),booth:B.id,cmd:cmd,at:Date.now()});
            try{const r=await fetch(S.RemoteServer+'/'+topic,{method:'POST',body:body});$('sent').textContent=r.ok?'Sent '+cmd+'. The booth answers on its next status.':'Not sent: the server answered '+r.status+'.';}
            catch(e){$('sent').textContent='Not sent: the server could not be reached.';}}
            for(const c of B.commands){const b=document.createElement('button');b.textContent=c;b.onclick=()=>send(c);$('buttons').append(b);}
            load();
            </script></body></html>
            """;
    }
}
