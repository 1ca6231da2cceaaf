/*
 * Keeps each shared quotation's state in SupplierDeskStore under a name derived from the document
 * number, holding a pending create request and the last published record. Prepare reuses or
 * creates the pending request, Published checks the service's reply against it before storing the
 * record and its token, and Cache refreshes a record only when it is the same one. One workspace
 * id, created on first use, scopes every document key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ValroLor {
    internal sealed class CustomerQuoteStore {
        readonly ImsStore ims; readonly SupplierDeskStore store;
        internal CustomerQuoteStore(ImsStore value) { ims = value; store = new SupplierDeskStore(value); }
        /// <summary>
        /// The name is "cq-" plus 32 hex characters of the number's hash; an empty number is
        /// rejected so unsaved documents get no state.
        /// </summary>
        string Name(string no) { if (string.IsNullOrEmpty(no)) throw new ArgumentException("Save the quotation first."); return "cq-" + CustomerQuoteSnapshot.Hash(no).Substring(0,32); }
        /// <summary>
        /// Including the record id gives each published record its own secret slot, so a token from
        /// an older record is not read for a newer one.
        /// </summary>
        string SecretName(string no, string recordId) { return "cq-" + CustomerQuoteSnapshot.Hash(no + "\n" + recordId).Substring(0,40); }
        internal string WorkspaceId(bool create) {
            var all = store.Load("customer-quote-workspace"); var id = SupplierDeskJson.Text(all, "id");
            // The id is a 32-character GUID without dashes, generated and saved only once; with
            // create false an empty id is returned unchanged.
            if (id == "" && create) { CompanionApi.Require(ims,"quote",true); id=Guid.NewGuid().ToString("N"); store.Save("customer-quote-workspace", new Dictionary<string,object>{{"id",id}}); }
            return id;
        }
        internal Dictionary<string,object> Record(string no) { return SupplierDeskJson.Obj(store.Load(Name(no)), "record"); }
        internal string Link(string no) { var r=Record(no); var id=SupplierDeskJson.Text(r,"id"); if(id=="")return ""; var token=CompanionSecrets.Read(ims,SecretName(no,id)); return token==""?"":CompanionApi.Link(token); }
        internal Dictionary<string,object> Prepare(ImsDoc doc, DateTime expiry) {
            CompanionApi.Require(ims,"quote",true);
            string workspace=WorkspaceId(true); var all=store.Load(Name(doc.No));
            var pending=SupplierDeskJson.Obj(all,"pending"); var record=SupplierDeskJson.Obj(all,"record");
            string fp=CustomerQuoteSnapshot.Fingerprint(ims,doc,workspace);
            DateTime prior;
            var reusable=SupplierDeskJson.Obj(pending,"payload");
            // A pending request with the same fingerprint and an unexpired expiry is returned as
            // is, keeping its requestId and revision; the expiry argument is then unused.
            if (SupplierDeskJson.Text(reusable,"documentHash")==fp && DateTime.TryParse(SupplierDeskJson.Text(reusable,"expiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out prior) && prior.ToUniversalTime()>DateTime.UtcNow) return pending;
            int rev=0; int.TryParse(SupplierDeskJson.Text(SupplierDeskJson.Obj(record,"payload"),"revision"), out rev);
            var request=new Dictionary<string,object>{{"op","create"},{"requestId",Guid.NewGuid().ToString("D")},{"payload",CustomerQuoteSnapshot.Build(ims,doc,workspace,rev+1,expiry,DateTime.UtcNow)}};
            all["pending"]=request; store.Save(Name(doc.No),all); return request;
        }
        internal void Published(ImsDoc doc, Dictionary<string,object> response) {
            CompanionApi.Require(ims,"quote",true);
            var all=store.Load(Name(doc.No)); var pending=SupplierDeskJson.Obj(all,"pending"); var record=SupplierDeskJson.Obj(response,"record");
            var returnedPayload=SupplierDeskJson.Obj(record,"payload");
            // The reply must describe the current document in this workspace, carry a payload
            // canonically equal to the pending one, and have an id of 1 to 96 letters, digits,
            // underscores or hyphens.
            if (!CustomerQuoteSnapshot.Matches(ims,doc,WorkspaceId(false),record) || CustomerQuoteSnapshot.Canonical(returnedPayload)!=CustomerQuoteSnapshot.Canonical(SupplierDeskJson.Obj(pending,"payload")) || !Regex.IsMatch(SupplierDeskJson.Text(record,"id"),"^[a-zA-Z0-9_-]{1,96}$"))
                throw new InvalidDataException("The returned link does not match the saved quotation. Refresh before sharing.");
            string token=SupplierDeskJson.Text(response,"token"); string expected=CompanionApi.Link(token);
            // A url is optional, but when present it must equal the link built from the token.
            if (SupplierDeskJson.Text(response,"url")!="" && SupplierDeskJson.Text(response,"url")!=expected) throw new InvalidDataException("The returned link has an unexpected address.");
            CompanionSecrets.Write(ims,SecretName(doc.No,SupplierDeskJson.Text(record,"id")),token);
            all["record"]=record; all.Remove("pending"); store.Save(Name(doc.No),all);
        }
        internal void Cache(ImsDoc doc, Dictionary<string,object> record) {
            CompanionApi.Require(ims,"quote",true);
            var all=store.Load(Name(doc.No)); var old=SupplierDeskJson.Obj(all,"record");
            // Only a record with the same id and the same document hash as the stored one replaces
            // it.
            if (SupplierDeskJson.Text(record,"id")!=SupplierDeskJson.Text(old,"id") || SupplierDeskJson.Text(SupplierDeskJson.Obj(record,"payload"),"documentHash")!=SupplierDeskJson.Text(SupplierDeskJson.Obj(old,"payload"),"documentHash")) throw new InvalidDataException("The service returned another quotation.");
            all["record"]=record; store.Save(Name(doc.No),all);
        }
    }
}
