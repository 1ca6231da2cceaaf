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
        LandedFx.EndpointBase = origin + "/fx";
        SupplierDeskApi.EndpointBase = origin + "/supplier-desk";
        CompanionApi.EndpointBase = origin + "/companion";

        // (3) opportunity and market-data sources
        foreach (string pair in new[] { "pncp.gov.br pncp", "balanca.mdic.gov.br comex", "api.ted.europa.eu ted", "ec.europa.eu eurostat", "api.sam.gov sam",
            "api.census.gov census", "www.find-tender.service.gov.uk find-tender", "find-tender.service.gov.uk find-tender", "www.boamp.fr boamp",
            "ocds-api.etenders.gov.za etenders", "www.datos.gov.co secop", "www.comprasestatales.gub.uy arce", "public.api.openprocurement.org prozorro",
            "public-api.prozorro.gov.ua prozorro", "canadabuys.canada.ca canadabuys", "search.worldbank.org worldbank",
            "datosabiertos.compraspublicas.gob.ec sercop", "contrataciondelestado.es pcsp", "contrataciondelsectorpublico.gob.es pcsp" })
            OpportunityHttp.SetEndpointBase(pair.Split(' ')[0], origin + "/" + pair.Split(' ')[1]);

        // (4) fairs feed, directories, websites, hotels
        FairDirectoryCatalog.EndpointBase = origin + "/fairs-feed";
        FairLive.EndpointBase = origin + "/directories";
        FairWebsiteEnrichment.EndpointBase = origin + "/websites";
        FairUpdates.EndpointBase = origin + "/fair-updates";
        FairHotels.EndpointBase = origin + "/hotels";
    }
}
}
