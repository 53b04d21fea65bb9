/*
 * xUnit tests for the JSON helper, indicator loading, a full scan, report saving, memory rules and
 * HTTPS upload. Temp creates throwaway folders that Dispose deletes. Home copies the shipped data
 * folder from the test output and may add a custom indicator file, so each scan uses its own home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
namespace PellaVik.Tests {
    public class Tests : IDisposable {
        readonly List<string> made=new List<string>();
        /// <summary>
        /// An IOException is swallowed, so one locked folder neither fails the test nor stops the
        /// remaining deletions.
        /// </summary>
        public void Dispose(){foreach(string d in made)try{Directory.Delete(d,true);}catch(IOException){}}
        string Temp(){string d=Path.Combine(Path.GetTempPath(),"pellavik-test-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);made.Add(d);return d;}
        string Home(string iocs=null){string h=Temp();Directory.CreateDirectory(Path.Combine(h,"data"));foreach(string f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data")))File.Copy(f,Path.Combine(h,"data",Path.GetFileName(f)));if(iocs!=null)File.WriteAllText(Path.Combine(h,"data","custom-iocs.json"),iocs);return h;}
        /// <summary>
        /// Consent is on by default. The space in the case code lets the save test check it becomes
        /// an underscore.
        /// </summary>
        static ScanOptions Options(params string[] roots){var o=new ScanOptions{Consent=true,CaseCode="case 7"};o.Roots.AddRange(roots);return o;}
        static object Scan(string home,ScanOptions o,CancellationToken ct=default(CancellationToken)){return Runner.Run(home,o,ct,s=>{});}

        [Fact] public void JsonRoundTripsTreesAndRefusesMalformedText(){
            // The string mixes a quote, backslash, newline, control character, accented letter and
            // '<' to test escaping. Typed collections go in, but the helper's own types come back.
            string text=Json.Write(Json.Map("s","a\"b\\c\n\u0001é<","n",12,"d",1.5,"b",true,"z",null,"l",new List<string>{"x"},"counts",new Dictionary<string,int>{{"k",2}}));
            object back=Json.Parse(text);
            Assert.Equal("a\"b\\c\n\u0001é<",Json.Get(back,"s"));Assert.Equal("12",Json.Str(Json.Get(back,"n")));Assert.Equal("1.5",Json.Str(Json.Get(back,"d")));Assert.Equal(true,Json.Get(back,"b"));
            // Rewriting the parsed tree must give identical text, so numbers, key order and
            // escapes all survive.
            Assert.Null(Json.Get(back,"z"));Assert.Equal("x",Json.Arr(Json.Get(back,"l")).Single());Assert.Equal("2",Json.Str(Json.Get(Json.Get(back,"counts"),"k")));Assert.Equal(text,Json.Write(back));
            Assert.Empty(Json.Arr(Json.Get(back,"s")));Assert.Null(Json.Get(Json.Get(back,"absent"),"x"));
            // Empty input, a missing value, trailing text and an unclosed array must all fail.
            foreach(string bad in new[]{"","{\"a\":}","{\"a\":1} x","[1,2"})Assert.Throws<FormatException>(()=>Json.Parse(bad));
        }

        [Fact] public void IndicatorsLoadShippedDataAndRefuseBadLists(){
            IndicatorSet set=IndicatorSet.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data"));
            // Expects three indicators and two sources in the shipped data, with one hash checked
            // by its label.
            Assert.Equal(3,set.Items.Count);Assert.Equal("iomem64.sys",Json.Get(set.Items["3d23bdbaf9905259d858df5bf991eb23d2dc9f4ecda7f9f77839691acef1b8c4"][0],"label"));Assert.Equal(2,set.Sources.Count);
            string good="{\"sha256\":\""+new string('a',64)+"\",\"label\":\"cheat loader\",\"source\":\"staff case 12\"}";
            Assert.Single(IndicatorSet.Load(Path.Combine(Home("{\"schema\":\"1\",\"indicators\":["+good+"]}"),"data")).Items[new string('a',64)]);
            // Rejects a wrong schema, indicators given as an object, a hash that is not 64
            // characters, an empty source and an empty label.
            foreach(string bad in new[]{"{\"schema\":\"2\",\"indicators\":[]}","{\"schema\":\"1\",\"indicators\":{}}","{\"schema\":\"1\",\"indicators\":["+good.Replace(new string('a',64),"abc")+"]}","{\"schema\":\"1\",\"indicators\":["+good.Replace("staff case 12","")+"]}","{\"schema\":\"1\",\"indicators\":["+good.Replace("cheat loader","")+"]}"})
                Assert.Throws<FormatException>(()=>IndicatorSet.Load(Path.Combine(Home(bad),"data")));
        }

        [Fact] public async Task ScanReportsFlaggedFilesAndSectionsThatDidNotRun(){
            // Minimal PE header: "MZ", offset 64 stored at 0x3c, and "PE" at that offset. It is
            // saved as .txt to trigger the content/extension mismatch.
            string folder=Temp();byte[] pe=new byte[128];pe[0]=(byte)'M';pe[1]=(byte)'Z';pe[0x3c]=64;pe[64]=(byte)'P';pe[65]=(byte)'E';
            File.WriteAllBytes(Path.Combine(folder,"notes.txt"),pe);File.WriteAllText(Path.Combine(folder,"invoice.pdf.exe"),"x");File.WriteAllText(Path.Combine(folder,"loader.dll"),"known bad");
            // An entry starting with "../" must count as one unsafe path.
            using(ZipArchive z=ZipFile.Open(Path.Combine(folder,"pack.zip"),ZipArchiveMode.Create))z.CreateEntry("../evil.txt");
            // On Unix, adds a named pipe with an .exe name; the 60-second race below requires the
            // scan to finish despite it.
            if(Environment.OSVersion.Platform==PlatformID.Unix)Process.Start("mkfifo",Path.Combine(folder,"pipe.exe")).WaitForExit();
            string hash=Hashing.Bytes(Encoding.UTF8.GetBytes("known bad"));
            string home=Home("{\"schema\":\"1\",\"indicators\":[{\"sha256\":\""+hash+"\",\"label\":\"loader\",\"source\":\"staff case 12\"}]}");
            var run=Task.Run(()=>Scan(home,Options(folder)));Assert.Same(run,await Task.WhenAny(run,Task.Delay(60000)));object report=await run;
            var findings=Json.Arr(Json.Get(Json.Get(report,"files"),"findings"));
            Func<string,List<object>> by=id=>findings.Where(f=>Json.Str(Json.Get(f,"id"))==id).ToList();
            Assert.Contains("pe_content_extension_mismatch",(List<string>)Json.Get(Json.Get(by("file_identity").Single(f=>Json.Str(Json.Get(f,"path")).EndsWith("notes.txt")),"facts"),"facts"));
            Assert.Contains("double_extension",(List<string>)Json.Get(Json.Get(by("file_identity").Single(f=>Json.Str(Json.Get(f,"path")).EndsWith("invoice.pdf.exe")),"facts"),"facts"));
            Assert.EndsWith("loader.dll",Json.Str(Json.Get(by("exact_hash_match").Single(),"path")));
            Assert.Equal("1",Json.Str(Json.Get(Json.Get(by("archive_metadata").Single(),"facts"),"unsafe_entry_paths")));
            // These expectations hold only when the tests run outside Windows.
            Assert.Equal("not_windows",Json.Get(Json.Get(report,"engine"),"reason"));Assert.Equal("not_requested",Json.Get(Json.Get(report,"memory"),"status"));Assert.Equal(2,Json.Arr(Json.Get(report,"indicator_sources")).Count);
            var o=Options();o.MemoryConsent=true;Assert.Equal("not_windows",Json.Get(MemoryMap.Run(o,CancellationToken.None,s=>{}),"reason"));
        }

        [Fact] public void ScanNeedsConsentAndStopGivesPartialReport(){
            // Without consent, Scan throws. A token cancelled beforehand still yields a report
            // whose files section says cancelled_partial.
            var o=Options(Temp());o.Consent=false;Assert.Throws<InvalidOperationException>(()=>Scan(Temp(),o));
            var stop=new CancellationTokenSource();stop.Cancel();
            Assert.Equal("cancelled_partial",Json.Get(Json.Get(Scan(Home(),Options(Temp()),stop.Token),"files"),"status"));
        }

        [Fact] public void SaveWritesEncodedHtmlJsonAndMatchingHashes(){
            // The '<' in the folder name tests path encoding, and the double-extension file
            // ensures a finding carries that path.
            string folder=Path.Combine(Temp(),"odd<dir");Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"a.pdf.exe"),"x");string home=Home();
            string path=Runner.Save(home,Scan(home,Options(folder)),Path.Combine(Temp(),"out"));
            Assert.StartsWith("PellaVik-case_7-",Path.GetFileName(path));string html=File.ReadAllText(path+".html");
            Assert.Contains("odd&lt;dir",html);Assert.DoesNotContain("odd<dir",html);Assert.DoesNotContain("<script",html);
            // The JSON keeps the raw character, while the HTML holds only its encoded form.
            Assert.Contains("odd<dir",Json.Str(Json.Get(Json.Arr(Json.Get(Json.Get(Json.Parse(File.ReadAllText(path+".json")),"files"),"findings"))[0],"path")));
            Assert.Equal(new[]{".json",".html"}.Select(e=>Hashing.Bytes(File.ReadAllBytes(path+e))+"  "+Path.GetFileName(path+e)),File.ReadAllLines(path+".sha256"));
        }

        [Fact] public void MemoryRulesFlagExecutablePrivateAndWritableExecutableRegions(){
            // 0x20 is execute-read and 0x40 execute-read-write. State 0x2000 is reserve rather
            // than commit, so it yields null.
            Assert.Contains("executable_not_image_backed",(List<string>)Json.Get(Json.Get(MemoryMap.Check("FiveM.exe",0x10000,4096,MemoryMap.Commit,MemoryMap.Private,0x20),"facts"),"facts"));
            Assert.Null(MemoryMap.Check("FiveM.exe",0x10000,4096,MemoryMap.Commit,MemoryMap.Image,0x20));
            Assert.Equal(new List<string>{"writable_and_executable"},Json.Get(Json.Get(MemoryMap.Check("FiveM.exe",0x10000,4096,MemoryMap.Commit,MemoryMap.Image,0x40),"facts"),"facts"));
            Assert.Null(MemoryMap.Check("FiveM.exe",0x10000,4096,0x2000,MemoryMap.Private,0x40));
        }

        [Fact] public void UploadRefusesBadLinksAndSendsOverHttps(){
            foreach(string bad in new[]{"","http://127.0.0.1/scan/abc","pas un lien","/scan/abc"})Assert.Throws<ArgumentException>(()=>UploadApi.ValidateLink(bad));
            // Binding port 0 picks a free port, which is released for the stub server.
            var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();int port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();string store=Temp();
            var info=new ProcessStartInfo("python3",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","..","..","stubs","staff_server.py")+" "+port){UseShellExecute=false,RedirectStandardOutput=true};info.EnvironmentVariables["PELLAVIK_STAFF_DIR"]=store;
            using(Process server=Process.Start(info)){try{
                // Waits for the stub's first output line. The certificate is accepted only if its
                // hash matches cert.pem in the store folder.
                server.StandardOutput.ReadLine();ServicePointManager.ServerCertificateValidationCallback=(s,c,ch,e)=>c.GetCertHashString()==new System.Security.Cryptography.X509Certificates.X509Certificate(Path.Combine(store,"cert.pem")).GetCertHashString();
                string answer=UploadApi.Send(Json.Map("files",Json.Map("findings",new List<object>{1,2})),UploadApi.ValidateLink("https://127.0.0.1:"+port+"/scan/abc"));
                Assert.Contains("2 observations",answer);Assert.Single(Directory.GetFiles(store,"abc-*.json"));
                // An unknown path must surface HTTP 404 in the exception message.
                Assert.Contains("404",Assert.Throws<InvalidOperationException>(()=>UploadApi.Send(Json.Map(),new Uri("https://127.0.0.1:"+port+"/other"))).Message);
            }finally{ServicePointManager.ServerCertificateValidationCallback=null;server.Kill();}}
        }
    }
}
