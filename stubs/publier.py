#!/usr/bin/env python3
"""Remplaçant du serveur de téléchargement : publie une version à partir d'un dossier de fichiers du jeu.
Écrit dans le dossier de sortie Rut-Riders-vX.Y.Z-Windows.zip (chaque fichier sous Rut-Riders-vX.Y.Z/)
et version.json, signé avec stubs/cle-privee.pem sur le texte que MiseAJour.Lire reconstruit.
Le dossier se sert ensuite sur 127.0.0.1 avec python3 -m http.server.
Usage : publier.py DOSSIER_DU_JEU X.Y.Z DOSSIER_DE_SORTIE"""
import base64, hashlib, json, os, subprocess, sys, zipfile

jeu, version, sortie = sys.argv[1:4]
cle = os.path.join(os.path.dirname(os.path.abspath(__file__)), "cle-privee.pem")

def empreinte(chemin):
    with open(chemin, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest().upper()

noms = sorted(os.path.relpath(os.path.join(d, n), jeu).replace(os.sep, "/") for d, _, fs in os.walk(jeu) for n in fs)
os.makedirs(sortie, exist_ok=True)
archive = os.path.join(sortie, "Rut-Riders-v" + version + "-Windows.zip")
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as z:
    for nom in noms:
        z.write(os.path.join(jeu, nom), "Rut-Riders-v" + version + "/" + nom)

fichiers = [{"nom": nom, "sha256": empreinte(os.path.join(jeu, nom))} for nom in noms]
p = {"version": version, "taille": os.path.getsize(archive), "sha256": empreinte(archive), "fichiers": fichiers}
texte = "\n".join(["Rut Riders", version, str(p["taille"]), p["sha256"]] + [f["sha256"] + " " + f["nom"] for f in fichiers])
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", cle], input=texte.encode("utf-8"), capture_output=True, check=True).stdout
p["signature"] = base64.b64encode(signature).decode()
with open(os.path.join(sortie, "version.json"), "w") as f:
    json.dump(p, f, indent=1)
