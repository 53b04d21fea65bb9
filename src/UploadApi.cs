/*
 * Accepts only an absolute HTTPS link with a host, posts the report there as UTF-8 JSON, and
 * returns the server's reply text.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
namespace PellaVik {
    public static class UploadApi {
        public static Uri ValidateLink(string text){Uri link;if(!Uri.TryCreate(text??"",UriKind.Absolute,out link)||link.Scheme!=Uri.UriSchemeHttps||string.IsNullOrEmpty(link.Host))throw new ArgumentException("Collez le lien de scan HTTPS fourni par le staff (https://...).");return link;}
        public static string Send(object report,Uri link){
            // No byte-order mark is written, and ContentLength is the byte count, not the
            // character count. Both timeouts are 90 seconds.
            byte[] body=new UTF8Encoding(false).GetBytes(Json.Write(report));HttpWebRequest request=(HttpWebRequest)WebRequest.Create(link);request.Method="POST";request.ContentType="application/json; charset=utf-8";request.ContentLength=body.Length;request.Timeout=request.ReadWriteTimeout=90000;
            using(Stream s=request.GetRequestStream())s.Write(body,0,body.Length);
            // An HTTP error status becomes InvalidOperationException with code and reason;
            // failures with no response are rethrown as they are.
            try{using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())using(StreamReader reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8))return reader.ReadToEnd();}
            catch(WebException e){HttpWebResponse r=e.Response as HttpWebResponse;if(r==null)throw;throw new InvalidOperationException("Le serveur a refuse le rapport: HTTP "+(int)r.StatusCode+" "+r.StatusDescription);}
        }
    }
}
