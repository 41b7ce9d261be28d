/*
 * Downloads a package over HTTP, checks its length and SHA-256 against PakietInfo, then unpacks
 * its LZMA data into a file and checks the unpacked size. Main derives both local file names from
 * the address, and Pobierz must have written the package before Rozpakuj reads it. An exception
 * from any step is caught, its message goes to stderr, and the exit code is 1.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

// Start programu: pobiera pakiet opisany w PakietInfo, sprawdza go i rozpakowuje.
// Jedyny argument (opcjonalny) to adres, z ktorego pobrac pakiet zamiast PakietInfo.Adres.
static class Program
{
    public static int Main(string[] args)
    {
        string adres = args.Length > 0 ? args[0] : PakietInfo.Adres;
        Console.WriteLine("Wersja: " + PakietInfo.Wersja);
        Console.WriteLine("Adres: " + adres);
        try
        {
            string plik = Path.GetFileName(new Uri(adres).AbsolutePath);
            Pobierz(adres, plik, PakietInfo.Rozmiar, PakietInfo.Sha256);
            Rozpakuj(plik, Path.GetFileNameWithoutExtension(plik), PakietInfo.Rozpakowany);
            return 0;
        }
        catch (Exception blad)
        {
            // A failed check is reported here, but files already written stay on disk.
            Console.Error.WriteLine(blad.Message);
            return 1;
        }
    }

    // Pobiera pakiet do pliku, liczac po drodze sume SHA-256, i sprawdza dlugosc oraz sume.
    public static void Pobierz(string adres, string plik, long rozmiar, string sha256)
    {
        long dlugosc;
        string suma;
        // ResponseHeadersRead lets the body be streamed to disk instead of first being buffered in
        // memory.
        using (HttpClient klient = new HttpClient())
        using (HttpResponseMessage odpowiedz = klient.Send(new HttpRequestMessage(HttpMethod.Get, adres), HttpCompletionOption.ResponseHeadersRead))
        {
            odpowiedz.EnsureSuccessStatusCode();
            using (Stream zrodlo = odpowiedz.Content.ReadAsStream())
            using (FileStream cel = File.Create(plik))
            using (SHA256 skrot = SHA256.Create())
            {
                // leaveOpen is true, so disposing the CryptoStream finalizes the hash but keeps
                // cel open. Only after that are cel.Length and skrot.Hash read.
                using (CryptoStream zapis = new CryptoStream(cel, skrot, CryptoStreamMode.Write, true))
                {
                    zrodlo.CopyTo(zapis);
                }
                dlugosc = cel.Length;
                suma = Convert.ToHexStringLower(skrot.Hash);
            }
        }
        Console.WriteLine("Pobrano: " + plik);

        // Both checks run after the file is closed, so a rejected package is left in place.
        if (dlugosc != rozmiar)
        {
            throw new InvalidDataException("Pobrany pakiet ma " + dlugosc + " bajtów zamiast " + rozmiar);
        }
        // The comparison ignores case, so an expected sum in upper-case hex also matches.
        if (!string.Equals(suma, sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Niezgodna suma SHA-256 pakietu: " + suma);
        }
    }

    // Rozpakowuje pakiet LZMA, pokazujac postep, i sprawdza rozmiar wyniku.
    public static void Rozpakuj(string plik, string cel, long rozpakowany)
    {
        long wynik;
        using (FileStream wej = File.OpenRead(plik))
        using (LzmaStream lzma = new LzmaStream(wej))
        using (FileStream wyj = File.Create(cel))
        {
            byte[] bufor = new byte[81920];
            long ostatni = -1L;
            int ile;
            while ((ile = lzma.Read(bufor, 0, bufor.Length)) > 0)
            {
                wyj.Write(bufor, 0, ile);
                // Progress is the bytes decoded so far over the expected size, for example 40960
                // of 81920 gives 50.
                long procent = lzma.Zdekodowano * 100L / rozpakowany;
                // The line is only rewritten when the percentage changes, and "\r" overwrites it
                // in place.
                if (procent != ostatni)
                {
                    Console.Write("\rRozpakowano: " + procent + "%");
                    ostatni = procent;
                }
            }
            Console.WriteLine();
            wynik = lzma.Zdekodowano;
        }
        // The final count comes from the decoder, not from the output file.
        if (wynik != rozpakowany)
        {
            throw new InvalidDataException("Rozpakowano " + wynik + " bajtów zamiast " + rozpakowany);
        }
        Console.WriteLine("Rozpakowano: " + cel);
    }
}
