/// <summary>
/// Constants describing one downloadable package: version, location, SHA-256 digest, and compressed
/// and unpacked sizes in bytes.
/// </summary>
static class PakietInfo
{
    public const string Wersja = "0.1.30";
    public const string Adres = "https://pobieranie.example/pobierz/JaltaRel-0.1.30-af9d0be4.pakiet";
    public const string Sha256 = "af9d0be47e0a0888e9673b68dbe337d86e0e937ad073caa3b999e10b84055505";
    public const long Rozmiar = 99119336L;
    public const long Rozpakowany = 326895490L;
}
