/*
 * Tests downloading, checking and unpacking against real .lzma data made by the external xz tool
 * and served once from a local HttpListener. Each test instance gets its own temporary folder,
 * which Dispose deletes. Header fields are overwritten at fixed offsets: byte 0, bytes 1 to 4 and
 * bytes 5 to 12 of the .lzma header. This produces rejected packages and a known uncompressed
 * size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

// Testy pobierania, sprawdzania i rozpakowania; pakiety robi xz w czasie testu.
public sealed class Testy : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("pakiet").FullName;

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    // Dane z powtorzeniami na odleglosc 3000, zeby koder uzywal dopasowan.
    private static byte[] Dane(int ile)
    {
        // A fixed seed makes the data the same on every run.
        Random los = new Random(7);
        byte[] dane = new byte[ile];
        for (int i = 0; i < ile; i++)
        {
            // The bytes are random letters from 'a' to 'f'. From index 3000, blocks of 700 with an
            // even block number copy the byte from 3000 earlier. For example, i=3000 is in block 4
            // and copies dane[0], while i=3500 is in block 5 and stays random.
            dane[i] = i >= 3000 && (i / 700) % 2 == 0 ? dane[i - 3000] : (byte)('a' + los.Next(6));
        }
        return dane;
    }

    private byte[] Spakuj(byte[] dane, string ustawienia)
    {
        string plik = Path.Combine(folder, "wejscie");
        File.WriteAllBytes(plik, dane);
        // The lzma1 settings string goes straight to xz, so each test can choose a preset or
        // explicit lc, lp, pb and dictionary values.
        ProcessStartInfo info = new ProcessStartInfo("xz", "--format=lzma --lzma1=" + ustawienia + " --stdout " + plik);
        info.RedirectStandardOutput = true;
        using (Process xz = Process.Start(info))
        using (MemoryStream wynik = new MemoryStream())
        {
            xz.StandardOutput.BaseStream.CopyTo(wynik);
            xz.WaitForExit();
            // A non-zero exit code fails the test before the data is used.
            Assert.Equal(0, xz.ExitCode);
            return wynik.ToArray();
        }
    }

    // Serwer na 127.0.0.1, ktory odda pakiet jednemu zapytaniu.
    private static string Serwuj(byte[] pakiet)
    {
        // Binding to port 0 lets the system pick a free port. The port is read and the listener
        // stopped, so HttpListener can take it.
        TcpListener wolny = new TcpListener(IPAddress.Loopback, 0);
        wolny.Start();
        string adres = "http://127.0.0.1:" + ((IPEndPoint)wolny.LocalEndpoint).Port + "/";
        wolny.Stop();
        HttpListener serwer = new HttpListener();
        serwer.Prefixes.Add(adres);
        serwer.Start();
        // The server answers only the first request and then closes, so each returned address
        // serves a single download.
        Task.Run(() =>
        {
            HttpListenerContext zapytanie = serwer.GetContext();
            zapytanie.Response.OutputStream.Write(pakiet, 0, pakiet.Length);
            zapytanie.Response.Close();
            serwer.Close();
        });
        // The path ends in "x.pakiet", so Main derives the file names "x.pakiet" and "x".
        return adres + "x.pakiet";
    }

    [Fact]
    public void PobieraSprawdzaIRozpakowuje()
    {
        byte[] dane = Dane(20000);
        byte[] pakiet = Spakuj(dane, "preset=6");
        string plik = Path.Combine(folder, "x.pakiet");
        string cel = Path.Combine(folder, "x");
        Program.Pobierz(Serwuj(pakiet), plik, pakiet.Length, Convert.ToHexStringLower(SHA256.HashData(pakiet)));
        Program.Rozpakuj(plik, cel, dane.Length);
        Assert.Equal(dane, File.ReadAllBytes(cel));
    }

    [Theory]
    [InlineData(false, "Pobrany pakiet ma")]
    [InlineData(true, "Niezgodna suma")]
    public void OdrzucaZlyRozmiarLubSume(bool zlaSuma, string komunikat)
    {
        byte[] pakiet = Spakuj(Dane(1000), "preset=0");
        // With zlaSuma the size is correct but the expected sum is that of one zero byte.
        // Otherwise the size is off by one, which Pobierz checks before the sum.
        byte[] zSumy = zlaSuma ? new byte[1] : pakiet;
        long rozmiar = zlaSuma ? pakiet.Length : pakiet.Length + 1;
        InvalidDataException blad = Assert.Throws<InvalidDataException>(() => Program.Pobierz(Serwuj(pakiet), Path.Combine(folder, "x.pakiet"), rozmiar, Convert.ToHexStringLower(SHA256.HashData(zSumy))));
        Assert.StartsWith(komunikat, blad.Message);
    }

    [Fact]
    public void MainOdrzucaObcyPakiet()
    {
        string adres = Serwuj(Spakuj(Dane(1000), "preset=0"));
        string poprzedni = Directory.GetCurrentDirectory();
        // Main writes relative file names, so the test works inside the temporary folder and
        // restores the previous directory in finally.
        Directory.SetCurrentDirectory(folder);
        try
        {
            // The test expects this package to be rejected. The downloaded file must remain while
            // no unpacked file appears.
            Assert.Equal(1, Program.Main(new string[] { adres }));
            Assert.True(File.Exists("x.pakiet"));
            Assert.False(File.Exists("x"));
        }
        finally
        {
            Directory.SetCurrentDirectory(poprzedni);
        }
    }

    [Theory]
    [InlineData("lc=3,lp=0,pb=2,dict=4KiB")]
    [InlineData("lc=0,lp=2,pb=0,dict=4KiB,mf=hc4")]
    [InlineData("lc=1,lp=3,pb=4,dict=8KiB,mode=fast")]
    public void LzmaStreamOddajeDaneWMalychPorcjach(string ustawienia)
    {
        byte[] dane = Dane(50000);
        using (LzmaStream lzma = new LzmaStream(new MemoryStream(Spakuj(dane, ustawienia))))
        using (MemoryStream wynik = new MemoryStream())
        {
            // A 333-byte buffer makes the decoder return output in many small reads with varied
            // lc, lp, pb, dictionary and match-finder settings.
            lzma.CopyTo(wynik, 333);
            Assert.Equal(dane, wynik.ToArray());
        }
    }

    [Fact]
    public void RozmiarZNaglowkaKonczyDane()
    {
        byte[] dane = Dane(10000);
        byte[] pakiet = Spakuj(dane, "preset=6");
        // Writes the real length into the size field at offset 5. The test expects Rozmiar to
        // report it and the output to stay intact.
        BitConverter.GetBytes((long)dane.Length).CopyTo(pakiet, 5);
        using (LzmaStream lzma = new LzmaStream(new MemoryStream(pakiet)))
        using (MemoryStream wynik = new MemoryStream())
        {
            lzma.CopyTo(wynik);
            Assert.Equal(dane.Length, lzma.Rozmiar);
            Assert.Equal(dane, wynik.ToArray());
        }
    }

    [Theory]
    [InlineData(0, "Pakiet jest ucięty")]
    [InlineData(1, "To nie jest pakiet LZMA")]
    [InlineData(2, "Za duży słownik w pakiecie")]
    [InlineData(3, "Pakiet jest ucięty")]
    [InlineData(4, "Rozpakowano 10000 bajtów zamiast 10001")]
    public void OdrzucaZlyPakiet(int przypadek, string komunikat)
    {
        byte[] pakiet = Spakuj(Dane(10000), "preset=6");
        switch (przypadek)
        {
            case 0:
                // Case 0 cuts the package in half. Case 3 claims one byte more than the stream
                // holds. Both expect the truncation message.
                Array.Resize(ref pakiet, pakiet.Length / 2);
                break;
            case 1:
                pakiet[0] = 225;
                break;
            case 2:
                BitConverter.GetBytes(268435457u).CopyTo(pakiet, 1);
                break;
            case 3:
                BitConverter.GetBytes(10001L).CopyTo(pakiet, 5);
                break;
        }
        string plik = Path.Combine(folder, "x.pakiet");
        File.WriteAllBytes(plik, pakiet);
        // Case 4 leaves the package intact but makes Rozpakuj expect 10001 bytes, so the final
        // size check fails.
        InvalidDataException blad = Assert.Throws<InvalidDataException>(() => Program.Rozpakuj(plik, Path.Combine(folder, "x"), przypadek == 4 ? 10001L : 10000L));
        Assert.Equal(komunikat, blad.Message);
    }
}
