// Remplaçant du jeu rutriders-rallye.exe (programme hôte absent ici) : il note seulement qu'il a
// été lancé, et avec quels arguments, dans lancements.txt du dossier au-dessus du sien.
using System;
using System.IO;

public static class Jeu
{
    public static void Main(string[] args)
    {
        string dossier = Path.GetDirectoryName(Path.GetFullPath(typeof(Jeu).Assembly.Location));
        File.AppendAllText(Path.Combine(dossier, "..", "lancements.txt"), DateTime.Now.ToString("s") + " " + String.Join(" ", args) + Environment.NewLine);
    }
}
