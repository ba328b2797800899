using System.Net;
using System.Text;
using System.Text.Json;
using GalnoRel.Core.Abstractions;
using GalnoRel.Core.Models;

namespace GalnoRel.Core.Cloud;

/// <summary>
/// The booth's own monitor page (<see cref="CloudPaths.MonitorPage"/>), the fleet page beside the
/// shared index, and the monitor files that are blanked when they should show nothing any more.
/// The page reads <c>status.json</c> beside it every push interval and shows it, with the history
/// files when the status offers them; while the booth names a command server in its status it also
/// holds the control panel, which posts the remote commands on the PIN's topic
/// (<see cref="RemoteControl.Topic"/>) and signs the signed ones (<see cref="RemoteControl.Signature"/>),
/// and the guests' list opens as <see cref="ContactsVault"/> sealed it. All of it is worked out in
/// the browser, so the PIN never leaves it.
/// </summary>
public static class MonitorPublisher
{
    private const string CacheControl = "public, max-age=30";

    /// <summary>
    /// Uploads this booth's monitor page, merges the booth into the key's index and uploads the
    /// fleet page that lists it. Nothing is published without a monitor key.
    /// </summary>
    public static async Task PublishAsync(ICloudStorage storage, Profile profile, BoothIdentity booth, CancellationToken ct = default)
    {
        string key = profile.Cloud.MonitorKey;
        if (key.Length == 0) return;
        await storage.PutAsync(CloudPaths.MonitorPage(key, booth.Id),
            Encoding.UTF8.GetBytes(MonitorPage(booth, key, profile.Monitor)), "text/html; charset=utf-8", CacheControl, ct);
        var index = BoothIndex.Merge(await storage.GetAsync(CloudPaths.Index(key), ct), booth.Id, booth.Name, DateTime.UtcNow);
        await storage.PutAsync(CloudPaths.Index(key), index.ToJsonBytes(), "application/json", CacheControl, ct);
        await storage.PutAsync(CloudPaths.FleetPage(key),
            Encoding.UTF8.GetBytes(FleetPage(profile.Monitor)), "text/html; charset=utf-8", CacheControl, ct);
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

    /// <summary>What both pages start with: the title and the viewer's theme, with the style left open.</summary>
    private static string Head(string title, MonitorSettings show)
    {
        var (background, card, ink, muted) = show.IsDark
            ? ("#15191e", "#20262d", "#e8edf2", "#9aa7b4") : ("#f4f6f8", "#ffffff", "#17202a", "#5d6b78");
        return "<!doctype html><html><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">" +
            "<title>" + WebUtility.HtmlEncode(title) + "</title><style>" +
            $"body{{margin:0;font-family:Segoe UI,Arial,sans-serif;background:{background};color:{ink}}}" +
            $"main{{max-width:720px;margin:0 auto;padding:16px}}section{{background:{card};border-radius:12px;padding:12px 16px;margin:12px 0}}" +
            $"h1{{margin:8px 0 0}}.muted{{color:{muted}}}.row{{display:flex;justify-content:space-between;gap:12px;padding:3px 0}}" +
            ".bad{color:#c0392b;font-weight:bold}a{color:inherit}";
    }

    /// <summary>
    /// The page with a row per booth in the key's index, each read from that booth's own status
    /// and linking to its page, most recently seen first; a booth with no report for
    /// <see cref="RemoteControl.GoneMinutes"/> is marked missing.
    /// </summary>
    private static string FleetPage(MonitorSettings show)
    {
        string fleetJson = JsonSerializer.Serialize(new { index = CloudPaths.IndexFile, status = CloudPaths.StatusFile,
            page = CloudPaths.MonitorPageFile, gone = RemoteControl.GoneMinutes });
        return Head("All my booths", show) + "</style></head><body><main><h1>All my booths</h1>" +
            "<p id=\"when\" class=\"muted\">Reading the booths…</p><section id=\"list\"></section></main><script>" +
            "const F=" + fleetJson + ";" +
            """
            const $=id=>document.getElementById(id),get=async f=>{try{const r=await fetch(f+'?t='+Date.now(),{cache:'no-store'});return r.ok?await r.json():null;}catch(e){return null;}};
            async function load(){const i=await get(F.index),rows=await Promise.all(((i&&i.Booths)||[]).map(async b=>{const s=await get(b.Id+'/'+F.status);
            return {b,s,at:s?Date.parse(s.UpdatedUtc):NaN};}));rows.sort((x,y)=>(isNaN(y.at)?0:y.at)-(isNaN(x.at)?0:x.at));const list=$('list');list.replaceChildren();
            for(const {b,s,at} of rows){const age=(Date.now()-at)/60000,gone=!(age<=F.gone),r=document.createElement('div'),a=document.createElement('a'),v=document.createElement('span');
            r.className='row';a.href=b.Id+'/'+F.page;a.textContent=(s&&s.Name)||b.Name;
            v.textContent=gone?'Missing'+(isNaN(age)?', no report yet':', no report for '+Math.round(age)+' min'):(s.OutOfService?'Out of service':s.Paused?'Paused':'Running')+', updated '+Math.max(0,Math.round(age))+' min ago';
            if(gone||s.OutOfService||s.Paused)v.className='bad';r.append(a,v);list.append(r);}
            $('when').textContent=rows.length?rows.length+' booths. A row opens that booth\'s page.':'No booth has published here yet.';setTimeout(load,60000);}
            load();
            </script></body></html>
            """;
    }

    /// <summary>The page, with the booth's id, name and key and the viewer's theme written in.</summary>
    private static string MonitorPage(BoothIdentity booth, string monitorKey, MonitorSettings show)
    {
        // The page sits one folder per slash of its key below the bucket's root, where the
        // sessions' strips and gallery pages are.
        string up = string.Concat(Enumerable.Repeat("../", CloudPaths.MonitorPage(monitorKey, booth.Id).Count(c => c == '/')));
        string boothJson = JsonSerializer.Serialize(new { id = booth.Id, key = monitorKey, commands = RemoteControl.Commands,
                sign = RemoteControl.MinSigningPinLength, iter = ContactsVault.Iterations, months = GuestList.MonthsFile,
                day = MonitorHistory.DayFile("*"), strip = up + CloudPaths.Strip("*"), gallery = up + CloudPaths.GalleryPage("*") })
            .Replace("</", "<\\/", StringComparison.Ordinal);
        return Head(booth.Name, show) +
            ".dot{display:inline-block;width:10px;height:10px;border-radius:5px;margin-right:6px}" +
            "button{margin:4px 6px 4px 0;padding:6px 12px}input{margin:2px 4px 2px 0;max-width:9em}</style></head><body><main>" +
            "<h1>" + WebUtility.HtmlEncode(booth.Name) + "</h1><p id=\"when\" class=\"muted\">Waiting for the booth's status…</p>" +
            "<section id=\"status\"></section><section id=\"events\"></section>" +
            "<section id=\"history\" hidden><strong>Recent photos</strong><div id=\"months\"></div><div id=\"days\"></div></section>" +
            "<section id=\"control\" hidden>" +
            "<strong>Control</strong><p class=\"muted\">The booth's control PIN:</p><input id=\"pin\" type=\"password\" autocomplete=\"off\">" +
            "<div id=\"buttons\"></div><div id=\"signed\"></div><p id=\"sent\" class=\"muted\"></p></section>" +
            "<section id=\"guests\" hidden><strong>Guests' phone numbers and emails</strong><p id=\"gnote\" class=\"muted\"></p>" +
            "<button id=\"gopen\">Show them</button><div id=\"glist\"></div></section></main><script>" +
            "const B=" + boothJson + ";" +
            """
            const $=id=>document.getElementById(id);let S=null,F=null,H=null;
            function add(box,label,value,bad){if(value===null||value===undefined||value==='')return;const r=document.createElement('div');r.className='row';
            const a=document.createElement('span');a.textContent=label;const b=document.createElement('span');b.textContent=value;if(bad)b.className='bad';r.append(a,b);box.append(r);}
            function device(box,label,ok,name,note){if(ok===null||ok===undefined)return;const r=document.createElement('div');r.className='row';const a=document.createElement('span');
            const d=document.createElement('span');d.className='dot';d.style.background=ok?'#27ae60':'#c0392b';a.append(d,label+(name?' ('+name+')':''));
            const b=document.createElement('span');b.textContent=ok?'OK':(note||'Not working');if(!ok)b.className='bad';r.append(a,b);box.append(r);}
            function el(tag,props,...kids){const e=Object.assign(document.createElement(tag),props);e.append(...kids);return e;}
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
            $('control').hidden=!s.RemoteServer;$('history').hidden=!s.History;if(s.History)history();
            const C=s.Contacts;$('guests').hidden=!C;if(C){$('gnote').textContent=C.Published?C.Count+' on the list. They open with the control PIN, in this browser only.':C.Why;$('gopen').hidden=!C.Published;}
            const f=JSON.stringify([s.JalleDor,s.Payment&&{...s.Payment,AskingNow:0}]);if(f!==F){F=f;forms(s.JalleDor,s.Payment);}}
            async function get(f){try{const r=await fetch(f+'?t='+Date.now(),{cache:'no-store'});return r.ok?await r.json():null;}catch(e){return null;}}
            async function load(){try{const r=await fetch('status.json?t='+Date.now(),{cache:'no-store'});if(r.ok)show(await r.json());}catch(e){}
            setTimeout(load,1000*Math.max(15,(S&&S.IntervalSeconds)||60));}
            async function history(){const i=await get('history/index.json'),m=await get(B.months),h=JSON.stringify([i,m]);if(h===H)return;H=h;
            const mb=$('months');mb.replaceChildren();for(const x of (m&&m.months)||[])add(mb,x.month,x.sessions+' sessions, '+x.prints+' prints, '+x.revenue);
            const d=$('days');d.replaceChildren();for(const day of (i&&i.Days)||[]){const e=el('details',{},el('summary',{textContent:day.Day+': '+day.Sessions+' sessions'+
            (day.Prints!=null?', '+day.Prints+' prints':'')+(day.Revenue!=null?', '+day.Revenue:'')}));d.append(e);
            e.ontoggle=async()=>{if(!e.open||e.done)return;e.done=1;for(const x of (await get(B.day.replace('*',day.Day)))||[]){const c=x.Code;
            e.append(el('div',{className:'row'},el('a',{href:B.gallery.replace('*',c),target:'_blank'},el('img',{src:B.strip.replace('*',c),height:90,loading:'lazy',onerror(){this.remove();}}),' '+c),
            el('span',{textContent:new Date(x.StartedUtc).toLocaleTimeString()+' · '+(x.Kind||'')+' · '+x.Photos+' photos, '+x.Prints+' prints'+(x.Paid!=null?', '+x.Paid:'')})));}};}
            if(d.firstChild)d.firstChild.open=true;}
            function b32(bytes){const a='abcdefghijklmnopqrstuvwxyz234567';let o='',buf=0,bits=0;for(const x of bytes){buf=(buf<<8)|x;bits+=8;while(bits>=5){o+=a[(buf>>(bits-5))&31];bits-=5;}}
            if(bits>0)o+=a[(buf<<(5-bits))&31];return o;}
            const t=new TextEncoder(),hex=b=>Array.from(b,x=>x.toString(16).padStart(2,'0')).join(''),b64=s=>Uint8Array.from(atob(s),c=>c.charCodeAt(0));
            async function hmac(key,text){const k=await crypto.subtle.importKey('raw',typeof key==='string'?t.encode(key):key,{name:'HMAC',hash:'SHA-256'},false,['sign']);
            return new Uint8Array(await crypto.subtle.sign('HMAC',k,t.encode(text)));}
            function pin(n,out){const p=$('pin').value.trim();if(p.length<n)out.textContent=n>4?'This needs the control PIN, of '+n+' or more characters.':'Type the control PIN first.';return p.length<n?null:p;}
            async function send(cmd,args,file){const signed=args!==undefined,p=pin(signed?B.sign:4,$('sent'));if(!p)return;
            const url=S.RemoteServer+'/vb-'+b32((await hmac(p,'galnorel-remote|'+B.key+'|'+B.id)).slice(0,16));
            try{if(file){$('sent').textContent='Sending the file…';const r=await fetch(url+'?filename='+encodeURIComponent(file.name),{method:'PUT',body:file});
            const a=r.ok&&(await r.json()).attachment;if(!a){$('sent').textContent='Not sent: the server would not take the file.';return;}args.url=a.url;}
            const c={id:crypto.randomUUID(),booth:B.id,cmd:cmd,at:Date.now()};
            if(signed){c.args=typeof args==='string'?args:JSON.stringify(args);c.sig=hex(await hmac(await hmac(p,'galnorel-sign|'+B.key+'|'+B.id),[c.id,c.booth,cmd,c.at,c.args].join('|')));}
            const r=await fetch(url,{method:'POST',body:JSON.stringify(c)});$('sent').textContent=r.ok?'Sent '+cmd+'. The booth answers on its next status.':'Not sent: the server answered '+r.status+'.';}
            catch(e){$('sent').textContent='Not sent: the server could not be reached.';}}
            for(const c of B.commands){const b=document.createElement('button');b.textContent=c;b.onclick=()=>send(c);$('buttons').append(b);}
            const r2=v=>Number(Math.round(v+'e2')+'e-2'),line=(label,...kids)=>el('div',{className:'row'},el('span',{textContent:label}),el('span',{},...kids));
            function part(box,title,note){const g=el('div',{},el('p',{},el('strong',{textContent:title})),el('p',{className:'muted',textContent:note||''}));box.append(g);return g;}
            function forms(J,P){const box=$('signed');box.replaceChildren();
            if(J&&J.Prices.length){const g=part(box,'Prices',J.PricesBlocked||(J.PricesPending?'A change waits for the guest to finish.':''));
            const rows=J.Prices.map(p=>{const i=el('input',{type:'number',step:'0.01',min:'0.01',value:r2(p.Value)});g.append(line(p.What+' ('+p.Where+')',i));return [p,i];});
            g.append(el('button',{textContent:'Change prices',onclick:()=>send('set-prices',{changes:rows.filter(([p,i])=>Number(i.value)!==r2(p.Value)).map(([p,i])=>({slot:p.Id,from:r2(p.Value),to:Number(i.value)}))})}));}
            if(J&&J.Strips&&J.Strips.length){const g=part(box,'Strip',J.StripsBlocked||(J.StripPending?'A swap waits for the guest to finish.':''));
            const d=el('select'),file=el('input',{type:'file',accept:'image/png'}),tl=el('a',{target:'_blank',textContent:'its template'});
            for(const o of J.Strips)d.append(el('option',{value:o.Name,textContent:o.Label+' ('+o.WidthPx+' × '+o.HeightPx+' px'+(o.SwappedFile?', now '+o.SwappedFile:'')+')'}));
            d.onchange=()=>{const o=J.Strips[d.selectedIndex];tl.href=o.Template||'';tl.hidden=!o.Template;};d.onchange();
            g.append(line('Design',d,' ',tl),line('New PNG',file),el('button',{textContent:'Swap the strip',onclick:async()=>{const x=file.files[0];if(!x){$('sent').textContent='Pick a PNG first.';return;}
            send('swap-overlay',{design:d.value,sha256:hex(new Uint8Array(await crypto.subtle.digest('SHA-256',await x.arrayBuffer()))),file:x.name},x);}}),
            el('button',{textContent:'Put the designed strip back',onclick:()=>send('swap-overlay',{design:d.value,revert:true})}));}
            if(P){const g=part(box,'Discount codes',P.CodesBlocked),list=el('div');g.append(list);
            const code=c=>{const f={code:el('input',{value:c.Code||'',placeholder:'Code'}),percent:el('input',{type:'number',min:0,max:100,value:c.Percent||'',placeholder:'% off'}),
            amount:el('input',{type:'number',step:'0.01',value:c.Amount||'',placeholder:'Amount off'}),endsOn:el('input',{type:'date',value:c.EndsOn||'',title:'Last day'}),
            lastsDays:el('input',{type:'number',min:1,value:c.LastsDays??'',placeholder:'Days from first use'}),maxUses:el('input',{type:'number',min:1,value:c.MaxUses??'',placeholder:'Uses'}),
            enabled:el('input',{type:'checkbox',title:'On',checked:c.Enabled!==false})},r=el('div',{f},...Object.values(f),c.Used?' used '+c.Used+' ':' ');r.append(el('button',{textContent:'Remove',onclick:()=>r.remove()}));list.append(r);};
            (P.Codes||[]).forEach(code);const n=x=>x.value===''?null:Number(x.value);
            g.append(el('button',{textContent:'Add a code',onclick:()=>code({})}),el('button',{textContent:'Save codes',onclick:()=>send('set-discounts',{codes:[...list.children].map(({f})=>
            ({code:f.code.value,percent:Number(f.percent.value)||0,amount:Number(f.amount.value)||0,enabled:f.enabled.checked,endsOn:f.endsOn.value||null,lastsDays:n(f.lastsDays),maxUses:n(f.maxUses)}))})}));
            part(box,'Payment',P.BypassBlocked).append(el('button',{textContent:'Let this guest through without paying',onclick:()=>send('bypass-payment','')}));}}
            $('gopen').onclick=async()=>{const o=$('glist'),p=pin(B.sign,o);if(!p)return;o.textContent='Opening…';let bits,r;
            try{const k=await crypto.subtle.importKey('raw',t.encode(p),'PBKDF2',false,['deriveBits']);
            bits=new Uint8Array(await crypto.subtle.deriveBits({name:'PBKDF2',hash:'SHA-256',salt:t.encode('galnorel-contacts|'+B.key+'|'+B.id),iterations:B.iter},k,512));
            r=await fetch('contacts-'+hex(bits.slice(32,48))+'.json?t='+Date.now(),{cache:'no-store'});}catch(e){o.textContent='The list could not be loaded.';return;}
            try{if(!r.ok)throw r;const v=await r.json(),k=await crypto.subtle.importKey('raw',bits.slice(0,32),'AES-GCM',false,['decrypt']);
            const list=JSON.parse(new TextDecoder().decode(await crypto.subtle.decrypt({name:'AES-GCM',iv:b64(v.nonce)},k,b64(v.data)))).Contacts;o.replaceChildren();
            for(const c of list)add(o,new Date(c.WhenUtc).toLocaleString()+' · '+c.Code,c.Contact+' ('+c.Via+(c.Profile?', '+c.Profile:'')+')');if(!list.length)o.textContent='No guests yet.';}
            catch(e){o.textContent='Wrong PIN: the list does not open with it.';}};
            load();
            </script></body></html>
            """;
    }
}
