/*
 * Keeps the game installed and up to date, then launches it. MiseAJour fetches a signed manifest
 * and checks each listed file against its SHA-256. When the version folder does not match, it
 * downloads the release archive into a temporary folder, extracts and checks it there, and then
 * moves it into place. Installer is the only entry point; it runs off the UI thread, reports
 * progress through a callback and returns the path of the executable. Lanceur is the window: Main
 * holds a session mutex, the form runs Installer when shown or on retry, then starts the game or,
 * in check mode, writes result files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// One manifest entry: a relative path with forward slashes and the uppercase hex SHA-256 of that
/// file.
/// </summary>
public class Fichier
{
    public string nom { get; set; }
    public string sha256 { get; set; }
}

/// <summary>
/// Parsed from version.json; taille and sha256 describe the release zip, fichiers lists what it
/// must produce, and signature is Base64 over those fields.
/// </summary>
public class Publication
{
    public string version { get; set; }
    public long taille { get; set; }
    public string sha256 { get; set; }
    public Fichier[] fichiers { get; set; }
    public string signature { get; set; }
}

public static class MiseAJour
{
    /// <summary>
    /// The download server. The RUTRIDERS_ORIGINE environment variable, read once, points it
    /// elsewhere, such as a test server on this machine.
    /// </summary>
    static readonly string Origine = Environment.GetEnvironmentVariable("RUTRIDERS_ORIGINE") ?? "https://telechargement.example/";
    const string Jeu = "rutriders-rallye.exe";
    /// <summary>
    /// Exactly three dot-separated numbers such as "1.10.3"; \A and \z anchor the whole string, so
    /// a trailing newline fails.
    /// </summary>
    const string FormatVersion = @"\A[0-9]+\.[0-9]+\.[0-9]+\z";
    /// <summary>
    /// Whitelist of every relative path the game may contain. Manifest entries must match it, and
    /// so must files found in an old folder before that folder is deleted. Free-form segments
    /// cannot contain a slash, so a match never leaves the game folder.
    /// </summary>
    const string FormatFichier = @"\A(rutriders-rallye\.exe|CHANGELOG\.md|LISEZ-MOI\.txt|maps/catalogue\.json|images/podium\.png|langues/[a-z]{2}\.json|vehicules/classes\.txt|vehicules/[a-z0-9-]{1,56}/(vehicule\.json|modele\.glb|credits\.md)|(licences|images|sons|shaders)/[\w .-]+\.(txt|md|jpg|hdr|ttf|wav|dxil))\z";

    public static Stream Ressource(string nom)
    {
        return Assembly.GetExecutingAssembly().GetManifestResourceStream(nom);
    }

    private static string Empreinte(string nom)
    {
        // Uppercase hex without dashes (bytes 0xAB 0x01 give "AB01"), the same form the manifest
        // uses, so hashes compare with plain string equality.
        using (FileStream f = File.OpenRead(nom))
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "");
    }

    /// <summary>
    /// Every integrity check goes through here, so each rejection is an InvalidDataException, which
    /// the window reports as a refused update.
    /// </summary>
    private static void Exiger(bool ok)
    {
        if (!ok)
            throw new InvalidDataException("La mise à jour ne correspond pas à la version signée.");
    }

    public static Publication Lire(string json)
    {
        JavaScriptSerializer lecteur = new JavaScriptSerializer();
        // 256 KiB, the same limit used when version.json is downloaded.
        lecteur.MaxJsonLength = 262144;
        Publication p = lecteur.Deserialize<Publication>(json);
        // The archive must be between 1 byte and 2 GiB, with at most 2000 entries; only the
        // presence of the signature is checked here.
        Exiger(p != null && Regex.IsMatch(p.version ?? "", FormatVersion) && p.taille > 0 && p.taille <= 2147483648L && p.fichiers != null && p.fichiers.Length <= 2000 && p.signature != null);

        // The signed text is these lines joined by "\n": label, version, size in invariant digits,
        // archive hash, then one "hash name" line per file in manifest order. Reordering entries
        // changes the bytes and breaks the signature.
        List<string> donnees = new List<string> { "Rut Riders", p.version, p.taille.ToString(CultureInfo.InvariantCulture), p.sha256 };
        // Case-insensitive, because names that differ only in case are the same file on Windows.
        HashSet<string> noms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Fichier f in p.fichiers)
        {
            // Add returns false for a repeated name, so duplicates fail here.
            Exiger(f != null && Regex.IsMatch(f.nom ?? "", FormatFichier) && noms.Add(f.nom) && Regex.IsMatch(f.sha256 ?? "", @"\A[A-F0-9]{64}\z"));
            donnees.Add(f.sha256 + " " + f.nom);
        }
        // The executable must be listed: Installer returns its path and cleanup uses it as a lock.
        Exiger(noms.Contains(Jeu) && Regex.IsMatch(p.sha256 ?? "", @"\A[A-F0-9]{64}\z"));

        using (StreamReader cle = new StreamReader(Ressource("cle.xml")))
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            // The imported public key stays in memory and is not kept in a key container.
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(cle.ReadToEnd());
            // VerifyData hashes the UTF-8 bytes with SHA-256 and checks them against the RSA
            // signature; a mismatch throws through Exiger.
            Exiger(rsa.VerifyData(Encoding.UTF8.GetBytes(String.Join("\n", donnees)), "SHA256", Convert.FromBase64String(p.signature)));
        }
        return p;
    }

    /// <summary>
    /// Streams Origine plus chemin into cible. The limit max is enforced twice: once on
    /// Content-Length, which is -1 and passes when the length is unknown, and again as bytes
    /// arrive. Progress reports cible.Position, so cible should start empty.
    /// </summary>
    private static void Recuperer(string chemin, Stream cible, long max, Action<long> progression)
    {
        HttpWebRequest requete = (HttpWebRequest)WebRequest.Create(Origine + chemin);
        // Redirects are not followed, and any status other than 200 fails the check below.
        requete.AllowAutoRedirect = false;
        requete.Timeout = 20000;
        requete.ReadWriteTimeout = 30000;
        requete.UserAgent = "RutRiders/1.2";
        // Bypasses caches so a stale manifest or archive is never served.
        requete.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse reponse = (HttpWebResponse)requete.GetResponse())
        {
            Exiger(reponse.StatusCode == HttpStatusCode.OK && reponse.ContentLength <= max);
            using (Stream source = reponse.GetResponseStream())
            {
                byte[] tampon = new byte[131072];
                int lu;
                while ((lu = source.Read(tampon, 0, tampon.Length)) > 0)
                {
                    // Checked before writing, so the target never grows past max, which is
                    // p.taille for the archive.
                    Exiger(cible.Position + lu <= max);
                    cible.Write(tampon, 0, lu);
                    if (progression != null)
                        progression(cible.Position);
                }
            }
        }
    }

    /// <summary>
    /// True only if the folder exists and each listed file exists with a matching hash; unlisted
    /// extra files are ignored. Every file is hashed on every launch.
    /// </summary>
    private static bool Valide(string dossier, Publication p)
    {
        if (!Directory.Exists(dossier))
            return false;
        foreach (Fichier f in p.fichiers)
        {
            string chemin = Path.Combine(dossier, f.nom);
            if (!File.Exists(chemin) || Empreinte(chemin) != f.sha256)
                return false;
        }
        return true;
    }

    public static void Extraire(string fichier, string cible, Publication p)
    {
        // Size and hash are checked before opening the zip, so only the signed archive is ever
        // parsed.
        Exiger(new FileInfo(fichier).Length == p.taille && Empreinte(fichier) == p.sha256);
        HashSet<string> attendu = new HashSet<string>();
        foreach (Fichier f in p.fichiers)
            attendu.Add(f.nom);

        // For version 1.2.0 the prefix is "Rut-Riders-v1.2.0/", so
        // "Rut-Riders-v1.2.0/LISEZ-MOI.txt" becomes "LISEZ-MOI.txt".
        string racine = "Rut-Riders-v" + p.version + "/";
        using (FileStream source = File.OpenRead(fichier))
        using (ZipArchive zip = new ZipArchive(source, ZipArchiveMode.Read))
        {
            // A 4 GiB budget on declared uncompressed sizes, summed across all entries.
            long total = 4294967296;
            foreach (ZipArchiveEntry entree in zip.Entries)
            {
                // Backslashes become forward slashes so names compare with the manifest's names.
                string nom = entree.FullName.Replace('\\', '/');
                if (nom.EndsWith("/"))
                    continue;
                Exiger(nom.StartsWith(racine, StringComparison.Ordinal));
                string relatif = nom.Substring(racine.Length);
                // Remove fails for unlisted or repeated names, so each listed file is written at
                // most once.
                Exiger(attendu.Remove(relatif) && entree.Length <= total);
                total -= entree.Length;
                string chemin = Path.Combine(cible, relatif);
                Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                // CreateNew throws if the file already exists, so the target must be a fresh
                // folder.
                using (FileStream sortie = new FileStream(chemin, FileMode.CreateNew, FileAccess.Write))
                using (Stream contenu = entree.Open())
                    contenu.CopyTo(sortie);
            }
        }
        // Every listed file must have appeared, and rehashing checks the bytes that were actually
        // written.
        Exiger(attendu.Count == 0 && Valide(cible, p));
    }

    /// <summary>
    /// Walks the tree depth-first and adds children before their parent directory, so deleting in
    /// list order empties each directory before it is removed. Any reparse point, or any file
    /// outside the whitelist, returns false and the folder is left alone. The top-level executable
    /// is left out so the caller can delete it last.
    /// </summary>
    private static bool Inventorier(DirectoryInfo dossier, string prefixe, List<FileSystemInfo> contenu)
    {
        foreach (FileSystemInfo entree in dossier.GetFileSystemInfos())
        {
            if ((entree.Attributes & FileAttributes.ReparsePoint) != 0)
                return false;
            string nom = prefixe + entree.Name;
            DirectoryInfo dir = entree as DirectoryInfo;
            if (dir != null)
            {
                if (!Inventorier(dir, nom + "/", contenu))
                    return false;
            }
            else if (!Regex.IsMatch(nom, FormatFichier))
                return false;
            else if (nom == Jeu)
                continue;
            contenu.Add(entree);
        }
        return true;
    }

    private static void NettoyerAnciennesVersions(string racine, string version)
    {
        Version actuelle;
        if (!Version.TryParse(version, out actuelle))
            return;
        DirectoryInfo[] dossiers;
        try
        {
            DirectoryInfo dossierRacine = new DirectoryInfo(racine);
            // A missing current folder makes GetAttributes throw FileNotFoundException, an
            // IOException caught below.
            if ((dossierRacine.Attributes & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(Path.Combine(racine, version)) & FileAttributes.ReparsePoint) != 0)
                return;
            dossiers = dossierRacine.GetDirectories();
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        foreach (DirectoryInfo dir in dossiers)
        {
            Version ancienne;
            // Only X.Y.Z names strictly older than the current version are removed, and 0.3.2 and
            // 0.4.2 are always kept. With current 1.2.0, "1.10.0" is kept because Version compares
            // numerically, while "1.1.9" is removed.
            if (dir.Name == "0.3.2" || dir.Name == "0.4.2" || !Regex.IsMatch(dir.Name, FormatVersion) || !Version.TryParse(dir.Name, out ancienne) || ancienne >= actuelle)
                continue;
            try
            {
                if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                string jeu = Path.Combine(dir.FullName, Jeu);
                List<FileSystemInfo> contenu = new List<FileSystemInfo>();
                if (!File.Exists(jeu) || !Inventorier(dir, "", contenu))
                    continue;
                // Opening with FileShare.None fails while that old game is running, and the
                // IOException skips the folder before anything is deleted.
                using (FileStream verrou = File.Open(jeu, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    foreach (FileSystemInfo entree in contenu)
                        entree.Delete();
                File.Delete(jeu);
                // Non-recursive, so this succeeds only if everything inside was removed.
                dir.Delete();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Steps run in order: manifest, downgrade check, verify, download and swap, marker, cleanup.
    /// info receives percent, step and detail. recuperer defaults to Recuperer, and any replacement
    /// must fill the stream and respect the byte limit.
    /// </summary>
    public static string Installer(string racine, Action<int, string, string> info, Action<string, Stream, long, Action<long>> recuperer = null)
    {
        if (recuperer == null)
            recuperer = Recuperer;
        // This changes the protocol for the whole process, not just these requests.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        info(2, "Recherche des mises à jour…", "");

        Publication p;
        using (MemoryStream manifeste = new MemoryStream())
        {
            recuperer("version.json", manifeste, 262144, null);
            p = Lire(Encoding.UTF8.GetString(manifeste.ToArray()));
        }
        string etat = "V " + p.version;
        string dossierVersion = Path.Combine(racine, p.version);
        Directory.CreateDirectory(racine);
        string versionJeu = Path.Combine(racine, "version-jeu-1.2.txt");

        // Aucune ancienne marque écrite par les lanceurs précédents ne peut rétrograder cette installation.
        string[] marques = { Path.Combine(racine, "version.txt"), Path.Combine(racine, "version-jeu.txt"), versionJeu };
        // If any marker holds a parseable version newer than the manifest, such as "1.3.0" against
        // "1.2.0", the install is refused.
        foreach (string marque in marques)
        {
            Version installee;
            if (File.Exists(marque) && Version.TryParse(File.ReadAllText(marque), out installee))
                Exiger(new Version(p.version) >= installee);
        }

        info(6, "Vérification du jeu…", etat);
        if (!Valide(dossierVersion, p))
        {
            // Téléchargement et vérification hors du dossier officiel : un incident ne corrompt pas
            // une version déjà valide.
            string temporaire = Directory.CreateDirectory(Path.Combine(racine, "installation-" + Guid.NewGuid().ToString("N"))).FullName;
            // The temporary folder sits inside racine, so Directory.Move stays on one volume, as
            // it requires.
            try
            {
                string archive = Path.Combine(temporaire, "jeu.zip");
                string staging = Path.Combine(temporaire, "jeu");
                using (FileStream fichier = File.Create(archive))
                {
                    // Reports only when the integer percent changes. The download fills 8–88 of
                    // the bar: 50 MB of 200 MB gives 20, so the bar shows 28.
                    int dernier = -1;
                    recuperer("Rut-Riders-v" + p.version + "-Windows.zip", fichier, p.taille, delegate (long recu)
                    {
                        int pourcent = (int)(recu * 80 / p.taille);
                        if (pourcent != dernier)
                            info(8 + pourcent, "Téléchargement du jeu", string.Format("{0:F1} / {1:F1} Mo", recu / 1e6, p.taille / 1e6));
                        dernier = pourcent;
                    });
                }
                info(91, "Contrôle et installation…", etat);
                Extraire(archive, staging, p);

                // The previous folder is moved aside rather than deleted, so it can be restored if
                // the next move fails; it is removed later with the temporary folder.
                string ancienne = Path.Combine(temporaire, "avant");
                if (Directory.Exists(dossierVersion))
                    Directory.Move(dossierVersion, ancienne);
                try { Directory.Move(staging, dossierVersion); }
                catch { if (Directory.Exists(ancienne)) Directory.Move(ancienne, dossierVersion); throw; }
            }
            finally
            {
                // An IOException here leaves the temporary folder in place rather than failing the
                // install.
                try { Directory.Delete(temporaire, true); } catch (IOException) { }
            }
            // Checks again at the final location after the move.
            Exiger(Valide(dossierVersion, p));
        }

        // The marker is the version the downgrade check reads on later runs. It is written to a
        // .tmp file and then swapped in, rather than rewritten in place.
        if (!File.Exists(versionJeu) || File.ReadAllText(versionJeu) != p.version)
        {
            string temporaire = versionJeu + ".tmp";
            File.WriteAllText(temporaire, p.version);
            if (File.Exists(versionJeu))
                File.Replace(temporaire, versionJeu, null);
            else
                File.Move(temporaire, versionJeu);
        }
        NettoyerAnciennesVersions(racine, p.version);
        info(100, "Jeu à jour", etat);
        return Path.Combine(dossierVersion, Jeu);
    }
}

public class Lanceur : Form
{
    readonly Image fond;
    readonly PrivateFontCollection polices;
    /// <summary>
    /// Holds the font bytes, which must stay allocated while fonts from polices are in use; Dispose
    /// frees them.
    /// </summary>
    IntPtr memoire = IntPtr.Zero;
    readonly Font titre, texte, etiquette;
    readonly Button relancer = new Button();
    int pct;
    string message = "Préparation…", detail = "";
    /// <summary>
    /// True in check mode: temporary folder, result files instead of launching.
    /// </summary>
    readonly bool essai;
    readonly string racine;

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    public static int Main(string[] args)
    {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        bool relance = args.Length == 1 && args[0] == "--lanceur";
        bool controle = args.Length == 1 && args[0] == "--controle";
        using (Mutex instance = new Mutex(false, "Local\\RutRidersLanceur"))
        {
            // Only "--lanceur" waits, for up to 5 s; otherwise the launcher gives up at once and
            // exits with 2. AbandonedMutexException still grants ownership, so startup continues.
            try { if (!instance.WaitOne(relance ? 5000 : 0)) return 2; }
            catch (AbandonedMutexException) { }
            try
            {
                using (Lanceur lanceur = new Lanceur(controle))
                    Application.Run(lanceur);
            }
            finally { instance.ReleaseMutex(); }
        }
        // A failed check run sets this to 1; otherwise it stays 0.
        return Environment.ExitCode;
    }

    public Lanceur(bool controle)
    {
        essai = controle;
        // Check mode uses the temp folder, away from the real installation.
        racine = Path.Combine(essai ? Path.GetTempPath() : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), essai ? "RutRiders-Controle" : "Rut Riders");
        Text = "Rut Riders";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        SuspendLayout();
        // 704×342 at 96 DPI is the design size that OnPaint scales from.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(704, 342);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(21, 19, 17);

        using (Stream f = MiseAJour.Ressource("fond.jpg"))
        using (Image source = Image.FromStream(f))
            fond = new Bitmap(source);

        polices = new PrivateFontCollection();
        using (Stream flux = MiseAJour.Ressource("titre.ttf"))
        {
            byte[] donnees = new BinaryReader(flux).ReadBytes((int)flux.Length);
            // The font is copied into unmanaged memory because AddMemoryFont takes a pointer.
            memoire = Marshal.AllocCoTaskMem(donnees.Length);
            Marshal.Copy(donnees, 0, memoire, donnees.Length);
            polices.AddMemoryFont(memoire, donnees.Length);
        }
        FontFamily famille = polices.Families[0];
        FontStyle style = FontStyle.Regular;
        // Tries italic, then bold italic, regular and bold; the first available style wins.
        foreach (FontStyle possible in new[] { FontStyle.Italic, FontStyle.Bold | FontStyle.Italic, FontStyle.Regular, FontStyle.Bold })
            if (famille.IsStyleAvailable(possible)) { style = possible; break; }
        titre = new Font(famille, 88, style, GraphicsUnit.Pixel);
        texte = new Font("Segoe UI", 15, FontStyle.Bold, GraphicsUnit.Pixel);
        etiquette = new Font("Segoe UI", 12, FontStyle.Bold, GraphicsUnit.Pixel);

        relancer.Text = "RÉESSAYER";
        relancer.Bounds = new Rectangle(544, 268, 124, 39);
        relancer.Font = new Font("Segoe UI", 9, FontStyle.Bold);
        relancer.FlatStyle = FlatStyle.Flat;
        relancer.BackColor = Color.FromArgb(255, 176, 25);
        relancer.Visible = false;
        relancer.Click += delegate { Demarrer(); };
        Controls.Add(relancer);
        ResumeLayout();
        // Starting after Shown means the handle exists, so Afficher's updates are not dropped.
        Shown += delegate { Demarrer(); };
    }

    protected override void Dispose(bool fini)
    {
        // Resetting memoire to zero makes a second Dispose skip this block.
        if (fini && memoire != IntPtr.Zero)
        {
            fond.Dispose(); texte.Dispose(); titre.Dispose(); etiquette.Dispose();
            relancer.Font.Dispose(); polices.Dispose();
            Marshal.FreeCoTaskMem(memoire); memoire = IntPtr.Zero;
        }
        base.Dispose(fini);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // All coordinates below are in 704×342 design units, stretched to the real client size.
        g.ScaleTransform(ClientSize.Width / 704f, ClientSize.Height / 342f);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(fond, new Rectangle(106, -54, 736, 414));

        Color transparent = Color.FromArgb(0, BackColor);
        using (LinearGradientBrush gauche = new LinearGradientBrush(new Rectangle(105, 0, 248, 262), BackColor, transparent, 0f))
        {
            Blend fondu = new Blend();
            fondu.Positions = new float[] { 0f, 0.5f, 1f };
            fondu.Factors = new float[] { 0f, 0.16f, 1f };
            gauche.Blend = fondu;
            g.FillRectangle(gauche, 106, 0, 246, 262);
        }
        using (LinearGradientBrush bas = new LinearGradientBrush(new Rectangle(0, 193, 704, 70), transparent, BackColor, 90f))
            g.FillRectangle(bas, 0, 194, 704, 68);

        using (SolidBrush orange = new SolidBrush(Color.FromArgb(255, 177, 22)))
        using (SolidBrush blanc = new SolidBrush(Color.FromArgb(255, 245, 219)))
        using (SolidBrush sombre = new SolidBrush(BackColor))
        {
            g.FillRectangle(sombre, 0, 262, 704, 80);
            g.FillRectangle(orange, 37, 34, 21, 4);
            g.DrawString("BÊTA OUVERTE", etiquette, orange, 65, 27);
            g.DrawString("RUT", titre, blanc, 37, 40);
            g.DrawString("RIDERS", titre, blanc, 21, 105);
            g.FillRectangle(Brushes.DimGray, 36, 312, 632, 5);
            // pct 50 gives a fill 316 units wide.
            g.FillRectangle(orange, 36, 312, 632 * pct / 100, 5);
            g.DrawString(message, texte, blanc, 33, 273);
            // Right-aligned so the detail text ends at x = 670.
            g.DrawString(detail, texte, orange, 670 - g.MeasureString(detail, texte).Width, 273);
        }
    }

    /// <summary>
    /// Called from the worker thread; Invoke waits until the UI thread has repainted. Updates are
    /// skipped before the handle exists or after disposal.
    /// </summary>
    private void Afficher(int pourcent, string etape, string precision)
    {
        if (IsDisposed || !IsHandleCreated)
            return;
        Invoke(new Action(delegate
        {
            pct = pourcent; message = etape; detail = precision; Refresh();
        }));
    }

    private async void Demarrer()
    {
        // Hidden while a run is in progress, so a second click cannot start a parallel install.
        relancer.Visible = false;
        try
        {
            string jeu = await Task.Run(delegate { return MiseAJour.Installer(racine, Afficher, null); });
            if (essai)
            {
                using (Bitmap exemple = new Bitmap(Width, Height))
                {
                    DrawToBitmap(exemple, new Rectangle(0, 0, Width, Height));
                    exemple.Save(Path.Combine(racine, "lanceur.png"), ImageFormat.Png);
                }
                File.WriteAllText(Path.Combine(racine, "controle.txt"), jeu);
            }
            else
            {
                // Le délai laisse la dernière information visible avant de céder la place au jeu.
                await Task.Delay(350);
                // The window may have been closed during the delay.
                if (IsDisposed || Disposing)
                    return;
                ProcessStartInfo info = new ProcessStartInfo(jeu, "--lanceur");
                info.WorkingDirectory = Path.GetDirectoryName(jeu);
                info.UseShellExecute = false;
                Process.Start(info);
            }
            Close();
        }
        catch (Exception ex)
        {
            if (essai)
            {
                // Check mode records the error and exit code 1 instead of showing the retry
                // button.
                Environment.ExitCode = 1;
                Directory.CreateDirectory(racine);
                File.WriteAllText(Path.Combine(racine, "erreur.txt"), ex.ToString());
                Close();
                return;
            }
            // Network errors, integrity or crypto rejections, and everything else each get their
            // own message.
            message = ex is WebException ? "Connexion impossible. Vérifie ton accès Internet."
                : ex is InvalidDataException || ex is CryptographicException ? "Mise à jour refusée. Vérification du jeu impossible."
                : "Ferme le jeu et vérifie l’espace disponible.";
            detail = "";
            pct = 0;
            relancer.Visible = true;
            Refresh();
        }
    }
}
