using System;
namespace ValroLor {
public partial class MainForm {
    // The one setting of the outside-service stand-ins (App.config appSettings "ServiceStandIns"): empty, every
    // client keeps its real address; an http address on this computer points each client's base at
    // "<address>/<service>" (stubs/services/serve.py answers there). Every other check of each client stays.
    internal static void UseServiceStandIns(string origin) {
        Uri parsed;
        if (string.IsNullOrEmpty(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out parsed)
            || parsed.Scheme != Uri.UriSchemeHttp || !CatalogueDownload.Allowed(parsed)) return;
        origin = origin.TrimEnd('/');
        // (1) licence, catalogue, update, diagnostics
        LicenseGate.EndpointBase = origin + "/license";
        CatalogueDownload.EndpointBase = origin + "/catalogue";
        ApplicationUpdateMonitor.EndpointBase = origin + "/update";
        DesktopDiagnostics.EndpointBase = origin + "/diagnostics";

        // (2) fx, supplier desk, companion

        // (3) opportunity and market-data sources

        // (4) fairs feed, directories, websites, hotels
    }
}
}
