/*
 * Integration tests for the updater MiseAJour and the launcher's check mode. Installation tests
 * publish versions into temporary server folders with publier.py, then feed MiseAJour.Installer a
 * delegate that copies files straight from disk and records each requested path, so a test can
 * assert exactly what was downloaded. Every test works in fresh folders from Banc.Dossier, so
 * tests share no state on disk. ControleTests runs the built launcher as a separate process
 * against a local python3 HTTP server. LireTests and ExtraireTests call MiseAJour.Lire and
 * MiseAJour.Extraire directly with hand-built signed manifests and zip archives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Publie des versions avec le serveur de remplacement (stubs/publier.py) et les sert à Installer
/// par son paramètre recuperer, qui note chaque chemin demandé.
/// </summary>
static class Banc
{
    public const string Jeu = "rutriders-rallye.exe";
    /// <summary>
    /// The repository root, found by walking up from the test binaries; stubs/publier.py and
    /// stubs/cle-privee.pem are resolved from it.
    /// </summary>
    public static readonly string Depot = Racine(AppDomain.CurrentDomain.BaseDirectory);

    static string Racine(string dossier)
    {
        // BaseDirectory ends with a slash, and GetDirectoryName of "a/b/" returns "a/b", so
        // without TrimEnd the first step would return the same folder and recurse on it forever.
        return File.Exists(Path.Combine(dossier, "Lanceur.csproj")) ? dossier : Racine(Path.GetDirectoryName(dossier.TrimEnd('/')));
    }

    public static string Dossier()
    {
        // A GUID in "N" format gives 32 hex digits without dashes, so each call returns a new
        // empty folder even when tests run in parallel.
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rutriders-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    public static int Executer(ProcessStartInfo info)
    {
        // Must be false before Start, because EnvironmentVariables (used by ControleTests) is not
        // accepted with shell execution.
        info.UseShellExecute = false;
        using (Process p = Process.Start(info))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Builds a game folder (executable, LISEZ-MOI.txt, langues/fr.json) whose contents all depend
    /// on the version, publishes it into serveur (a new folder when null), and returns that folder
    /// so it can be served.
    /// </summary>
    public static string Publier(string version, string serveur = null)
    {
        string jeu = Dossier();
        serveur = serveur ?? Dossier();
        Directory.CreateDirectory(Path.Combine(jeu, "langues"));
        File.WriteAllText(Path.Combine(jeu, Jeu), "jeu " + version);
        File.WriteAllText(Path.Combine(jeu, "LISEZ-MOI.txt"), "Rut Riders " + version);
        File.WriteAllText(Path.Combine(jeu, "langues", "fr.json"), "{}");
        Assert.Equal(0, Executer(new ProcessStartInfo("python3", string.Format("\"{0}/stubs/publier.py\" \"{1}\" {2} \"{3}\"", Depot, jeu, version, serveur))));
        return serveur;
    }

    /// <summary>
    /// Produces the download delegate that MiseAJour.Installer expects, taking a server-relative
    /// path, a target stream, a maximum size and a progress callback.
    /// </summary>
    public static Action<string, Stream, long, Action<long>> Depuis(string serveur, List<string> demandes)
    {
        return delegate (string chemin, Stream cible, long max, Action<long> progression)
        {
            // Recorded before reading, so a path is logged even if the file is missing and
            // ReadAllBytes throws.
            demandes.Add(chemin);
            byte[] donnees = File.ReadAllBytes(Path.Combine(serveur, chemin));
            cible.Write(donnees, 0, donnees.Length);
            // Progress is reported once, with the stream position after the whole file has been
            // written.
            if (progression != null)
                progression(cible.Position);
        };
    }

    public static string Installer(string racine, string serveur, List<string> demandes = null)
    {
        // The empty delegate discards the percent/step/detail progress reports.
        return MiseAJour.Installer(racine, delegate { }, Depuis(serveur, demandes ?? new List<string>()));
    }
}

public class InstallationTests
{
    [Fact]
    public void InstalleUneVersionNeuve()
    {
        string racine = Banc.Dossier();
        List<int> pourcents = new List<int>();
        string jeu = MiseAJour.Installer(racine, delegate (int pourcent, string etape, string detail) { pourcents.Add(pourcent); }, Banc.Depuis(Banc.Publier("1.2.0"), new List<string>()));

        // The game is installed under a folder named after the full version. The marker file is
        // named after major.minor only and holds the full version.
        Assert.Equal(Path.Combine(racine, "1.2.0", Banc.Jeu), jeu);
        Assert.Equal("jeu 1.2.0", File.ReadAllText(jeu));
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(racine, "version-jeu-1.2.txt")));
        Assert.Equal(100, pourcents.Last());
        // Reported percentages must strictly increase; on failure the message prints the whole
        // sequence.
        for (int i = 1; i < pourcents.Count; i++)
            Assert.True(pourcents[i] > pourcents[i - 1], string.Join(" ", pourcents));
    }

    [Fact]
    public void NeRetelechargePasUneVersionAJourEtRepareUnFichierAbime()
    {
        string racine = Banc.Dossier(), serveur = Banc.Publier("1.2.0");
        List<string> demandes = new List<string>();
        Banc.Installer(racine, serveur);
        // demandes is passed only from the second install, so it records only what a reinstall of
        // an identical version fetches, which is just the manifest.
        Banc.Installer(racine, serveur, demandes);
        Assert.Equal(new[] { "version.json" }, demandes);

        string lisezMoi = Path.Combine(racine, "1.2.0", "LISEZ-MOI.txt");
        byte[] octets = File.ReadAllBytes(lisezMoi);
        // Flipping the lowest bit turns the leading 'R' (0x52) into 'S' (0x53): the size stays the
        // same and only the content differs.
        octets[0] ^= 1;
        File.WriteAllBytes(lisezMoi, octets);
        Banc.Installer(racine, serveur, demandes);
        // The list keeps growing across calls: the earlier manifest fetch, then this install's
        // manifest and full archive, which restores the damaged file.
        Assert.Equal(new[] { "version.json", "version.json", "Rut-Riders-v1.2.0-Windows.zip" }, demandes);
        Assert.Equal("Rut Riders 1.2.0", File.ReadAllText(lisezMoi));
    }

    [Fact]
    public void RefuseUnManifesteModifieApresSignatureEtGardeLaVersionInstallee()
    {
        // 1.3.0 is published on serveur, while 1.2.0 is installed from a separate server folder.
        string racine = Banc.Dossier(), serveur = Banc.Publier("1.3.0");
        Banc.Installer(racine, Banc.Publier("1.2.0"));
        string manifeste = Path.Combine(serveur, "version.json");
        // Edits the version after publier.py signed the manifest, so the signature no longer
        // matches.
        File.WriteAllText(manifeste, File.ReadAllText(manifeste).Replace("\"1.3.0\"", "\"1.3.1\""));

        Assert.Throws<InvalidDataException>(() => Banc.Installer(racine, serveur));
        Assert.Equal("1.2.0", File.ReadAllText(Path.Combine(racine, "version-jeu-1.2.txt")));
        Assert.Equal("jeu 1.2.0", File.ReadAllText(Path.Combine(racine, "1.2.0", Banc.Jeu)));
        Assert.False(Directory.Exists(Path.Combine(racine, "1.3.1")));
    }

    [Fact]
    public void RefuseDeRetrograderSousUneMarquePlusRecente()
    {
        string racine = Banc.Dossier();
        // A version.txt at the root claiming 1.3.0 must stop a 1.2.0 install right after the
        // manifest is read, before any archive is fetched or folder created.
        File.WriteAllText(Path.Combine(racine, "version.txt"), "1.3.0");
        List<string> demandes = new List<string>();
        Assert.Throws<InvalidDataException>(() => Banc.Installer(racine, Banc.Publier("1.2.0"), demandes));
        Assert.Equal(new[] { "version.json" }, demandes);
        Assert.False(Directory.Exists(Path.Combine(racine, "1.2.0")));
    }

    [Fact]
    public void SupprimeSeulementLesAnciennesVersionsReconnues()
    {
        string racine = Banc.Dossier();
        // Each folder gets the same layout as a published game, except 1.0.0, which also gets
        // sauvegarde.dat.
        foreach (string dossier in new[] { "1.1.9", "0.3.2", "1.10.0", "1.0.0" })
        {
            Directory.CreateDirectory(Path.Combine(racine, dossier, "langues"));
            File.WriteAllText(Path.Combine(racine, dossier, Banc.Jeu), "jeu " + dossier);
            File.WriteAllText(Path.Combine(racine, dossier, "langues", "fr.json"), "{}");
        }
        File.WriteAllText(Path.Combine(racine, "1.0.0", "sauvegarde.dat"), "");
        Banc.Installer(racine, Banc.Publier("1.2.0"));

        // Only 1.1.9 is removed. 1.10.0 is kept, although a string comparison would put "1.10.0"
        // before "1.2.0".
        Assert.False(Directory.Exists(Path.Combine(racine, "1.1.9")));
        foreach (string garde in new[] { "0.3.2", "1.10.0", "1.0.0" })
            Assert.True(File.Exists(Path.Combine(racine, garde, Banc.Jeu)), garde);
    }
}

/// <summary>
/// Le mode contrôle comme un utilisateur le lance, sous Xvfb, avec le serveur de remplacement sur
/// 127.0.0.1 ; chaque lancement a son propre TMPDIR, donc son propre dossier RutRiders-Controle.
/// </summary>
public class ControleTests
{
    /// <summary>
    /// Runs the built Lanceur.exe in check mode on a virtual display, where xvfb-run -a picks a
    /// free display number and timeout stops it after 120 seconds. It returns the exit code and,
    /// through dossier, the output folder under that run's TMPDIR.
    /// </summary>
    static int Controler(string origine, out string dossier)
    {
        string temporaire = Banc.Dossier();
        dossier = Path.Combine(temporaire, "RutRiders-Controle");
        ProcessStartInfo info = new ProcessStartInfo("xvfb-run", "-a timeout 120 mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lanceur.exe") + "\" --controle");
        info.EnvironmentVariables["RUTRIDERS_ORIGINE"] = origine;
        info.EnvironmentVariables["TMPDIR"] = temporaire;
        return Banc.Executer(info);
    }

    [Fact]
    public void EcritLesResultatsDuControleOuLErreur()
    {
        string serveur = Banc.Dossier();
        Banc.Publier("1.2.0", Path.Combine(serveur, "bon"));
        // Un manifeste signé que des espaces font passer au-delà des 256 Kio permis.
        Banc.Publier("1.2.0", Path.Combine(serveur, "gros"));
        // 262144 spaces are exactly 256 KiB, added on top of the signed JSON.
        File.AppendAllText(Path.Combine(serveur, "gros", "version.json"), new string(' ', 262144));

        // Binding to port 0 lets the system pick a free port, which is released at once and reused
        // by the HTTP server.
        TcpListener libre = new TcpListener(System.Net.IPAddress.Loopback, 0);
        libre.Start();
        int port = ((System.Net.IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        string origine = "http://127.0.0.1:" + port + "/";
        ProcessStartInfo http = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + serveur + "\"");
        http.UseShellExecute = false;
        http.RedirectStandardOutput = http.RedirectStandardError = true;
        string dossier;
        using (Process service = Process.Start(http))
        {
            try
            {
                // Polls up to 100 times, 100 ms apart (about 10 seconds), until the HTTP server
                // accepts a connection.
                for (int essai = 0; essai < 100; essai++)
                    try { new TcpClient("127.0.0.1", port).Close(); break; }
                    catch (SocketException) { Thread.Sleep(100); }

                Assert.Equal(0, Controler(origine + "bon/", out dossier));
                // On success, controle.txt holds the path of the installed executable inside the
                // output folder, and a non-empty screenshot is written.
                Assert.Equal(Path.Combine(dossier, "1.2.0", Banc.Jeu), File.ReadAllText(Path.Combine(dossier, "controle.txt")));
                Assert.True(new FileInfo(Path.Combine(dossier, "lanceur.png")).Length > 0);

                Assert.Equal(1, Controler(origine + "gros/", out dossier));
                // On failure the exit code is 1 and erreur.txt begins with the exception's full
                // type name.
                Assert.StartsWith("System.IO.InvalidDataException", File.ReadAllText(Path.Combine(dossier, "erreur.txt")));
            }
            finally
            {
                service.Kill();
                service.WaitForExit();
            }
        }
        // Runs after the server has been killed. The fresh TMPDIR leaves no installed copy to fall
        // back on, so the download fails with a WebException.
        Assert.Equal(1, Controler(origine + "bon/", out dossier));
        Assert.StartsWith("System.Net.WebException", File.ReadAllText(Path.Combine(dossier, "erreur.txt")));
    }
}

public class LireTests
{
    /// <summary>
    /// 64 uppercase characters, the length of a SHA-256 hex digest, used wherever a hash value must
    /// only be well formed.
    /// </summary>
    static readonly string Empreinte = new string('A', 64);

    /// <summary>
    /// Un manifeste bien signé avec la clé privée du serveur de remplacement, même s'il enfreint
    /// une règle : seule cette règle peut alors le refuser.
    /// </summary>
    static string Signe(string version, string empreinte, params string[] noms)
    {
        Publication p = new Publication { version = version, taille = 1, sha256 = Empreinte };
        p.fichiers = noms.Select(nom => new Fichier { nom = nom, sha256 = empreinte }).ToArray();
        string texte = Path.Combine(Banc.Dossier(), "texte"), signature = texte + ".sig";
        // The signed text is newline-separated: the name, the version, the size 1, the archive
        // hash, then one "hash name" line per file, in list order.
        File.WriteAllText(texte, string.Join("\n", new[] { "Rut Riders", version, "1", Empreinte }.Concat(p.fichiers.Select(f => f.sha256 + " " + f.nom))));
        Assert.Equal(0, Banc.Executer(new ProcessStartInfo("openssl", string.Format("dgst -sha256 -sign \"{0}/stubs/cle-privee.pem\" -out \"{1}\" \"{2}\"", Banc.Depot, signature, texte))));
        p.signature = Convert.ToBase64String(File.ReadAllBytes(signature));
        // The base64 signature is stored in the manifest next to the fields it covers, and the
        // whole object is serialized to JSON.
        return new JavaScriptSerializer().Serialize(p);
    }

    [Fact]
    public void RefuseLesManifestesSignesQuiEnfreignentUneRegle()
    {
        Assert.Equal("1.2.0", MiseAJour.Lire(Signe("1.2.0", Empreinte, Banc.Jeu, "LISEZ-MOI.txt")).version);
        // Rejected cases, in order: a version ending in a newline, a duplicate file name, a list
        // without the game executable, and a lowercase file hash.
        Assert.Throws<InvalidDataException>(() => MiseAJour.Lire(Signe("1.2.0\n", Empreinte, Banc.Jeu)));
        Assert.Throws<InvalidDataException>(() => MiseAJour.Lire(Signe("1.2.0", Empreinte, Banc.Jeu, "LISEZ-MOI.txt", "LISEZ-MOI.txt")));
        Assert.Throws<InvalidDataException>(() => MiseAJour.Lire(Signe("1.2.0", Empreinte, "LISEZ-MOI.txt")));
        Assert.Throws<InvalidDataException>(() => MiseAJour.Lire(Signe("1.2.0", Empreinte.ToLowerInvariant(), Banc.Jeu)));
    }
}

public class ExtraireTests
{
    static string Hacher(byte[] octets)
    {
        // BitConverter yields uppercase pairs such as "AB-01-…"; removing the dashes gives the
        // uppercase hex form that Lire requires.
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(octets)).Replace("-", "");
    }

    /// <summary>
    /// Une archive dont chaque entrée contient son nom sans le premier dossier, et la publication
    /// 1.2.0 qui la décrit et liste les noms donnés avec l'empreinte de ce contenu.
    /// </summary>
    static Publication Archive(out string zip, string[] listes, params string[] entrees)
    {
        zip = Path.Combine(Banc.Dossier(), "jeu.zip");
        // Each entry's content is its name after the first '/', e.g.
        // "Rut-Riders-v1.2.0/LISEZ-MOI.txt" holds "LISEZ-MOI.txt". A name without '/' gives
        // IndexOf -1, so the whole name is written.
        using (ZipArchive archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            foreach (string entree in entrees)
                using (StreamWriter contenu = new StreamWriter(archive.CreateEntry(entree).Open()))
                    contenu.Write(entree.Substring(entree.IndexOf('/') + 1));
        return new Publication
        {
            version = "1.2.0",
            taille = new FileInfo(zip).Length,
            sha256 = Hacher(File.ReadAllBytes(zip)),
            fichiers = listes.Select(nom => new Fichier { nom = nom, sha256 = Hacher(Encoding.UTF8.GetBytes(nom)) }).ToArray()
        };
    }

    static void Refuse(Publication p, string zip)
    {
        // Each attempt extracts into its own fresh folder, so earlier extractions cannot affect
        // the result.
        Assert.Throws<InvalidDataException>(() => MiseAJour.Extraire(zip, Path.Combine(Banc.Dossier(), "jeu"), p));
    }

    [Fact]
    public void NExtraitQueLArchiveSigneeEtSesFichiersListes()
    {
        string zip;
        string[] listes = { Banc.Jeu, "LISEZ-MOI.txt" };
        Publication p = Archive(out zip, listes, "Rut-Riders-v1.2.0/" + Banc.Jeu, "Rut-Riders-v1.2.0/LISEZ-MOI.txt");
        string cible = Path.Combine(Banc.Dossier(), "jeu");
        MiseAJour.Extraire(zip, cible, p);
        Assert.Equal("LISEZ-MOI.txt", File.ReadAllText(Path.Combine(cible, "LISEZ-MOI.txt")));

        // A size one byte off is rejected, and so is the hash of empty input once the size is
        // restored.
        p.taille++;
        Refuse(p, zip);
        p.taille--;
        p.sha256 = Hacher(new byte[0]);
        Refuse(p, zip);
        // Même longueur que le préfixe attendu : sans son contrôle, le nom relatif serait listé.
        Refuse(Archive(out zip, listes, "Rut-Riders-v1.2.0/" + Banc.Jeu, "Rut-Riders-v1.1.9/LISEZ-MOI.txt"), zip);
        // An unlisted extra entry is rejected, and so is an archive missing a listed file.
        Refuse(Archive(out zip, listes, "Rut-Riders-v1.2.0/" + Banc.Jeu, "Rut-Riders-v1.2.0/LISEZ-MOI.txt", "Rut-Riders-v1.2.0/CHANGELOG.md"), zip);
        Refuse(Archive(out zip, listes, "Rut-Riders-v1.2.0/" + Banc.Jeu), zip);
    }
}
