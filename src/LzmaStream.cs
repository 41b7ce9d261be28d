/*
 * Decompresses an LZMA stream read from an inner stream and exposes it as a read-only,
 * forward-only Stream. The constructor parses the 13-byte header, sizes the window and probability
 * tables, and primes the range decoder. Read calls Krok repeatedly; each Krok decodes one literal,
 * short repeat or match into the circular window through Wstaw. A match longer than the current
 * limit is finished by later calls through doSkopiowania. Read then copies the bytes that have not
 * yet been returned out of the ring. Produced bytes (wszystkich) never run more than half a window
 * ahead of returned bytes (oddanych), so none is overwritten before it is copied.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

// Minimalny dekoder LZMA (naglowek 13 bajtow: wlasciwosci, slownik, rozmiar).
// Niezgodny pakiet konczy sie InvalidDataException.
internal sealed class LzmaStream : Stream
{
    // Bufor wejsciowy i dekoder zakresowy.
    private readonly Stream wej;
    /// <summary>
    /// Raw compressed input is read in 64 KiB chunks; bufPoz and bufIle mark the unread part.
    /// </summary>
    private readonly byte[] bufWej = new byte[65536];
    private int bufPoz;
    private int bufIle;
    private uint range;
    private uint code;

    // Okno slownika.
    private readonly byte[] okno;
    private readonly uint rozmiarOkna;
    private uint pozOkna;
    private bool pelne;
    /// <summary>
    /// Total bytes decoded into the window; it never passes the limit that Read sets.
    /// </summary>
    private long wszystkich;
    /// <summary>
    /// Bytes already handed to callers; this is what Position reports.
    /// </summary>
    private long oddanych;

    private readonly int lc;
    private readonly int lp;
    private readonly int pb;
    /// <summary>
    /// Uncompressed size from the header, or -1 when unknown, in which case an end marker must stop
    /// decoding.
    /// </summary>
    private readonly long rozmiar;

    // Prawdopodobienstwa.
    private readonly ushort[] literaly;
    /// <summary>
    /// Indexed by state times 16 plus posState: 12 states by up to 16 positions.
    /// </summary>
    private readonly ushort[] czyDopasowanie = new ushort[192];
    private readonly ushort[] czyPowt = new ushort[12];
    private readonly ushort[] czyPowtG0 = new ushort[12];
    private readonly ushort[] czyPowtG1 = new ushort[12];
    private readonly ushort[] czyPowtG2 = new ushort[12];
    private readonly ushort[] czyPowt0Dlugie = new ushort[192];
    /// <summary>
    /// Four length states times a 6-bit slot tree of 64 nodes.
    /// </summary>
    private readonly ushort[] slotyOdl = new ushort[256];
    private readonly ushort[] odlegl = new ushort[115];
    private readonly ushort[] wyrown = new ushort[16];
    private readonly Dlugosci dlug = new Dlugosci();
    private readonly Dlugosci dlugPowt = new Dlugosci();

    /// <summary>
    /// LZMA state 0..11: values below 7 mean the last symbol was a literal, and 7 or above mean a
    /// match or repeat.
    /// </summary>
    private int stan;
    /// <summary>
    /// The four repeat distances are stored minus one, so reads use Wez(rep0 + 1).
    /// </summary>
    private uint rep0;
    private uint rep1;
    private uint rep2;
    private uint rep3;
    /// <summary>
    /// Match bytes still to copy when Kopiuj stopped at the limit.
    /// </summary>
    private int doSkopiowania;
    private bool koniec;

    public LzmaStream(Stream wejscie)
    {
        wej = wejscie;
        byte[] naglowek = new byte[13];
        for (int i = 0; i < naglowek.Length; i++)
        {
            int bajt = wej.ReadByte();
            if (bajt < 0)
            {
                throw new InvalidDataException("Pakiet jest ucięty");
            }
            naglowek[i] = (byte)bajt;
        }

        int wlasciwosci = naglowek[0];
        // lc ranges 0..8, lp 0..4 and pb 0..4, giving 225 combinations. For example, 93 gives lc
        // 3, lp 0 and pb 2.
        if (wlasciwosci >= 225)
        {
            throw new InvalidDataException("To nie jest pakiet LZMA");
        }
        lc = wlasciwosci % 9;
        wlasciwosci /= 9;
        lp = wlasciwosci % 5;
        pb = wlasciwosci / 5;

        uint slownik = BitConverter.ToUInt32(naglowek, 1);
        // Dictionaries smaller than 4096 bytes are raised to 4096, so the window always holds at
        // least that much.
        if (slownik < 4096u)
        {
            slownik = 4096u;
        }
        if (slownik > 268435456u)
        {
            throw new InvalidDataException("Za duży słownik w pakiecie");
        }
        rozmiarOkna = slownik;
        okno = new byte[rozmiarOkna];

        ulong rozmiarZNaglowka = BitConverter.ToUInt64(naglowek, 5);
        // A size field of all ones means the size is unknown.
        rozmiar = rozmiarZNaglowka == ulong.MaxValue ? -1L : (long)rozmiarZNaglowka;

        // Each literal context holds 768 probabilities; lc 3 with lp 0 needs 8 contexts, which is
        // 6144 entries.
        literaly = new ushort[768 << (lc + lp)];
        ushort[][] tablice = new ushort[][]
        {
            literaly, czyDopasowanie, czyPowt, czyPowtG0, czyPowtG1, czyPowtG2,
            czyPowt0Dlugie, slotyOdl, odlegl, wyrown
        };
        foreach (ushort[] tablica in tablice)
        {
            Inicjuj(tablica);
        }

        range = uint.MaxValue;
        code = 0u;
        byte pierwszy = CzytajBajt();
        for (int i = 0; i < 4; i++)
        {
            code = (code << 8) | CzytajBajt();
        }
        // The range coder's first byte must be zero, and a code equal to the full range can never
        // decode.
        if (pierwszy != 0 || code == range)
        {
            throw new InvalidDataException("Pakiet jest uszkodzony");
        }
        // With a declared size of zero, no symbol is decoded at all.
        if (rozmiar == 0L)
        {
            koniec = true;
        }
    }

    public long Rozmiar
    {
        get { return rozmiar; }
    }

    public long Zdekodowano
    {
        get { return wszystkich; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private byte CzytajBajt()
    {
        if (bufPoz == bufIle)
        {
            bufIle = wej.Read(bufWej, 0, bufWej.Length);
            bufPoz = 0;
            // A read that returns nothing while more input is needed means the input is truncated.
            if (bufIle <= 0)
            {
                throw new InvalidDataException("Pakiet jest ucięty");
            }
        }
        return bufWej[bufPoz++];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Normalizuj()
    {
        // Keeps range at or above 2^24 by shifting in one input byte. It runs after every decoded
        // bit.
        if (range < 16777216u)
        {
            range <<= 8;
            code = (code << 8) | CzytajBajt();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int Bit(ushort[] p, int i)
    {
        // Probabilities are 11-bit chances of a zero. Starting from 1024, a zero moves one to 1056
        // and a one moves it to 992, a 1/32 step toward the outcome.
        uint prawd = p[i];
        uint granica = (range >> 11) * prawd;
        int wynik;
        if (code < granica)
        {
            prawd += (2048u - prawd) >> 5;
            range = granica;
            wynik = 0;
        }
        else
        {
            prawd -= prawd >> 5;
            code -= granica;
            range -= granica;
            wynik = 1;
        }
        p[i] = (ushort)prawd;
        Normalizuj();
        return wynik;
    }

    private uint BityBezposrednie(int ile)
    {
        uint wynik = 0u;
        do
        {
            range >>= 1;
            code -= range;
            // The mask is all ones when subtracting range made code wrap negative (bit 0); it is
            // zero otherwise. Adding one to the mask turns it into the bit.
            uint maska = 0u - (code >> 31);
            code += range & maska;
            if (code == range)
            {
                throw new InvalidDataException("Pakiet jest uszkodzony");
            }
            Normalizuj();
            wynik = (wynik << 1) + (maska + 1u);
            ile--;
        } while (ile > 0);
        return wynik;
    }

    private int Drzewo(ushort[] p, int baza, int bity)
    {
        int indeks = 1;
        for (int i = 0; i < bity; i++)
        {
            // The tree is read most significant bit first from node 1. For 3 bits 1,0,1, the index
            // goes 1, 3, 6, 13, and subtracting 8 leaves 5.
            indeks = (indeks << 1) + Bit(p, baza + indeks);
        }
        return indeks - (1 << bity);
    }

    private int DrzewoOdwrotne(ushort[] p, int baza, int bity)
    {
        int indeks = 1;
        int wynik = 0;
        for (int i = 0; i < bity; i++)
        {
            int bit = Bit(p, baza + indeks);
            indeks = (indeks << 1) + bit;
            // The same tree walk is read least significant bit first, so bits 1,1,0 give 3.
            wynik |= bit << i;
        }
        return wynik;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Wstaw(byte b)
    {
        okno[pozOkna++] = b;
        wszystkich++;
        // Wrapping sets pelne, so distances past pozOkna become valid from then on.
        if (pozOkna == rozmiarOkna)
        {
            pozOkna = 0u;
            pelne = true;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private byte Wez(uint odl)
    {
        // Distance 1 is the last byte written. With a 4096-byte window and pozOkna 2, distance 5
        // maps to index 4093.
        return okno[odl <= pozOkna ? pozOkna - odl : rozmiarOkna - odl + pozOkna];
    }

    private static void Inicjuj(ushort[] p)
    {
        for (int i = 0; i < p.Length; i++)
        {
            p[i] = 1024;
        }
    }

    private int Dlugosc(Dlugosci d, int stanPoz)
    {
        // Lengths 0..7 and 8..15 use per-posState trees, and 16..271 use one shared tree. Callers
        // add 2.
        if (Bit(d.wybor, 0) == 0)
        {
            return Drzewo(d.niskie, stanPoz << 3, 3);
        }
        if (Bit(d.wybor, 1) == 0)
        {
            return 8 + Drzewo(d.srednie, stanPoz << 3, 3);
        }
        return 16 + Drzewo(d.wysokie, 0, 8);
    }

    private uint Odleglosc(int dl)
    {
        // Lengths of 3 or more share the last distance context.
        int stanDl = dl > 3 ? 3 : dl;
        int slot = Drzewo(slotyOdl, stanDl << 6, 6);
        if (slot < 4)
        {
            return (uint)slot;
        }
        // For slots 4 and up, the top two bits are 1 and the lowest bit of the slot. Slot 9 gives
        // 3 extra bits on top of 24.
        int bity = (slot >> 1) - 1;
        uint odl = (uint)((2 | (slot & 1)) << bity);
        if (slot < 14)
        {
            // Reverse-tree probabilities for slot 9 start at 24 - 9 = 15 in odlegl.
            odl += (uint)DrzewoOdwrotne(odlegl, (int)odl - slot, bity);
        }
        else
        {
            // Large distances take their middle bits unmodelled and their low 4 bits from the
            // aligned tree.
            odl += BityBezposrednie(bity - 4) << 4;
            odl += (uint)DrzewoOdwrotne(wyrown, 0, 4);
        }
        return odl;
    }

    private void Kopiuj(long limit)
    {
        while (doSkopiowania > 0 && wszystkich < limit)
        {
            // Copying byte by byte lets a match overlap its own output. For example, rep0 0 with
            // length 5 repeats the last byte five times.
            Wstaw(Wez(rep0 + 1u));
            doSkopiowania--;
        }
    }

    private void Krok(long limit)
    {
        // A pending match must finish before any new symbol is decoded.
        if (doSkopiowania > 0)
        {
            Kopiuj(limit);
            return;
        }
        // With a known size, reaching it ends decoding without needing an end marker.
        if (rozmiar >= 0L && wszystkich >= rozmiar)
        {
            koniec = true;
            return;
        }

        int stanPoz = (int)(wszystkich & ((1 << pb) - 1));

        if (Bit(czyDopasowanie, (stan << 4) + stanPoz) == 0)
        {
            // The first byte of the stream uses 0 as its previous byte.
            byte poprzedni = pelne || pozOkna > 0u ? Wez(1u) : (byte)0;
            // The literal context comes from the low lp bits of the position and the top lc bits
            // of the previous byte. With lc 3, lp 0 and a previous byte of 0xE5, the base is 768 *
            // 7.
            int baza = 768 * (int)(((wszystkich & ((1L << lp) - 1L)) << lc) + (poprzedni >> (8 - lc)));
            int symbol = 1;
            // After a match, the byte at rep0 guides decoding until the first bit that differs;
            // after that, plain literal probabilities take over.
            if (stan >= 7)
            {
                int dopasowany = Wez(rep0 + 1u);
                do
                {
                    int bitDop = (dopasowany >> 7) & 1;
                    dopasowany <<= 1;
                    int bit = Bit(literaly, baza + ((1 + bitDop) << 8) + symbol);
                    symbol = (symbol << 1) | bit;
                    if (bitDop != bit)
                    {
                        break;
                    }
                } while (symbol < 256);
            }
            while (symbol < 256)
            {
                symbol = (symbol << 1) | Bit(literaly, baza + symbol);
            }
            Wstaw((byte)(symbol - 256));
            // Literal transitions: states 0..3 become 0, 4..9 drop by 3, and 10..11 drop by 6.
            stan = stan < 4 ? 0 : stan < 10 ? stan - 3 : stan - 6;
            return;
        }

        int dlugosc;
        if (Bit(czyPowt, stan) != 0)
        {
            // A repeat needs at least one byte already written.
            if (!pelne && pozOkna == 0u)
            {
                throw new InvalidDataException("Pakiet jest uszkodzony");
            }
            if (Bit(czyPowtG0, stan) == 0)
            {
                // A short repeat copies a single byte from rep0.
                if (Bit(czyPowt0Dlugie, (stan << 4) + stanPoz) == 0)
                {
                    stan = stan < 7 ? 9 : 11;
                    Wstaw(Wez(rep0 + 1u));
                    return;
                }
            }
            else
            {
                // The chosen older distance moves to the front, and the distances ahead of it
                // shift back one place.
                uint odl;
                if (Bit(czyPowtG1, stan) == 0)
                {
                    odl = rep1;
                }
                else
                {
                    if (Bit(czyPowtG2, stan) == 0)
                    {
                        odl = rep2;
                    }
                    else
                    {
                        odl = rep3;
                        rep3 = rep2;
                    }
                    rep2 = rep1;
                }
                rep1 = rep0;
                rep0 = odl;
            }
            dlugosc = Dlugosc(dlugPowt, stanPoz);
            stan = stan < 7 ? 8 : 11;
        }
        else
        {
            rep3 = rep2;
            rep2 = rep1;
            rep1 = rep0;
            dlugosc = Dlugosc(dlug, stanPoz);
            stan = stan < 7 ? 7 : 10;
            rep0 = Odleglosc(dlugosc);
            // The end marker is valid only with a fully consumed range code and, when the size is
            // known, exactly that many bytes produced.
            if (rep0 == uint.MaxValue)
            {
                if (code != 0u)
                {
                    throw new InvalidDataException("Pakiet jest uszkodzony");
                }
                if (rozmiar >= 0L && wszystkich != rozmiar)
                {
                    throw new InvalidDataException("Pakiet jest ucięty");
                }
                koniec = true;
                return;
            }
            // The distance must fall inside bytes that have already been written.
            if (rep0 >= rozmiarOkna || (!pelne && rep0 >= pozOkna))
            {
                throw new InvalidDataException("Pakiet jest uszkodzony");
            }
        }

        // The minimum match length is 2, so lengths range from 2 to 273.
        dlugosc += 2;
        if (rozmiar >= 0L && rozmiar - wszystkich < dlugosc)
        {
            throw new InvalidDataException("Pakiet jest uszkodzony");
        }
        doSkopiowania = dlugosc;
        Kopiuj(limit);
    }

    public override int Read(byte[] bufor, int przes, int ile)
    {
        if (ile <= 0)
        {
            return 0;
        }
        // Limiting each call to half the window keeps unreturned bytes from being overwritten. A
        // 4096-byte window caps a request for 10000 bytes at 2048.
        int porcja = (int)Math.Min(ile, rozmiarOkna / 2u);
        long limit = oddanych + porcja;
        while (!koniec && wszystkich < limit)
        {
            Krok(limit);
        }
        // This may be fewer bytes than requested, and it is 0 once decoding has ended.
        int gotowe = (int)(wszystkich - oddanych);
        if (gotowe <= 0)
        {
            return 0;
        }
        // With pozOkna 100, 300 ready bytes and a 4096-byte window, start is -200 + 4096 = 3896.
        // Then 200 bytes are copied from there and 100 from index 0.
        long start = (pozOkna - gotowe) % rozmiarOkna;
        if (start < 0L)
        {
            start += rozmiarOkna;
        }
        int pierwsza = (int)Math.Min(gotowe, rozmiarOkna - start);
        Buffer.BlockCopy(okno, (int)start, bufor, przes, pierwsza);
        if (gotowe > pierwsza)
        {
            Buffer.BlockCopy(okno, 0, bufor, przes + pierwsza, gotowe - pierwsza);
        }
        oddanych += gotowe;
        return gotowe;
    }

    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override long Length
    {
        get { throw new NotSupportedException(); }
    }

    public override long Position
    {
        get { return oddanych; }
        set { throw new NotSupportedException(); }
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Probability sets for one length coder. The low and mid trees hold 16 posStates of 8 nodes
    /// each.
    /// </summary>
    private sealed class Dlugosci
    {
        public readonly ushort[] wybor = new ushort[2];
        public readonly ushort[] niskie = new ushort[128];
        public readonly ushort[] srednie = new ushort[128];
        public readonly ushort[] wysokie = new ushort[256];

        public Dlugosci()
        {
            Inicjuj(wybor);
            Inicjuj(niskie);
            Inicjuj(srednie);
            Inicjuj(wysokie);
        }
    }
}
