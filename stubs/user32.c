/* Remplaçant de user32.dll (API Windows), absente sous Mono : seule la fonction qu'appelle
   Lanceur.Main. Construit en libuser32.so à côté de Lanceur.exe par Lanceur.csproj. */
int SetProcessDPIAware(void)
{
    return 1;
}
