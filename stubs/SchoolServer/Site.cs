// Stand-in for the school's server, its web site and the school directory, used only to run and
// test the program here. This file plays the school's web site: one-time tickets opening a cookie
// session, the dashboard, the portal's sign-in page, documents, stylesheet and images.
using System.Text;
using static SchoolServer.Http;

namespace SchoolServer;

public static class Site
{
    const string Cookie = "PHPSESSID";

    public static void Map(RouteGroupBuilder site)
    {
        site.MapGet("/auth/ticket.php", OpenSession);
        site.MapGet("/connexion.php", LoginPage);
        site.MapGet("/css/layout.css", () => Results.Text(Files.Css(), "text/css; charset=utf-8"));
        site.MapGet("/img/logo.png", () => Results.Bytes(Files.Logo, "image/png"));
        site.MapGet("/img/motif.png", () => Results.Bytes(Files.Motif, "image/png"));
        site.MapGet("/app/packages/{name}", (string name) =>
            name == Files.PackageName ? Results.Bytes(Files.Package, "application/x-msi", name) : Results.NotFound());
        site.MapGet("/tableau-de-bord.php", Dashboard);
        site.MapGet("/documents/bulletin.pdf", Bulletin);
        site.MapGet("/documents/recu-escpos.bin", Receipt);
        site.MapGet("/", Home);
        site.MapGet("/index.php", Home);
        site.MapGet("/{**rest}", Other);
    }

    static string Page(string file) => Store.SchoolUrl + "/" + file;
    static IResult ToLogin() => Results.Redirect(Page("connexion.php"));

    static User SessionUser(HttpContext ctx)
    {
        var sid = ctx.Request.Cookies[Cookie];
        lock (Store.Gate)
            return sid != null && Store.SiteSessions.TryGetValue(sid, out var id) ? Store.UserById(id) : null;
    }

    static IResult OpenSession(HttpContext ctx)
    {
        var t = ctx.Request.Query["t"].ToString();
        WebTicket wt;
        string sid = Store.NewToken();
        lock (Store.Gate)
        {
            // A ticket opens one session, once, before it expires.
            if (!Store.WebTickets.Remove(t, out wt) || wt.Expires < Store.Now || Store.UserById(wt.UserId) == null)
                return ToLogin();
            Store.SiteSessions[sid] = wt.UserId;
        }
        ctx.Response.Cookies.Append(Cookie, sid, new CookieOptions { Path = "/", HttpOnly = true, SameSite = SameSiteMode.Lax });
        return Results.Redirect(Target(wt.Redirect));
    }

    // The ticket's redirect as a page of this site; anything else goes to the dashboard.
    static string Target(string redirect)
    {
        var p = (redirect ?? "").Trim();
        if (p.StartsWith(Store.SchoolUrl + "/", StringComparison.OrdinalIgnoreCase)) p = p.Substring(Store.SchoolUrl.Length);
        if (p.Contains("://") || p.StartsWith("//") || p.Contains("..")) p = "";
        p = p.TrimStart('/');
        if (p.StartsWith(Store.D.School.Slug + "/")) p = p.Substring(Store.D.School.Slug.Length + 1);
        return Page(p == "" ? "tableau-de-bord.php" : p);
    }

    static IResult Html(string title, string body) =>
        Results.Content("<!DOCTYPE html>\n<html lang=\"fr\"><head><meta charset=\"utf-8\"><title>" + Http.Html(title)
                        + "</title><link rel=\"stylesheet\" href=\"" + Page("css/layout.css") + "\"></head>\n<body>" + body
                        + "</body></html>\n", "text/html; charset=utf-8", Encoding.UTF8);

    static IResult LoginPage()
    {
        var s = Store.D.School;
        return Html("Connexion · " + s.Name,
            "<div class=\"login-box\"><img src=\"" + Page("img/logo.png") + "\" alt=\"\" width=\"64\" height=\"64\">"
            + "<h1>" + Http.Html(s.Name) + "</h1><p>Connectez-vous au portail de l'établissement.</p>"
            + "<form method=\"post\" action=\"" + Page("connexion.php") + "\">"
            + "<label>Identifiant<input type=\"text\" name=\"username\" autocomplete=\"username\"></label>"
            + "<label>Mot de passe<input type=\"password\" name=\"password\" autocomplete=\"current-password\"></label>"
            + "<button type=\"submit\">Se connecter</button></form></div>");
    }

    static IResult Home(HttpContext ctx) => SessionUser(ctx) == null ? ToLogin() : Results.Redirect(Page("tableau-de-bord.php"));

    static IResult Other(HttpContext ctx)
    {
        if (SessionUser(ctx) == null) return ToLogin();
        return Results.Content("<!DOCTYPE html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Page introuvable · "
                               + Http.Html(Store.D.School.Name) + "</title></head><body><p>Page introuvable.</p></body></html>",
                               "text/html; charset=utf-8", Encoding.UTF8, 404);
    }

    static IResult Dashboard(HttpContext ctx)
    {
        var u = SessionUser(ctx);
        if (u == null) return ToLogin();
        var s = Store.D.School;
        return Html("Tableau de bord · " + s.Name,
            "<aside class=\"main-sidebar\" id=\"mainSidebar\"><img src=\"" + Page("img/logo.png") + "\" alt=\"\">"
            + "<a href=\"" + Page("tableau-de-bord.php") + "\">Tableau de bord</a>"
            + "<a href=\"" + Page("documents/bulletin.pdf") + "\">Bulletin</a>"
            + "<a href=\"" + Page("documents/recu-escpos.bin") + "\">Reçu de caisse</a></aside>"
            + "<div class=\"content-wrapper\"><section class=\"content-header\"><h1>Tableau de bord</h1>"
            + "<ol class=\"breadcrumb\"><li class=\"breadcrumb-item active\">Accueil</li></ol></section>"
            + "<div class=\"main-container\"><p>Bienvenue, " + Http.Html(u.DisplayName) + " (" + Http.Html(u.Role) + ").</p>"
            + "<p>" + Http.Html(s.Name) + " · " + Http.Html(s.City) + " · " + Http.Html(s.Tagline) + "</p>"
            + "<ul><li><a href=\"" + Page("documents/bulletin.pdf") + "\">Télécharger le bulletin (PDF)</a></li>"
            + "<li><a href=\"" + Page("documents/recu-escpos.bin") + "\">Imprimer le dernier reçu (ESC/POS)</a></li></ul>"
            + "</div></div>");
    }

    static IResult Bulletin(HttpContext ctx)
    {
        var u = SessionUser(ctx);
        if (u == null) return ToLogin();
        var lines = new List<string> { Store.D.School.Name, "Bulletin scolaire", "", "Titulaire du compte : " + u.DisplayName };
        lock (Store.Gate)
        {
            // The pupil whose matricule the account carries, with the marks on file.
            var pupils = Store.Tables.GetValueOrDefault("eleve");
            var pupil = u.Matricule == "" || pupils == null ? null : pupils.Rows.FirstOrDefault(r => S(r.Data, "matricule") == u.Matricule);
            if (pupil != null)
            {
                lines.Add("Élève : " + S(pupil.Data, "prenom") + " " + S(pupil.Data, "nom") + " (" + u.Matricule + ")");
                var courses = Store.Tables.GetValueOrDefault("cours");
                foreach (var n in Store.Tables.GetValueOrDefault("notes")?.Rows.Where(r => S(r.Data, "idEleve") == S(pupil.Data, "id")) ?? Enumerable.Empty<Row>())
                {
                    var c = courses?.Rows.FirstOrDefault(r => S(r.Data, "id") == S(n.Data, "idCours"));
                    lines.Add((c == null ? "Cours " + S(n.Data, "idCours") : S(c.Data, "nom")) + " : " + S(n.Data, "note") + " / " + S(n.Data, "sur"));
                }
            }
        }
        lines.Add("");
        lines.Add("Édité le " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        return Results.Bytes(Files.Pdf(lines), "application/pdf", "bulletin.pdf");
    }

    static IResult Receipt(HttpContext ctx)
    {
        if (SessionUser(ctx) == null) return ToLogin();
        var lines = new List<string>();
        lock (Store.Gate)
        {
            // The latest payment on file, with the pupil's name.
            var pays = Store.Tables.GetValueOrDefault("paiements");
            var last = pays?.Rows.OrderBy(r => r.Updated).ThenBy(r => Store.IdOf(pays, r), Comparer<string>.Create(Store.CompareIds)).LastOrDefault();
            if (last == null) lines.Add("Aucun paiement enregistré.");
            else
            {
                var p = last.Data;
                var pupil = Store.Tables.GetValueOrDefault("eleve")?.Rows.FirstOrDefault(r => S(r.Data, "id") == S(p, "idEleve"));
                lines.Add("Reçu n° " + S(p, "recu"));
                lines.Add("Date : " + S(p, "date"));
                if (pupil != null) lines.Add("Élève : " + S(pupil.Data, "prenom") + " " + S(pupil.Data, "nom"));
                lines.Add("Montant : " + S(p, "montant") + " " + S(p, "devise"));
                lines.Add("Mode : " + S(p, "mode"));
            }
        }
        lines.Add("Merci.");
        return Results.Bytes(Files.EscPos(Store.D.School.Name, lines), "application/octet-stream", "recu-escpos.bin");
    }
}
