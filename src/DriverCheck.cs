/*
 * Queries WMI for video controllers on a thread-pool thread and builds one Gpu record per
 * controller with its driver version, parsed date, a vendor guessed from the name and a display
 * version. The filtered list goes to a callback, and Url maps the vendor guess to a driver page or
 * a web search.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace Norneto {
    internal static class DriverCheck {
        public class Gpu { public string Name = "", Version = "", Nice = "", Vendor = ""; public DateTime? Date; }
        public static void ReadAsync(Action<List<Gpu>> done) {
            ThreadPool.QueueUserWorkItem(_=>{
                var list=new List<Gpu>();
                try {
                    using(var s=new ManagementObjectSearcher("SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController")){
                        foreach(ManagementObject o in s.Get()){
                            var g=new Gpu{ Name=Convert.ToString(o["Name"])??"", Version=Convert.ToString(o["DriverVersion"])??""};
                            string d=Convert.ToString(o["DriverDate"]);
                            try { if(!string.IsNullOrEmpty(d)) g.Date=ManagementDateTimeConverter.ToDateTime(d); } catch {}
                            string low=g.Name.ToLowerInvariant();
                            // Checked in this order, so the first match wins; an unknown vendor
                            // gets an empty string, which Url sends to the search fallback.
                            g.Vendor=low.Contains("nvidia")?"nvidia":(low.Contains("amd")||low.Contains("radeon"))?"amd":low.Contains("intel")?"intel":"";
                            g.Nice=g.Version;
                            if(g.Vendor=="nvidia"){
                                string v=g.Version.Replace(".","");
                                // Takes the last five digits of the version without dots as three
                                // plus two, e.g. 31.0.15.3640 becomes 310153640, tail 53640, shown
                                // as 536.40; shorter versions keep the raw string.
                                if(v.Length>=5){ string tail=v.Substring(v.Length-5); g.Nice=tail.Substring(0,3)+"."+tail.Substring(3);}
                            }
                            if(!g.Name.ToLowerInvariant().Contains("basic display") && g.Name.Length>0) list.Add(g);
                        }
                    }
                } catch {}
                // Runs even when the query failed, so the callback may get an empty or partial
                // list, and its exceptions are swallowed.
                try { done(list); } catch {}
            });
        }
        public static string Url(string vendor){
            if(vendor=="nvidia") return "https://www.nvidia.com/de-de/drivers/";
            if(vendor=="amd") return "https://www.amd.com/de/support/download/drivers.html";
            if(vendor=="intel") return "https://www.intel.de/content/www/de/de/support/detect.html";
            return "https://www.google.com/search?q=grafiktreiber+download";
        }
    }
}
