/*
 * Sends owner requests about companion links for the stocktake and quote features to a web
 * service, and stores link secrets on disk for each Windows user. Owner checks the operation,
 * permissions, retry identity and size, then posts the request as JSON with a bearer credential
 * and decodes the JSON reply. HTTP and connection failures become CompanionException with a short
 * code and status. Permissions are checked again just before sending and after reading, so an
 * access change during the call stops it. CompanionSecrets encrypts each value for the current
 * Windows user with fixed extra entropy and stores it under a CompanionPrivate folder inside the
 * inventory folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    internal sealed class CompanionException : InvalidOperationException
    {
        /// <summary>
        /// Code is a short tag such as conflict, offline or invalid_response. StatusCode is the
        /// HTTP status, or 0 when no response arrived.
        /// </summary>
        internal string Code { get; private set; }
        internal int StatusCode { get; private set; }
        internal CompanionException(string message,string code,int status):base(message){Code=code;StatusCode=status;}
    }

    internal static class CompanionApi
    {
        internal const int MaximumRequestBytes=512*1024;
        internal static void Require(ImsStore ims,string feature,bool write)
        {
            // Only stocktake and quote are accepted. They map to the site names stock and sales,
            // which then form permission names such as sales.read and sales.write.
            string site = feature=="stocktake"?"stock":(feature=="quote"?"sales":null);
            if(site==null)throw new ArgumentException("Unsupported companion feature.");
            PlanAccess.Require(site);EmployeeAccess.Require("data.read");
            EmployeeAccess.Require(site+".read");
            if(ims==null||!ims.Loaded)throw new InvalidOperationException("Load the inventory folder first.");
            // Writes also need data.write, the site's write permission and ims.GuardFor for that
            // site. Reads stop after the loaded check.
            if(write){EmployeeAccess.Require("data.write");EmployeeAccess.Require(site+".write");ims.GuardFor(site);}
        }
        internal static string Link(string token)
        {
            // A token must be exactly 64 lowercase hex characters. It goes after #, as the
            // fragment, which browsers do not send to the server.
            if(token==null||token.Length!=64)throw new InvalidDataException("The service returned an invalid link.");
            foreach(char c in token)if(!Uri.IsHexDigit(c)||char.IsUpper(c))throw new InvalidDataException("The service returned an invalid link.");
            return Origin()+"/companion#"+token;
        }
        /// <summary>
        /// Uses the built-in origin while EndpointBase is null.
        /// </summary>
        internal static string Origin(){return endpointBase??"https://partsdesk.example";}
        static string endpointBase;
        /// Redirects the companion service and its links at another base address (null: the real
        /// origin); only https, or http on this computer, is accepted.
        internal static string EndpointBase
        {
            get{return endpointBase;}
            set
            {
                if(value==null){endpointBase=null;return;}
                Uri target;
                // The address must also carry no query or fragment. A trailing slash is trimmed so
                // that /api/companion/owner joins with a single slash.
                if(!Uri.TryCreate(value,UriKind.Absolute,out target)||!CatalogueDownload.Allowed(target)||target.Query.Length>0||target.Fragment.Length>0)
                    throw new ArgumentException("The companion endpoint must be https, or http on this computer (127.0.0.1 / localhost).");
                endpointBase=value.TrimEnd('/');
            }
        }
        internal static Dictionary<string,object> Owner(ImsStore ims,string feature,Dictionary<string,object> request)
        {
            if(request==null)throw new ArgumentNullException("request");
            string op=SupplierDeskJson.Text(request,"op");
            // create and revoke count as writes, get and list as reads. Any other op, including a
            // missing one, is rejected before any permission check.
            bool write=op=="create" || op=="revoke";
            if(!write&&op!="get"&&op!="list")throw new ArgumentException("Unsupported companion action.");
            Require(ims,feature,write);
            Guid idempotencyKey;
            // For writes, requestId must parse as a non-empty GUID. It is only validated here and
            // is sent as part of the copied body.
            if(write&& (!Guid.TryParse(SupplierDeskJson.Text(request,"requestId"),out idempotencyKey) || idempotencyKey==Guid.Empty))
                throw new ArgumentException("Save a valid retry identity before publishing changes.");
            // The request is copied so that setting feature leaves the caller's dictionary
            // unchanged. Any feature the caller supplied is overwritten.
            Dictionary<string,object> body=new Dictionary<string,object>(request);
            body["feature"]=feature;
            byte[] payload=Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(body));
            // The limit is 524,288 bytes, measured after UTF-8 encoding. The payload array is
            // zeroed in the finally block below, whatever the outcome.
            if(payload.Length>MaximumRequestBytes)throw new InvalidDataException("This session is too large. Use fewer items.");
            string token=LicenseGate.CompanionCredential;
            string credential=token;string origin=Origin();
            if(string.IsNullOrWhiteSpace(credential)||credential.Length>8192)throw new System.UnauthorizedAccessException(
               "Online access is unavailable. Verify your license or owner connection.");
            // Only printable ASCII from ! to ~ is accepted, so spaces and line breaks cannot reach
            // the Authorization header.
            foreach(char c in credential)if(c<'!'||c>'~')throw new System.UnauthorizedAccessException("Online access is unavailable.");
            try
            {
                // Adds TLS 1.2 to the process-wide protocol set without removing any other
                // protocols.
                ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
                HttpWebRequest http=(HttpWebRequest)WebRequest.Create(origin+"/api/companion/owner");
                http.Method="POST";http.ContentType="application/json; charset=utf-8";http.Accept="application/json";
                // Redirects are not followed, so a 3xx answer ends in Failure with code
                // unavailable. Both timeouts are 20 seconds.
                http.AllowAutoRedirect=false;http.KeepAlive=false;http.Timeout=20000;http.ReadWriteTimeout=20000;
                http.ContentLength=payload.Length;
                http.Headers[HttpRequestHeader.Authorization]="Bearer "+credential;http.Headers[HttpRequestHeader.CacheControl]="no-store";
                // Permission is checked again right before the body is sent.
                Require(ims,feature,write);
                using(Stream upload=http.GetRequestStream())upload.Write(payload,0,payload.Length);
                using(HttpWebResponse response=(HttpWebResponse)http.GetResponse())
                {
                    if(response.StatusCode!=HttpStatusCode.OK)throw Failure((int)response.StatusCode);
                    // ContentLength is -1 when the size is not declared, so this only rejects a
                    // declared size over 2 MiB. The read loop below applies the same limit to the
                    // bytes actually received.
                    if(response.ContentLength>2*1024*1024)throw Failure(413);
                    using(Stream source=response.GetResponseStream())
                    using(MemoryStream owned=new MemoryStream())
                    {
                        byte[] buffer=new byte[8192];int count;
                        while((count=source.Read(buffer,0,buffer.Length))>0)
                        {
                            if(owned.Length+count>2*1024*1024)throw Failure(413);
                            owned.Write(buffer,0,count);
                        }
                        Require(ims,feature,write);
                        // Decoding is strict UTF-8 without a byte-order mark. A FormatException
                        // raised here is reported as invalid_response with status 503.
                        return SupplierDeskJson.Decode(new UTF8Encoding(false,true).GetString(owned.ToArray()));
                    }
                }
            }
            catch(WebException error)
            {
                // An HTTP error status arrives as a WebException that carries the response, which
                // is closed and mapped by Failure. Without a response, the error counts as a lost
                // connection with status 0.
                HttpWebResponse response=error.Response as HttpWebResponse;
                if(response!=null)
                {
                    int status=(int)response.StatusCode;
                    response.Close();
                    throw Failure(status);
                }
                throw new CompanionException("Could not connect. Your saved request is retained; retry it to check the result.","offline",0);
            }
            catch(FormatException)
            {
                throw new CompanionException("The service returned an unreadable response. Your request is retained.",
                        "invalid_response",503);
            }
            catch(IOException)
            {
                throw new CompanionException("The connection did not finish. Your request is retained; retry it to check the result.",
                        "offline",0);
            }
            finally{Array.Clear(payload,0,payload.Length);}
        }
        private static CompanionException Failure(int status)
        {
            // 409 gives conflict, 401 and 403 both give forbidden, and any unlisted status, such
            // as 500 or 302, gives unavailable with the draft-retained message.
            string code=status==409?"conflict":
                status==429?"rate_limited":status==410?"expired":status==401||status==403?"forbidden":
                status==413?"limit":"unavailable";
            string message=status==409?"This record changed. Refresh and review it before retrying.":
                status==429?"Too many requests. Wait briefly and retry.":
                status==410?"This link has expired or is no longer available.":
                status==401||status==403?"Access is unavailable. Check your license or the link's expiry and revocation.":
                status==413?"This session is too large. Use fewer items.":
                "The service could not finish the request. Your local draft is retained.";
            return new CompanionException(message,code,status);
        }
    }

    internal static class CompanionSecrets
    {
        /// <summary>
        /// The same fixed entropy is passed to both Protect and Unprotect, and decryption needs it
        /// to match.
        /// </summary>
        private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("PartsDesk.Companion.Link.v1");
        private static string PathFor(ImsStore ims,string name)
        {
            // Names are limited to 1 to 96 letters, digits, underscores or hyphens, so a name
            // cannot contain path separators or dots and leave the CompanionPrivate folder.
            if(!Regex.IsMatch(name??"","^[a-zA-Z0-9_-]{1,96}$"))throw new ArgumentException("Invalid link record.");
            return Path.Combine(ims.Folder,Path.Combine("CompanionPrivate",name+".bin"));
        }
        internal static void Write(ImsStore ims,string name,string value)
        {
            // Wrapped in a delegate so the quote write check runs once before encrypting and can
            // also be handed to SupplierDeskStore.Atomic. Writes always check the quote feature.
            Action authorise=delegate{CompanionApi.Require(ims,"quote",true);};
            authorise();
            byte[] secret=Encoding.UTF8.GetBytes(value);
            try
            {
                // CurrentUser scope ties the stored bytes to this Windows account, which is why
                // Read reports another user on CryptographicException. The plain UTF-8 bytes are
                // zeroed in the finally block.
                byte[] protected_=ProtectedData.Protect(secret,Entropy,DataProtectionScope.CurrentUser);
                SupplierDeskStore.Atomic(PathFor(ims,name),protected_,authorise,false);
            }
            finally{Array.Clear(secret,0,secret.Length);}
        }
        internal static string Read(ImsStore ims,string name)
        {
            // Reading needs only data.read and a loaded inventory, and a missing file gives an
            // empty string rather than an error.
            EmployeeAccess.Require("data.read");
            if(!ims.Loaded)throw new InvalidOperationException("Load inventory first.");
            string path=PathFor(ims,name);if(!File.Exists(path))return "";
            byte[] protectedData=null;
            try
            {
                // The file is read with a 32,768-byte bound before decryption, and the decrypted
                // bytes are zeroed once the string has been built.
                protectedData=ProtectedData.Unprotect(SupplierDeskStore.ReadBounded(path,32768),Entropy,DataProtectionScope.CurrentUser);
                return new UTF8Encoding(false,true).GetString(protectedData);
            }
            catch(CryptographicException){throw new InvalidDataException("This link is protected for another Windows user. Publish a replacement link.");}
            finally{if(protectedData!=null)Array.Clear(protectedData,0,protectedData.Length);}
        }
    }
}
