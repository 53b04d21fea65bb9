/*
 * Runs the scan sections in a fixed order and bundles their results, consent flags and version
 * into one report tree. Save writes that tree as JSON, as HTML, and as a digest listing of both
 * files. The HTML renderer walks the tree generically, encoding every value, and labels engine
 * evidence with titles from a rule catalogue under the home data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
namespace PellaVik {
    public static class Runner {
        public const string Version="0.2.0-preview";
        public static object Run(string home,ScanOptions o,CancellationToken ct,Action<string> progress){
            // Engine and memory sections finish before indicators load, so a bad indicator file
            // throws only after they ran.
            object engine=Engine.Run(home,o,ct,progress);object memory=MemoryMap.Run(o,ct,progress);
            IndicatorSet iocs=IndicatorSet.Load(Path.Combine(home,"data"));progress("Scan des dossiers coches...");object files=new FileScanner(o,iocs,ct,progress).Scan();
            return Json.Map("tool","PellaVik","version",Version,"case_code",o.CaseCode,"generated_utc",DateTime.UtcNow.ToString("o"),"consent",Json.Map("full_engine",o.FullConsent,"memory_map",o.MemoryConsent,"hash_all_files",o.HashAllFiles),"engine",engine,"memory",memory,"files",files,"indicator_sources",iocs.Sources);
        }
        public static string Save(string home,object report,string folder){
            // Each run of other characters becomes one underscore, so "case 7" gives "case_7". An
            // empty code drops its segment from the file name.
            Directory.CreateDirectory(folder);string code=Regex.Replace(Json.Str(Json.Get(report,"case_code")),"[^A-Za-z0-9_-]+","_");
            string path=Path.Combine(folder,"PellaVik-"+(code.Length>0?code+"-":"")+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            File.WriteAllText(path+".json",Json.Write(report));File.WriteAllText(path+".html",Html(home,report));
            // Each line is digest, two spaces, file name, newline. The files are re-read from
            // disk, so the digests cover exactly what was written.
            File.WriteAllText(path+".sha256",string.Join("",new[]{".json",".html"}.Select(e=>Hashing.Bytes(File.ReadAllBytes(path+e))+"  "+Path.GetFileName(path+e)+"\n")));
            return path;
        }
        static string E(object v){return WebUtility.HtmlEncode(Json.Str(v));}
        static void Tree(StringBuilder b,object v){
            // Dictionaries become two-column tables and lists become ordered lists, recursing into
            // values. Everything else is HTML-encoded, so a path like odd<dir stays text.
            var d=v as System.Collections.IDictionary;if(d!=null){b.Append("<table>");foreach(System.Collections.DictionaryEntry kv in d){b.Append("<tr><th>").Append(E(kv.Key)).Append("</th><td>");Tree(b,kv.Value);b.Append("</td></tr>");}b.Append("</table>");return;}
            var l=v as System.Collections.IList;if(l!=null){b.Append("<ol>");foreach(object i in l){b.Append("<li>");Tree(b,i);b.Append("</li>");}b.Append("</ol>");return;}
            // Booleans are written in lower case to match JSON rather than ToString's True/False.
            b.Append(v is bool?((bool)v?"true":"false"):E(v));
        }
        static string Html(string home,object r){
            object catalogue=Json.Parse(File.ReadAllText(Path.Combine(home,"data","rule-catalogue.json")));StringBuilder b=new StringBuilder();
            b.Append("<!DOCTYPE html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Rapport PellaVik ").Append(E(Json.Get(r,"case_code"))).Append("</title><style>body{font-family:sans-serif;margin:2em}table{border-collapse:collapse}th,td{border:1px solid #bbb;padding:3px 6px;text-align:left;vertical-align:top}</style></head><body>");
            b.Append("<h1>Rapport PellaVik</h1><p>Les observations sont des faits a verifier. Ni verdict automatique, ni garantie de PC sans cheat. Une couverture partielle ne prouve pas l'absence.</p>");
            Tree(b,Json.Map("tool",Json.Get(r,"tool"),"version",Json.Get(r,"version"),"case_code",Json.Get(r,"case_code"),"generated_utc",Json.Get(r,"generated_utc"),"consent",Json.Get(r,"consent")));
            object engine=Json.Get(r,"engine");b.Append("<h2>Moteur forensic</h2>");List<object> evidence=Json.Arr(Json.Get(Json.Get(engine,"view"),"evidence"));
            // A rule id missing from the catalogue looks up null and leaves the title cell empty.
            if(evidence.Count>0){b.Append("<h3>Preuves</h3><table><tr><th>rule_id</th><th>title</th><th>state</th><th>evidence</th></tr>");foreach(object ev in evidence){string id=Json.Str(Json.Get(ev,"rule_id"));b.Append("<tr><td>").Append(E(id)).Append("</td><td>").Append(E(Json.Get(Json.Get(catalogue,id),"title"))).Append("</td><td>").Append(E(Json.Get(ev,"state"))).Append("</td><td>");Tree(b,ev);b.Append("</td></tr>");}b.Append("</table>");}
            // Copies engine and its view without evidence, so evidence is not rendered twice and
            // the report tree stays unchanged.
            var rest=new Dictionary<string,object>((Dictionary<string,object>)engine);var view=Json.Get(engine,"view") as Dictionary<string,object>;if(view!=null){view=new Dictionary<string,object>(view);view.Remove("evidence");rest["view"]=view;}Tree(b,rest);
            // A missing section prints "absent" instead of nothing.
            foreach(string[] s in new[]{new[]{"memory","Carte memoire FiveM"},new[]{"files","Fichiers"},new[]{"indicator_sources","Sources des indicateurs"}}){b.Append("<h2>").Append(s[1]).Append("</h2>");object section=Json.Get(r,s[0]);if(section==null)b.Append("<p>absent</p>");else Tree(b,section);}
            return b.Append("</body></html>").ToString();
        }
    }
}
