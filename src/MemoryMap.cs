/*
 * Gathers metadata about committed memory regions in processes whose names start with the filtered
 * prefix, and only with consent and on Windows. Run opens each process with access right 0x0400
 * (query information), walks its address space with VirtualQueryEx, and tallies committed regions
 * by type and protection. It passes each region to Check, which reports executable memory outside
 * a loaded image, or memory that is both writable and executable. The walk stops early on
 * cancellation, a deadline, a region cap or a finding cap, and the final status names which limit
 * ended it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace PellaVik {
    public static class MemoryMap {
        public const uint Commit=0x1000,Image=0x1000000,Mapped=0x40000,Private=0x20000;
        const int MaxRegions=200000;const string Scope="Committed regions of processes named FiveM*: base, size, type and protection from VirtualQueryEx with query rights only. Region content is never read. Partial coverage cannot prove absence.";
        /// <summary>
        /// Mirrors the Win32 MEMORY_BASIC_INFORMATION layout. IntPtr fields keep it correct on 32
        /// and 64 bit, and its marshalled size is the length given to VirtualQueryEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Info { public IntPtr BaseAddress,AllocationBase;public uint AllocationProtect;public IntPtr RegionSize;public uint State,Protect,Type; }
        [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,int pid);
        [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr VirtualQueryEx(IntPtr process,IntPtr address,out Info info,IntPtr length);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)] static extern bool QueryFullProcessImageNameW(IntPtr process,int flags,StringBuilder name,ref int size);
        [DllImport("kernel32.dll",SetLastError=true)] static extern bool CloseHandle(IntPtr handle);
        static void Count(Dictionary<string,int> counts,string key){int c;counts.TryGetValue(key,out c);counts[key]=c+1;}
        public static string TypeName(uint type){return type==Image?"image":type==Mapped?"mapped":type==Private?"private":"other";}
        public static object Check(string image,long address,long size,uint state,uint type,uint protect){
            // Only the low protection byte is tested, so modifier flags above it are ignored. Bits
            // 0xF0 are the execute variants and 0xCC the writable ones: 0x40 sets both, while 0x20
            // is executable only.
            if(state!=Commit)return null;uint p=protect&0xFF;bool exec=(p&0xF0)!=0,writable=(p&0xCC)!=0;var facts=new List<string>();
            // Null means no rule fired, so only regions with at least one fact become findings.
            if(exec&&type!=Image)facts.Add("executable_not_image_backed");if(exec&&writable)facts.Add("writable_and_executable");if(facts.Count==0)return null;
            return Json.Map("id","memory_region","state","found","path",Privacy.Redact(image),"meaning","A FiveM memory region is executable outside a loaded image or both writable and executable. Only region metadata was read.","ordinary_causes","Script engines, just-in-time compilers, overlays and anti-cheat or graphics hooks allocate such regions.","facts",Json.Map("facts",facts,"base","0x"+address.ToString("x"),"size",size,"type",TypeName(type),"protection","0x"+protect.ToString("x")));
        }
        public static object Run(ScanOptions o,CancellationToken ct,Action<string> progress){
            if(!o.MemoryConsent)return Json.Map("status","not_requested");if(Environment.OSVersion.Platform!=PlatformID.Win32NT)return Json.Map("status","unmeasured","reason","not_windows");
            Process[] targets=Process.GetProcesses().Where(p=>p.ProcessName.StartsWith("FiveM",StringComparison.OrdinalIgnoreCase)).ToArray();if(targets.Length==0)return Json.Map("status","unmeasured","reason","fivem_not_running");
            progress("Carte memoire FiveM: "+targets.Length+" processus.");DateTime deadline=DateTime.UtcNow.AddMinutes(o.Minutes);string status="completed_within_scope";int regions=0;
            List<object> rows=new List<object>(),gaps=new List<object>(),processes=new List<object>();Dictionary<string,int> byType=new Dictionary<string,int>(),byProtection=new Dictionary<string,int>();
            // A process that cannot be opened is logged as a gap with its Win32 error and skipped.
            // Any non-completed status also stops later processes.
            foreach(Process target in targets){if(status!="completed_within_scope")break;IntPtr h=OpenProcess(0x0400,false,target.Id);if(h==IntPtr.Zero){gaps.Add(Json.Map("process",target.ProcessName,"pid",target.Id,"reason","open_win32_"+Marshal.GetLastWin32Error()));continue;}
                try{StringBuilder name=new StringBuilder(1024);int length=name.Capacity;string image=QueryFullProcessImageNameW(h,0,name,ref length)?name.ToString():target.ProcessName;processes.Add(Json.Map("pid",target.Id,"image",Privacy.Redact(image)));Info info;long address=0;
                    // Starts at address zero and ends when VirtualQueryEx returns zero, as it does
                    // past the last queryable address.
                    while(VirtualQueryEx(h,new IntPtr(address),out info,new IntPtr(Marshal.SizeOf(typeof(Info))))!=IntPtr.Zero){
                        // The counter is incremented before the comparison, so it can end one
                        // above MaxRegions, which the report clamps with Math.Min.
                        if(ct.IsCancellationRequested){status="cancelled_partial";break;}if(DateTime.UtcNow>deadline){status="partial_time_limit";break;}if(++regions>MaxRegions){status="partial_region_limit";break;}
                        long start=info.BaseAddress.ToInt64(),size=info.RegionSize.ToInt64();if(info.State==Commit){Count(byType,TypeName(info.Type));Count(byProtection,"0x"+info.Protect.ToString("x"));}
                        object finding=Check(image,start,size,info.State,info.Type,info.Protect);if(finding!=null){if(rows.Count>=o.MaxRows){status="partial_evidence_limit";break;}rows.Add(finding);}
                        // A zero or wrapping size would re-query the same address forever.
                        // Otherwise the next query begins right after this region.
                        if(size<=0||start+size<=address)break;address=start+size;}
                }finally{CloseHandle(h);}}
            // Gaps only downgrade an otherwise finished run, and a limit status is kept.
            if(status=="completed_within_scope"&&gaps.Count>0)status="completed_with_gaps";
            return Json.Map("status",status,"processes",processes,"regions_examined",Math.Min(regions,MaxRegions),"committed_by_type",byType,"committed_by_protection",byProtection,"findings",rows,"gaps",gaps,"limits",Json.Map("minutes",o.Minutes,"max_regions",MaxRegions,"max_findings",o.MaxRows),"scope",Scope);
        }
    }
}
