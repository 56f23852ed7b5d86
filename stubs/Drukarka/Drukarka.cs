// ZAŚLEPKA: stoi w miejscu drukarki fiskalnej (urządzenia), której tu nie ma.
// Obsługuje TCP na 127.0.0.1:PORT albo linię szeregową na ścieżce pty (koniec pary socat).
// Użycie: Drukarka <TCP port | RS ścieżka_pty> [OFF-LINE] [ZWORA]
// Każdy odczyt to jeden rozkaz. Odpowiedzi:
//   ESC + 0x0C  - status długi: ESC 'r' 0x00 0x08 i 8 bajtów statusu,
//   ESC + f     - ramka ESC 'r' 0x00 0x02 ze statusem PF (0x0008 gdy zwora założona),
//   ESC + o     - ramka z tekstem ostatniego błędu w CP852,
//   inny rozkaz zaczynający się od ESC - ACK, każdy inny - NAK (i to staje się ostatnim błędem).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Drukarka
{
    class Drukarka
    {
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte ESC = 0x1B;

        static bool off_line = false;
        static bool zwora = false;
        static string ostatni_blad = "Brak błędów";

        static void Main(string[] args)
        {
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "OFF-LINE")
                    off_line = true;
                if (args[i] == "ZWORA")
                    zwora = true;
            }

            if (args[0] == "TCP")
            {
                TcpListener serwer = new TcpListener(IPAddress.Loopback, Convert.ToInt32(args[1]));
                serwer.Start();
                Console.WriteLine("Drukarka TCP na porcie " + args[1]);
                while (true)
                {
                    TcpClient klient = serwer.AcceptTcpClient();
                    new Thread(() => Obsluz(klient.GetStream())).Start();
                }
            }
            else
            {
                Console.WriteLine("Drukarka RS na " + args[1]);
                Obsluz(new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1));
            }
        }

        static void Obsluz(Stream strumien)
        {
            byte[] rozkaz = new byte[2048];
            int ilosc;
            try
            {
                while ((ilosc = strumien.Read(rozkaz, 0, rozkaz.Length)) > 0)
                {
                    byte[] odpowiedz = Odpowiedz(rozkaz, ilosc);
                    strumien.Write(odpowiedz, 0, odpowiedz.Length);
                    strumien.Flush();
                }
            }
            catch (IOException)
            {
            }
            strumien.Close();
        }

        static byte[] Odpowiedz(byte[] rozkaz, int ilosc)
        {
            if (rozkaz[0] != ESC)
            {
                ostatni_blad = "Błąd składni: rozkaz nie zaczyna się od ESC";
                return new byte[] { NAK };
            }

            if (ilosc >= 3 && rozkaz[1] == '+')
            {
                if (rozkaz[2] == 0x0C)
                {
                    byte[] status = new byte[8];
                    if (!off_line)
                    {
                        status[3] = 0x40;
                        status[4] = 0x08;
                    }
                    if (zwora)
                        status[3] |= 0x04;
                    return Ramka(status);
                }

                if (rozkaz[2] == 'f')
                    return Ramka(new byte[] { 0x00, (byte)(zwora ? 0x08 : 0x00) });

                if (rozkaz[2] == 'o')
                    return Ramka(Encoding.GetEncoding(852).GetBytes(ostatni_blad));
            }

            return new byte[] { ACK };
        }

        static byte[] Ramka(byte[] dane)
        {
            byte[] ramka = new byte[dane.Length + 4];
            ramka[0] = ESC;
            ramka[1] = (byte)'r';
            ramka[2] = (byte)(dane.Length / 256);
            ramka[3] = (byte)(dane.Length % 256);
            Array.Copy(dane, 0, ramka, 4, dane.Length);
            return ramka;
        }
    }
}
